// Stand-in for LibreHardwareMonitorLib, which the package registry here does not serve.
// It holds only the members FanTray.Hardware's LhmBackend uses, written from those calls;
// its Computer finds no hardware, as on a machine with no supported chip.

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Motherboard,
    SuperIO,
    EmbeddedController,
}

public enum SensorType
{
    Temperature,
    Fan,
    Control,
    Load,
    Power,
    SmallData,
}

/// <summary>A sensor's or a device's path, e.g. "/lpc/nct6798d/0/control/1".</summary>
public sealed class Identifier(string path)
{
    public override string ToString() => path;
}

public interface IControl
{
    float MinSoftwareValue { get; }
    float MaxSoftwareValue { get; }
    void SetSoftware(float value);
    void SetDefault();
}

public interface ISensor
{
    Identifier Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    IControl? Control { get; }
}

public interface IHardware
{
    Identifier Identifier { get; }
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    /// <summary>Always empty: this stand-in reaches no device.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }
    public void Close() { }

    public string GetReport() => "LibreHardwareMonitor stand-in: no hardware found." + Environment.NewLine;
}
