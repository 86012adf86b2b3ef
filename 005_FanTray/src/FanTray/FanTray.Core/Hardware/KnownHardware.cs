using FanTray.Core.Model;

namespace FanTray.Hardware;

/// <summary>
/// Sensor-id bindings for known hardware.
/// </summary>
public static class KnownBindings
{
    /// <summary>
    /// The bindings for the ASUS TUF GAMING B550M-PLUS (Nuvoton NCT6798D);
    /// null for any other board.
    /// </summary>
    public static HardwareBindings? ForMotherboard(string? name)
        => name != null && name.Contains(BoardToken, StringComparison.OrdinalIgnoreCase)
            ? AsusTufB550mPlus
            : null;

    private const string BoardToken = "TUF GAMING B550M-PLUS";

    /// <summary>A simulated header: control and reading under the same key.</summary>
    private static HeaderBinding Sim(string key, bool gpu = false)
    {
        var node = gpu ? "gpu" : "mb";
        return new($"/sim/{node}/control/{key}", $"/sim/{node}/fan/{key}");
    }

    /// <summary>
    /// ASUS TUF GAMING B550M-PLUS. No liquid or system temperature is bound.
    /// </summary>
    public static HardwareBindings AsusTufB550mPlus { get; } = new(
        CpuTemperature: "/amdcpu/0/temperature/2",
        GpuTemperature: "/gpu-nvidia/0/temperature/0",
        GpuHotspotTemperature: "/gpu-nvidia/0/temperature/2",
        LiquidTemperature: null,
        CpuFan: new("/lpc/nct6798d/0/control/1", "/lpc/nct6798d/0/fan/1"),
        FanControl: new("/lpc/nct6798d/0/control/6", "/lpc/nct6798d/0/fan/6"),
        Chassis1Fan: new("/lpc/nct6798d/0/control/0", "/lpc/nct6798d/0/fan/0"),
        Chassis2Fan: new("/lpc/nct6798d/0/control/2", "/lpc/nct6798d/0/fan/2"),
        GpuFans:
        [
            new HeaderBinding("/gpu-nvidia/0/control/1", "/gpu-nvidia/0/fan/1"),
            new HeaderBinding("/gpu-nvidia/0/control/2", "/gpu-nvidia/0/fan/2"),
        ],
        SystemTemperature: null);

    /// <summary>
    /// The simulated board.
    /// </summary>
    public static HardwareBindings Simulated { get; } = new(
        CpuTemperature: "/sim/cpu/temperature/package",
        GpuTemperature: "/sim/gpu/temperature/core",
        GpuHotspotTemperature: "/sim/gpu/temperature/hotspot",
        LiquidTemperature: "/sim/mb/temperature/liquid",
        CpuFan: Sim("cpu_fan"),
        FanControl: Sim("cpu_opt"),
        Chassis1Fan: Sim("cha_fan1"),
        Chassis2Fan: Sim("cha_fan2"),
        GpuFans: [Sim("gpu_fan1", gpu: true), Sim("gpu_fan2", gpu: true)],
        SystemTemperature: "/sim/mb/temperature/system");
}
