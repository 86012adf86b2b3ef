/*
 * Holds sensor snapshots and optional usage figures, where each unreported metric stays null
 * rather than zero.
 */
namespace FanTray.Core.Hardware;

/// <summary>Snapshot of a sensor obtained from the hardware backend.</summary>
public sealed record SensorInfo(
    string Id,
    string Name,
    SensorKind Kind,
    SensorSource Source,
    bool CanWrite,
    string HardwareName);

public sealed record SystemUsage(
    float? CpuLoadPercent = null,
    float? CpuPowerWatts = null,
    float? RamUsedGb = null,
    float? RamTotalGb = null,
    float? GpuLoadPercent = null,
    float? GpuPowerWatts = null,
    float? VramUsedMb = null,
    float? VramTotalMb = null)
{
    public static SystemUsage Empty { get; } = new(null, null, null, null, null, null, null, null);
    /// <summary>
    /// Null only when both powers are absent; otherwise a missing one counts as zero, so CPU 65 W
    /// with no GPU reading gives 65 W.
    /// </summary>
    public float? KnownPowerWatts =>
        CpuPowerWatts is null && GpuPowerWatts is null ? null :
        (CpuPowerWatts ?? 0f) + (GpuPowerWatts ?? 0f);
}
