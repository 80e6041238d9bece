namespace UniversalFanControl.Lib.Generic.Sensors;

/// <summary>
/// Temperature readings a fan loop asks for. UpdateAsync refreshes them; the getters answer the
/// last values.
/// </summary>
public interface ISensorsProvider
{
    Task UpdateAsync();
    float GetCpuTemperature();
    float GetGpuTemperature();
    float GetMemoryTemperature();
}

public enum TemperatureSource
{
    Cpu,
    Gpu,
    Memory
}
