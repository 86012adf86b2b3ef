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

    /// <summary>
    /// This is matched as a case-insensitive substring, so a reported board name with extra text
    /// around it still matches.
    /// </summary>
    private const string BoardToken = "TUF GAMING B550M-PLUS";

    /// <summary>A simulated header: control and reading under the same key.</summary>
    private static HeaderBinding Sim(string key, bool gpu = false)
    {
        // GPU headers go under the "gpu" node and all others under "mb". These are the same ids
        // that SimulatedBackend gives its fans, and Simulated below relies on that.
        var node = gpu ? "gpu" : "mb";
        // The first id is the control and the second the reading. For example, Sim("cpu_fan")
        // gives "/sim/mb/control/cpu_fan" and "/sim/mb/fan/cpu_fan".
        return new($"/sim/{node}/control/{key}", $"/sim/{node}/fan/{key}");
    }

    /// <summary>
    /// ASUS TUF GAMING B550M-PLUS. No liquid or system temperature is bound.
    /// </summary>
    public static HardwareBindings AsusTufB550mPlus { get; } = new(
        CpuTemperatureId: "/amdcpu/0/temperature/2",
        GpuTemperatureId: "/gpu-nvidia/0/temperature/0",
        GpuHotSpotId: "/gpu-nvidia/0/temperature/2",
        LiquidTemperatureId: null,
        RadiatorFans: new("/lpc/nct6798d/0/control/1", "/lpc/nct6798d/0/fan/1"),
        Pump: new("/lpc/nct6798d/0/control/6", "/lpc/nct6798d/0/fan/6"),
        RearExhaust: new("/lpc/nct6798d/0/control/0", "/lpc/nct6798d/0/fan/0"),
        FrontIntake: new("/lpc/nct6798d/0/control/2", "/lpc/nct6798d/0/fan/2"),
        GpuFans:
        [
            new HeaderBinding("/gpu-nvidia/0/control/1", "/gpu-nvidia/0/fan/1"),
            new HeaderBinding("/gpu-nvidia/0/control/2", "/gpu-nvidia/0/fan/2"),
        ],
        MotherboardTemperatureId: null);

    /// <summary>
    /// The simulated board.
    /// </summary>
    public static HardwareBindings Simulated { get; } = new(
        CpuTemperatureId: "/sim/cpu/temperature/package",
        GpuTemperatureId: "/sim/gpu/temperature/core",
        GpuHotSpotId: "/sim/gpu/temperature/hotspot",
        LiquidTemperatureId: "/sim/mb/temperature/liquid",
        RadiatorFans: Sim("cpu_fan"),
        Pump: Sim("cpu_opt"),
        RearExhaust: Sim("cha_fan1"),
        FrontIntake: Sim("cha_fan2"),
        GpuFans: [Sim("gpu_fan1", gpu: true), Sim("gpu_fan2", gpu: true)],
        MotherboardTemperatureId: "/sim/mb/temperature/system");
}
