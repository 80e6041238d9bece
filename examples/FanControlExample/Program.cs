// What the desktop front end does with UniversalFanControl.Lib: one view model per configured fan,
// driven by its curve, with each UI update printed.
using UniversalFanControl.Lib;
using UniversalFanControl.Lib.Generic.Api;
using UniversalFanControl.Lib.Generic.Sensors;
using UniversalFanControl.Lib.Generic.Utils;
using UniversalFanControl.Lib.View;

const ushort CtrRegister = 0x1801; // the register FanViewModel reads the CTR value from

var settings = Settings.Load();
Logger.Level = settings.LogLevel;

var fanControl = new FanControl { EcAddrPort = settings.EcAddrPort, EcDataPort = settings.EcDataPort };
if (!fanControl.InitiliazeFanControl())
{
    Console.WriteLine("The hardware layer did not start.");
    return 1;
}

// The controller's own values, which real hardware supplies: the CTR (the PWM that means 100 %)
// and each fan's tach count.
fanControl.SetRegister(CtrRegister, 200);
ushort tachCount = 1000;
foreach (FanConfig fan in settings.FanConfigs.Values)
{
    fanControl.SetRegister((ushort)fan.RpmRegisterLow, (byte)tachCount);
    fanControl.SetRegister((ushort)fan.RpmRegisterHigh, (byte)(tachCount >> 8));
    tachCount += 250;
}

var sensors = new SensorsController();
Console.WriteLine(sensors.InitializeAsync().GetAwaiter().GetResult()
    ? "Sensors started."
    : "Sensors did not start (SensorsController answers false off Windows): temperatures read 0.");

var fans = settings.FanConfigs.Select(pair => new FanViewModel(pair.Key,
    pair.Value.PwmRegister, pair.Value.RpmRegisterLow, pair.Value.RpmRegisterHigh, pair.Value.CriticalTemp,
    sensors, fanControl, pair.Value.IsGpu ? TemperatureSource.Gpu : TemperatureSource.Cpu,
    settings.AccelerationDcrReduction, settings.DecelerationDcrReduction,
    pair.Value.UpdateInterval, pair.Value.UiUpdateInterval)).ToList();

foreach (FanViewModel fan in fans)
{
    if (args.Length > 0)
        fan.ImportCurve(args[0]);
    fan.UiUpdateNeeded += (vm, temperature, rpm, pwm, ctr) =>
        Console.WriteLine($"{vm.Name}: {temperature:F1} °C, {rpm} RPM, PWM {pwm} of {ctr}");
    fan.StartLoop();
    fan.StartUiLoop();
}

Thread.Sleep(4000);

foreach (FanViewModel fan in fans)
{
    string file = $"{fan.Name}.curve.json";
    fan.ExportCurve(file);
    Console.WriteLine($"{fan.Name}: curve exported to {file}");
    fan.StopLoop();
}
Thread.Sleep(fans.Max(fan => fan.UpdateInterval));
fanControl.Cleanup();
return 0;
