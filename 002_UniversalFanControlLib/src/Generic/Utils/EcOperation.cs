/*
 * Describes one EC register read or write as a mutable request object. The factories set only the
 * type, register and write value. ReadResult and Success start at 0 and false, and CompletionEvent
 * starts unsignaled, so a waiter blocks until Set is called.
 */
using System;
using System.Threading;

namespace UniversalFanControl.Lib.Generic.Utils;

public class EcOperation
{
    public EcOperationType Type;
    public ushort Register;
    public byte WriteValue;
    public byte ReadResult;
    public bool Success;
    public ManualResetEventSlim CompletionEvent { get; } = new ManualResetEventSlim(false);

    public static EcOperation CreateWrite(ushort reg, byte value)
    {
        return new EcOperation { Type = EcOperationType.Write, Register = reg, WriteValue = value };
    }
    
    public static EcOperation CreateRead(ushort reg)
    {
        return new EcOperation { Type = EcOperationType.Read, Register = reg };
    }
}
