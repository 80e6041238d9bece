/*
 * Names the two kinds of embedded-controller access: reading and writing.
 */
namespace UniversalFanControl.Lib.Generic.Utils;

public enum EcOperationType
{
    Read,
    Write
}
