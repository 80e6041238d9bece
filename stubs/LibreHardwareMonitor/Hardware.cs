// Stand-in for the hardware part of LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware),
// which no registry here serves. It holds only what SensorsController and UpdateVisitor call, and
// builds its hardware from Linux's hwmon folders (/sys/class/hwmon/*).
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    Memory
}

public enum SensorType
{
    Temperature
}

public interface IParameter
{
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Accept(IVisitor visitor);
    void Traverse(IVisitor visitor);
}

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public class Computer : IComputer
{
    private const string HwmonFolder = "/sys/class/hwmon";

    /// <summary>
    /// Here the switches count only when Open runs, whereas the library adds or removes a hardware
    /// group at once when a switch changes on an open computer.
    /// </summary>
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    /// <summary>
    /// These four switches are ignored here, while the library adds motherboard, controller,
    /// network and storage hardware for them.
    /// </summary>
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>
    /// The chip's name file picks the hardware type; chips of other or disabled types are skipped.
    /// </summary>
    public void Open()
    {
        // There is no open check here, so a second Open lists each chip again; the library's Open
        // returns early when already open.
        if (!Directory.Exists(HwmonFolder)) return;
        foreach (string folder in Directory.GetDirectories(HwmonFolder))
        {
            string nameFile = Path.Combine(folder, "name");
            string chip = File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : "";
            HardwareType? type = chip switch
            {
                "k10temp" or "coretemp" or "zenpower" => HardwareType.Cpu,
                "amdgpu" => HardwareType.GpuAmd,
                "nouveau" => HardwareType.GpuNvidia,
                "jc42" or "spd5118" => HardwareType.Memory,
                _ => null
            };
            bool enabled = type switch
            {
                HardwareType.Cpu => IsCpuEnabled,
                HardwareType.Memory => IsMemoryEnabled,
                null => false,
                _ => IsGpuEnabled
            };
            if (enabled) Hardware.Add(new HwmonHardware(type!.Value, chip, folder));
        }
    }

    public void Close() => Hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (IHardware hardware in Hardware)
            hardware.Accept(visitor);
    }
}

/// <summary>
/// One hwmon chip: each tempN_input is a temperature sensor named by tempN_label.
/// </summary>
internal class HwmonHardware : IHardware
{
    public HwmonHardware(HardwareType type, string name, string folder)
    {
        HardwareType = type;
        Name = name;
        Sensors = Directory.GetFiles(folder, "temp*_input").Order().Select(input =>
        {
            string label = input[..^"_input".Length] + "_label";
            return new HwmonSensor(File.Exists(label) ? File.ReadAllText(label).Trim() : Path.GetFileName(input), input);
        }).ToArray();
        Update();
    }

    public HardwareType HardwareType { get; }
    public string Name { get; }
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; } = [];

    public void Update()
    {
        foreach (HwmonSensor sensor in Sensors)
            sensor.Read();
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
}

internal class HwmonSensor(string name, string inputFile) : ISensor
{
    public SensorType SensorType => SensorType.Temperature;
    public string Name { get; } = name;
    public float? Value { get; private set; }

    /// <summary>
    /// hwmon gives millidegrees; an unreadable file leaves no value.
    /// </summary>
    public void Read()
    {
        try
        {
            Value = int.Parse(File.ReadAllText(inputFile).Trim()) / 1000f;
        }
        catch (Exception)
        {
            Value = null;
        }
    }
}
