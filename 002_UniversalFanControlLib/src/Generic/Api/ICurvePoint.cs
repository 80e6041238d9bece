namespace UniversalFanControl.Lib.Generic.Api;

/// <summary>
/// One level of a fan curve: from Temperature on, the fan runs at TargetPercent.
/// </summary>
public interface ICurvePoint
{
    float Temperature { get; }
    int TargetPercent { get; }
}
