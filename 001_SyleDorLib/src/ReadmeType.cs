/*
 * Names readme content kinds; Unknown is zero, so an uninitialized value means Unknown.
 */
namespace SyleDor.Lib;

public enum ReadmeType
{
    Unknown = 0,
    Text = 1,
    Html = 2
}
