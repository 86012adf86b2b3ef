using FanTray.Core.Model;

namespace FanTray.Core.Hardware;

/// <summary>
/// One fan control found somewhere on the machine — on the motherboard, or on a discrete card —
/// to be turned into an ordinary <see cref="Device"/> by something that knows the configuration.
/// </summary>
public sealed record DiscoveredFan(
    string ControlId,
    string? RpmSensorId,
    string Name,
    string? HardwareName = null,
    bool IsGpu = false);

/// <summary>
/// The temperature sensors picked for each role and every fan the machine reports, from one pass
/// over the hardware. Each role is nullable: a sensor is only set for a role when one was found.
/// </summary>
public sealed record DiscoveredHardware(
    string? CpuTemperatureId,
    string? GpuTemperatureId,
    string? GpuHotSpotId,
    string? LiquidTemperatureId,
    string? MotherboardTemperatureId,
    IReadOnlyList<DiscoveredFan> Fans)
{
    /// <summary>
    /// The split is by IsGpu alone, so a fan control sourced from the CPU counts as a motherboard
    /// fan here.
    /// </summary>
    public IEnumerable<DiscoveredFan> MotherboardFans => Fans.Where(f => !f.IsGpu);
    public IEnumerable<DiscoveredFan> GpuFans => Fans.Where(f => f.IsGpu);

    public HardwareBindings ToBindings()
    {
        // The four motherboard roles always stay at NoHeader here; discovery only supplies
        // bindings for GPU fans.
        var radiatorFans = HardwareBindings.NoHeader;
        var pump = HardwareBindings.NoHeader;
        var rearExhaust = HardwareBindings.NoHeader;
        var frontIntake = HardwareBindings.NoHeader;
        var gpuFans = new List<HeaderBinding>();
        gpuFans.AddRange(GpuFans.Select(f => new HeaderBinding(f.ControlId, f.RpmSensorId)));

        // MotherboardTemperatureId comes last, after the GPU fan list, in the order the
        // constructor takes its parameters.
        return new(CpuTemperatureId, GpuTemperatureId, GpuHotSpotId, LiquidTemperatureId,
            radiatorFans, pump, rearExhaust, frontIntake, gpuFans.AsReadOnly(), MotherboardTemperatureId);
    }
}
