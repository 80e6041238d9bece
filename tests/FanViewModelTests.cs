/*
 * Exercises FanViewModel against a real FanControl register writer and a sensor source that
 * reports one fixed temperature. The loop test seeds the CTR, RPM and PWM registers, starts both
 * the control loop and the UI loop, and then waits on a BlockingCollection. UiUpdateNeeded fills
 * that collection until the expected reading appears. The other tests use only the curve, its
 * point commands and its JSON export and import, and never start the loops.
 */
using System.Collections.Concurrent;
using UniversalFanControl.Lib;
using UniversalFanControl.Lib.Generic.Sensors;
using UniversalFanControl.Lib.View;

namespace Tests;

/// <summary>
/// Being in the FanControl collection makes xUnit run these tests one after another with the
/// collection's other tests, not in parallel.
/// </summary>
[Collection("FanControl")]
public class FanViewModelTests
{
    /// <summary>
    /// Answers every temperature query with the value given at construction, and UpdateAsync
    /// completes at once, so the loop always sees the same reading.
    /// </summary>
    private class FixedSensors(float temperature) : ISensorsProvider
    {
        public Task UpdateAsync() => Task.CompletedTask;
        public float GetCpuTemperature() => temperature;
        public float GetGpuTemperature() => temperature;
        public float GetMemoryTemperature() => temperature;
    }

    /// <summary>
    /// Builds the view model on PWM register 0x1806 and RPM registers 0x1820 and 0x1821, which are
    /// the registers the loop test seeds. The 50 ms loop and UI intervals keep the waits short.
    /// </summary>
    private static FanViewModel ViewModel(FanControl writer, float temperature = 0) =>
        new("CPU Fan", 0x1806, 0x1820, 0x1821, 90, new FixedSensors(temperature), writer,
            accelerationDcrReduction: 1, updateInterval: 50, uiUpdateInterval: 50);

    [Fact]
    public void ControlLoopWritesTheCurvePwmAndTheUiLoopReportsIt()
    {
        var fanControl = new FanControl();
        // The finally block runs Cleanup even when initialisation fails or an assertion throws.
        try
        {
            Assert.True(fanControl.InitiliazeFanControl());
            fanControl.SetRegister(0x1801, 200); // CTR, which FanViewModel reads
            // Seeds the RPM registers and a zero PWM, so a later PWM of 110 or 200 can only come
            // from the control loop.
            fanControl.SetRegister(0x1820, 0xE8);
            fanControl.SetRegister(0x1821, 0x03);
            fanControl.SetFanPwm(0x1806, 0);
            var vm = ViewModel(fanControl, 65);
            var updates = new BlockingCollection<(float, int, byte, byte)>();
            // Every report from the UI loop is queued, so WaitFor can scan the reports in order
            // from the test thread.
            vm.UiUpdateNeeded += (_, temperature, rpm, pwm, ctr) => updates.Add((temperature, rpm, pwm, ctr));
            vm.StartLoop();
            vm.StartUiLoop();

            // 65 °C is in the default curve's 60 °C level: 55 % of 200.
            Assert.True(WaitFor(updates, (65f, 2156, (byte)110, (byte)200)));
            // The register itself holds 110, so the value was written to the hardware and not only
            // reported.
            Assert.Equal(110, fanControl.GetCtr(0x1806));
            // Setting CriticalTemp below the 65 °C reading makes the loop write the full CTR
            // value, 200, instead of the curve value.
            vm.CriticalTemp = 60;
            Assert.True(WaitFor(updates, (65f, 2156, (byte)200, (byte)200)));
            Assert.Equal(200, fanControl.GetCtr(0x1806));

            vm.StopLoop();
            // Pauses after stopping so the loop's last pass can end before Cleanup runs.
            Thread.Sleep(200);
        }
        finally
        {
            fanControl.Cleanup();
        }
    }

    /// <summary>
    /// Takes updates until one equals expected, skipping stale ones from earlier loop passes. It
    /// returns false only when no update arrives within 5 s of the previous take.
    /// </summary>
    private static bool WaitFor(BlockingCollection<(float, int, byte, byte)> updates, (float, int, byte, byte) expected)
    {
        while (updates.TryTake(out var update, 5000))
        {
            if (update == expected) return true;
        }
        return false;
    }

    [Fact]
    public void NodeEditedOutOfOrderIsClampedBetweenItsNeighbours()
    {
        // Setting node 2 to 30 °C and 90 % would move it past its neighbours, so the view model
        // clamps it back to 45 °C and 55 %.
        var vm = ViewModel(new FanControl());
        vm.CurveNodes[2].Temperature = 30;
        vm.CurveNodes[2].TargetPercent = 90;
        Assert.Equal(45, vm.CurveNodes[2].Temperature);
        Assert.Equal(55, vm.CurveNodes[2].TargetPercent);
    }

    [Fact]
    public void PointIsAddedAfterTheLastAndTwoAlwaysStay()
    {
        var vm = ViewModel(new FanControl());
        // The default curve has eight nodes, and the added node goes after the last one at 100 °C
        // and 100 %.
        vm.AddPointCommand.Execute(null);
        Assert.Equal(9, vm.CurveNodes.Count);
        Assert.Equal((100f, 100), (vm.CurveNodes[8].Temperature, vm.CurveNodes[8].TargetPercent));
        // Nine removals from the front would empty the curve, but removal stops taking effect once
        // two nodes remain.
        for (int i = 0; i < 9; i++)
            vm.RemovePointCommand.Execute(vm.CurveNodes[0]);
        Assert.Equal(2, vm.CurveNodes.Count);
    }

    [Fact]
    public void ExportedCurveImportsIntoAnotherViewModel()
    {
        var source = ViewModel(new FanControl());
        // Non-default thresholds, an edited target and a removed node make the round trip compare
        // more than the defaults.
        source.RampUpThresholds = [0, 46, 52];
        source.RampDownThresholds = [0, 42, 48];
        source.CurveNodes[3].TargetPercent = 60;
        source.RemovePointCommand.Execute(source.CurveNodes[7]);
        string path = Path.GetTempFileName();
        source.ExportCurve(path);

        // A fresh view model starts from the default curve, so a match afterwards shows that the
        // import replaced that curve.
        var target = ViewModel(new FanControl());
        target.ImportCurve(path);
        File.Delete(path);
        Assert.Equal(source.CurveNodes.Select(n => (n.Temperature, n.TargetPercent)), target.CurveNodes.Select(n => (n.Temperature, n.TargetPercent)));
        Assert.Equal(source.RampUpThresholds, target.RampUpThresholds);
        Assert.Equal(source.RampDownThresholds, target.RampDownThresholds);
    }

    [Fact]
    public void CurveThatCannotBeWrittenOrReadThrowsAndLeavesTheCurve()
    {
        var vm = ViewModel(new FanControl());
        var before = vm.CurveNodes.Select(n => (n.Temperature, n.TargetPercent)).ToList();
        // The parent folder is a new GUID that does not exist, so the write fails with an
        // IOException subclass.
        Assert.ThrowsAny<IOException>(() => vm.ExportCurve(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "curve.json")));

        string path = Path.GetTempFileName();
        // This file must be rejected: the second node has no TargetPercent, and RampUpThresholds
        // has a single value.
        File.WriteAllText(path, """{ "CurveNodes": [ { "Temperature": 30, "TargetPercent": 10 }, { "Temperature": 60 } ], "RampUpThresholds": [1] }""");
        Assert.ThrowsAny<Exception>(() => vm.ImportCurve(path));
        File.Delete(path);
        // After the failed import the nodes are unchanged, and RampUpThresholds is still empty,
        // its default.
        Assert.Equal(before, vm.CurveNodes.Select(n => (n.Temperature, n.TargetPercent)));
        Assert.Empty(vm.RampUpThresholds);
    }
}
