/*
 * Defines the serializable shape of fan curves and an editable curve point for binding. FanCurve
 * is an immutable record of CPU and GPU ramp-up and ramp-down temperature lists plus RPM lists for
 * three fans, built by Newtonsoft.Json through its constructor. CurveNode is a mutable point that
 * raises PropertyChanged only when a value really changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using Newtonsoft.Json;
using UniversalFanControl.Lib.Generic.Api;
using UniversalFanControl.Lib.Generic.Sensors;

namespace UniversalFanControl.Lib.Generic.Utils;

public readonly struct FanCurve
{
    /// <summary>
    /// Newtonsoft.Json matches the JSON properties to these parameters by name, case-insensitively,
    /// to build the struct.
    /// </summary>
    [JsonConstructor]
    public FanCurve(
        float cpuCriticalTemp,
        float gpuCriticalTemp,
        List<float> cpuTempsRampUp,
        List<float> cpuTempsRampDown,
        List<float> gpuTempsRampUp,
        List<float> gpuTempsRampDown,
        List<int> cpuRpm,
        List<int> gpuRpm,
        List<int> sysRpm)
    {
        CpuCriticalTemp = cpuCriticalTemp;
        GpuCriticalTemp = gpuCriticalTemp;
        CpuTempsRampUp = cpuTempsRampUp;
        CpuTempsRampDown = cpuTempsRampDown;
        GpuTempsRampUp = gpuTempsRampUp;
        GpuTempsRampDown = gpuTempsRampDown;
        CpuRpm = cpuRpm;
        GpuRpm = gpuRpm;
        SysRpm = sysRpm;
    }

    public float CpuCriticalTemp { get; init; }
    public float GpuCriticalTemp { get; init; }
    /// <summary>
    /// Although the struct is readonly, the lists are shared references, so their contents can
    /// still be changed through any copy.
    /// </summary>
    public List<float> CpuTempsRampUp { get; init; }
    public List<float> CpuTempsRampDown { get; init; }
    public List<float> GpuTempsRampUp { get; init; }
    public List<float> GpuTempsRampDown { get; init; }
    public List<int> CpuRpm { get; init; }
    public List<int> GpuRpm { get; init; }
    public List<int> SysRpm { get; init; }
}

public class CurveNode : ICurvePoint, INotifyPropertyChanged
{
    private float _temperature;
    public float Temperature
    {
        get => _temperature;
        set
        {
            // Changes of 0.01 or less are ignored entirely, both stored value and event; for
            // example, going from 50.0 to 50.005 keeps 50.0 and raises nothing.
            if (Math.Abs(_temperature - value) > 0.01f)
            {
                _temperature = value;
                OnPropertyChanged(nameof(Temperature));
            }
        }
    }
    private int _targetPercent;
    public int TargetPercent
    {
        get => _targetPercent;
        set
        {
            // An exact integer comparison, so any different percent is stored and announced.
            if (_targetPercent != value)
            {
                _targetPercent = value;
                OnPropertyChanged(nameof(TargetPercent));
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
