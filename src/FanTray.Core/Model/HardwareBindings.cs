using System.Collections.Generic;
using System.Linq;

namespace FanTray.Core.Model;

/// <summary>
/// Mapping between logical fan/temperature roles and the underlying fan names
/// reported by the hardware probe.
/// </summary>
public sealed record HardwareBindings(
    string? CpuTemperatureId,
    string? GpuTemperatureId,
    string? GpuHotSpotId,
    string? LiquidTemperatureId,
    HeaderBinding RadiatorFans,
    HeaderBinding Pump,
    HeaderBinding RearExhaust,
    HeaderBinding FrontIntake,
    IReadOnlyList<HeaderBinding> GpuFans,
    string? MotherboardTemperatureId = null)
{
    /// <summary>
    /// One shared binding with both values null.
    /// </summary>
    public static HeaderBinding NoHeader { get; } = new(null, null);

    /// <summary>
    /// Yields at most one id: the first non-null of CPU, GPU, then motherboard temperature; empty
    /// when all three are null.
    /// </summary>
    public IEnumerable<string> CpuSources() => new[] { CpuTemperatureId ?? GpuTemperatureId ?? MotherboardTemperatureId }.OfType<string>();
}
