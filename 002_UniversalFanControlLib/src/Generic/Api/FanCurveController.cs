namespace UniversalFanControl.Lib.Generic.Api;

public class FanCurveConfig
{
    public int CriticalTemp { get; set; }
    /// <summary>
    /// The CTR register's value: the PWM that means 100 %.
    /// </summary>
    public byte MaxPwm { get; set; }
    /// <summary>
    /// Percent of MaxPwm written when a stopped fan is started below it.
    /// </summary>
    public double KickstartPwm { get; set; }
    public int AccelerationDcrReduction { get; set; }
    public int DecelerationDcrReduction { get; set; }
    public int[] RampUpThresholds { get; set; } = [];
    public int[] RampDownThresholds { get; set; } = [];
}

/// <summary>
/// Picks a curve level for the temperature, with separate ramp-up and ramp-down temperatures per
/// level, and moves the PWM toward that level's target in steps.
/// </summary>
public class FanCurveController(FanCurveConfig config, Action<string> log)
{
    private ICurvePoint[] _points = [];
    private byte? _lastPwm;

    public int CalculatedIndex { get; private set; }

    /// <summary>
    /// Takes the points in the order given; the current level and the last PWM written are kept.
    /// </summary>
    public void SetCurve(IEnumerable<ICurvePoint> points)
    {
        _points = points.ToArray();
        CalculatedIndex = Math.Clamp(CalculatedIndex, 0, Math.Max(0, _points.Length - 1));
    }

    /// <summary>
    /// Answers the PWM to write, or null when it equals the last one written or the curve is empty.
    /// </summary>
    public byte? Update(float temperature, int forcedMinIndex)
    {
        if (_points.Length == 0)
        {
            log($"No curve points at {temperature:F1}°C, nothing to write");
            return null;
        }

        while (CalculatedIndex < _points.Length - 1 && temperature >= RampUpTemperature(CalculatedIndex + 1))
            CalculatedIndex++;
        while (CalculatedIndex > 0 && temperature < RampDownTemperature(CalculatedIndex))
            CalculatedIndex--;

        int level = Math.Clamp(Math.Max(CalculatedIndex, forcedMinIndex), 0, _points.Length - 1);
        byte target = ToPwm(_points[level].TargetPercent);
        byte last = _lastPwm ?? 0;
        byte next;
        if (temperature >= config.CriticalTemp)
        {
            next = config.MaxPwm;
        }
        else
        {
            next = target >= last
                ? (byte)(last + Step(target - last, config.AccelerationDcrReduction))
                : (byte)(last - Step(last - target, config.DecelerationDcrReduction));
            byte kickstart = ToPwm(config.KickstartPwm);
            if (last == 0 && next > 0 && next < kickstart)
                next = kickstart;
        }

        log($"{temperature:F1}°C: level {CalculatedIndex} (used {level}), target {target}, last {_lastPwm?.ToString() ?? "none"}, next {next}{(next == _lastPwm ? " (unchanged, skipped)" : "")}");
        if (next == _lastPwm) return null;
        _lastPwm = next;
        return next;
    }

    private float RampUpTemperature(int level) =>
        level < config.RampUpThresholds.Length ? config.RampUpThresholds[level] : _points[level].Temperature;

    private float RampDownTemperature(int level) =>
        level < config.RampDownThresholds.Length ? config.RampDownThresholds[level] : _points[level].Temperature;

    private byte ToPwm(double percent) => (byte)Math.Round(percent * config.MaxPwm / 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// ceil(gap / reduction), a reduction below 1 counting as 1.
    /// </summary>
    private static int Step(int gap, int reduction)
    {
        reduction = Math.Max(1, reduction);
        return (gap + reduction - 1) / reduction;
    }
}
