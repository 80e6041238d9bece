using LibreHardwareMonitor.Hardware;
using UniversalFanControl.Lib.Generic.Api;
using PawnIoDriver = LibreHardwareMonitor.PawnIo.PawnIo;

namespace UniversalFanControl.Lib.Generic.PawnIO;

/// <summary>
/// Port I/O through the PawnIO driver's LPC module, and direct access to an ITE embedded
/// controller's RAM through an address/data port pair.
/// </summary>
public static class PawnIO
{
    private const string LpcModuleResource = "LibreHardwareMonitor.Resources.PawnIo.LpcIO.bin";

    private static PawnIoDriver? _lpcModule;
    private static int _slot = -1;

    public static bool IsInitialized { get; private set; }

    public static void Initialize()
    {
        try
        {
            _lpcModule = PawnIoDriver.LoadModuleFromResource(typeof(Computer).Assembly, LpcModuleResource);
            _lpcModule.Execute("ioctl_find_bars", [], 0);
            _slot = -1;
            IsInitialized = PawnIoDriver.IsInstalled;
        }
        catch (Exception ex)
        {
            IsInitialized = false;
            Logger.Error("PawnIO initialization failed", ex);
        }
    }

    public static byte DirectEcRead(byte addrPort, byte dataPort, ushort register)
    {
        SelectEcRam(addrPort, dataPort, register);
        return Inb(dataPort);
    }

    public static void DirectEcWrite(byte addrPort, byte dataPort, ushort register, byte value)
    {
        SelectEcRam(addrPort, dataPort, register);
        Outb(dataPort, value);
    }

    public static void Close()
    {
        _lpcModule?.Close();
        _lpcModule = null;
        IsInitialized = false;
    }

    /// <summary>
    /// Sets the controller's RAM address (0x11 high byte, 0x10 low byte) and leaves the data port on
    /// its RAM byte (0x12).
    /// </summary>
    private static void SelectEcRam(byte addrPort, byte dataPort, ushort register)
    {
        Outb(addrPort, 0x2E);
        Outb(dataPort, 0x11);
        Outb(addrPort, 0x2F);
        Outb(dataPort, (byte)(register >> 8));
        Outb(addrPort, 0x2E);
        Outb(dataPort, 0x10);
        Outb(addrPort, 0x2F);
        Outb(dataPort, (byte)register);
        Outb(addrPort, 0x2E);
        Outb(dataPort, 0x12);
        Outb(addrPort, 0x2F);
    }

    private static void Outb(byte port, byte value)
    {
        SelectSlot(port);
        _lpcModule!.Execute("ioctl_pio_outb", [port, value], 0);
    }

    private static byte Inb(byte port)
    {
        SelectSlot(port);
        return (byte)_lpcModule!.Execute("ioctl_pio_inb", [port], 1)[0];
    }

    /// <summary>
    /// Slot 0 serves ports 0x2E/0x2F and slot 1 ports 0x4E/0x4F; the module is told only when the
    /// slot changes.
    /// </summary>
    private static void SelectSlot(byte port)
    {
        int slot = port is 0x4E or 0x4F ? 1 : 0;
        if (slot == _slot) return;
        _lpcModule!.Execute("ioctl_select_slot", [slot], 0);
        _slot = slot;
    }
}
