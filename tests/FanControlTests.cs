/*
 * Tests FanControl through the PawnIO driver: writing and reading embedded-controller registers
 * over both port pairs, zero answers when driver access fails, and starting when the access mutex
 * was left abandoned. Every test ends with Cleanup in finally so the static driver is closed
 * before the next test starts.
 */
using UniversalFanControl.Lib;

namespace Tests;

/// <summary>
/// FanControl holds a named mutex and the static PawnIO driver, so its users run one at a time.
/// </summary>
[CollectionDefinition("FanControl", DisableParallelization = true)]
public class FanControlCollection;

[Collection("FanControl")]
public class FanControlTests
{
    [Fact]
    public void ReadsRpmAndWritesRegistersThroughTheEmbeddedController()
    {
        var fanControl = new FanControl();
        try
        {
            Assert.True(fanControl.InitiliazeFanControl());
            fanControl.SetRegister(0x1820, 0xE8);
            fanControl.SetRegister(0x1821, 0x03);
            // The two bytes form the tach count 0x03E8, which is 1000, and GetFanRpm turns that
            // count into 2156.
            Assert.Equal(2156, fanControl.GetFanRpm(0x1820, 0x1821));

            fanControl.SetFanPwm(0x1806, 0x80);
            Assert.Equal(0x80, fanControl.GetCtr(0x1806));
            // The same controller answers through the other port pair, the driver's other slot.
            fanControl.EcAddrPort = 0x2E;
            fanControl.EcDataPort = 0x2F;
            Assert.Equal(0x80, fanControl.GetCtr(0x1806));

            fanControl.SetRegister(0x1820, 0);
            fanControl.SetRegister(0x1821, 0);
            Assert.Equal(0, fanControl.GetFanRpm(0x1820, 0x1821));
        }
        finally
        {
            fanControl.Cleanup();
        }
        // Once cleaned up, reads answer 0 even though register 0x1806 still holds 0x80.
        Assert.False(fanControl.IsInitialized());
        Assert.Equal(0, fanControl.GetCtr(0x1806));
    }

    [Fact]
    public void FailedDriverAccessReadsZeroInsteadOfBlocking()
    {
        var fanControl = new FanControl { EcAddrPort = 0x60, EcDataPort = 0x64 }; // ports the driver refuses
        try
        {
            Assert.True(fanControl.InitiliazeFanControl());
            // Neither port belongs to a driver slot, so each access fails; the read must still
            // finish within five seconds and give 0.
            var read = Task.Run(() => fanControl.GetCtr(0x1806));
            Assert.True(read.Wait(5000));
            Assert.Equal(0, read.Result);
        }
        finally
        {
            fanControl.Cleanup();
        }
    }

    [Fact]
    public void StartsAfterTheMutexHolderEndedWithoutReleasingIt()
    {
        // The thread ends while it owns the named mutex, which leaves the mutex abandoned;
        // InitiliazeFanControl must still succeed afterwards.
        var holder = new Thread(() => new Mutex(false, "Global\\UniversalFanControl_EcAccessMutex").WaitOne());
        holder.Start();
        holder.Join();
        var fanControl = new FanControl();
        try
        {
            Assert.True(fanControl.InitiliazeFanControl());
        }
        finally
        {
            fanControl.Cleanup();
        }
    }
}
