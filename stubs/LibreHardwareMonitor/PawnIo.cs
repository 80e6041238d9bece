// Stand-in for LibreHardwareMonitor's PawnIO driver wrapper (LibreHardwareMonitor.PawnIo.PawnIo), with
// the driver installed, its LpcIO module loaded and an ITE embedded controller behind both of the
// module's slots. Only the members PawnIO calls are here.
using System.Reflection;

namespace LibreHardwareMonitor.PawnIo;

public class PawnIo
{
    // The controller's 64 KiB of RAM, shared by the whole process and starting at zero.
    private static readonly byte[] EcRam = new byte[0x10000];
    private static readonly (long Index, long Data)[] SlotPorts = [(0x2E, 0x2F), (0x4E, 0x4F)];

    private int _slot;
    private long _indexValue;
    private long _ecRegister;
    private ushort _address;

    public static bool IsInstalled => true;

    public static PawnIo LoadModuleFromResource(Assembly assembly, string resourceName) => new();

    /// <summary>
    /// Runs one of the LpcIO module's functions. An unknown function, or a port outside the
    /// selected slot, throws as the driver reports an error.
    /// </summary>
    public long[] Execute(string name, long[] input, int outLength)
    {
        switch (name)
        {
            case "ioctl_find_bars":
                return [];
            case "ioctl_select_slot":
                _slot = (int)input[0];
                return [];
            case "ioctl_pio_outb":
                if (IsIndexPort(input[0])) _indexValue = input[1];
                else if (_indexValue == 0x2E) _ecRegister = input[1];
                else WriteEcRegister((byte)input[1]);
                return [];
            case "ioctl_pio_inb":
                if (IsIndexPort(input[0])) return [_indexValue];
                return [_indexValue == 0x2E ? _ecRegister : ReadEcRegister()];
            default:
                throw new IOException($"PawnIO: unknown function {name}");
        }
    }

    public void Close()
    {
    }

    private bool IsIndexPort(long port)
    {
        var (index, data) = SlotPorts[_slot];
        if (port != index && port != data)
            throw new IOException($"PawnIO: port 0x{port:X} is outside slot {_slot}");
        return port == index;
    }

    // Controller registers through 0x2F: 0x10 address low, 0x11 address high, 0x12 the RAM byte.
    private void WriteEcRegister(byte value)
    {
        switch (_ecRegister)
        {
            case 0x10: _address = (ushort)(_address & 0xFF00 | value); break;
            case 0x11: _address = (ushort)(_address & 0x00FF | value << 8); break;
            case 0x12: EcRam[_address] = value; break;
        }
    }

    private byte ReadEcRegister() => _ecRegister switch
    {
        0x10 => (byte)_address,
        0x11 => (byte)(_address >> 8),
        0x12 => EcRam[_address],
        _ => 0
    };
}
