/*
 * Holds five usage cards and fills them from a SystemUsage snapshot. The same string keys name
 * both the cards and the series in LiveHistory. Record adds one sample per key, with RAM and VRAM
 * converted to percentages. Update clears every card when there is no snapshot; otherwise it gives
 * each card a value, unit, 0–100 figure, detail text, the history and a chart maximum.
 */
using System.Collections.Generic;
using System.Windows.Media;
using FanTray.App.Services;
using FanTray.Core.Hardware;

namespace FanTray.App.ViewModels;

/// <summary>
/// The four live utilisation cards + combined power card.
/// Knows how to fill itself from a `SystemUsage` snapshot and how to record
/// samples into a `LiveHistory`.
/// </summary>
public sealed class UsagePanel
{
    /// <summary>
    /// These keys are the series names Record writes and the first constructor argument of each
    /// card.
    /// </summary>
    public const string CpuKey = "use:cpu";
    public const string RamKey = "use:ram";
    public const string GpuKey = "use:gpu";
    public const string VramKey = "use:vram";
    public const string PowerKey = "use:power";

    /// <summary>
    /// The list is rebuilt in fixed order on each read; Update iterates it to clear all five cards.
    /// </summary>
    public IReadOnlyList<UsageCardViewModel> Cards => [Cpu, Ram, Gpu, Vram, Power];

    public UsageCardViewModel Cpu { get; } = new(CpuKey, "PROCESSADOR", "\uE950", Color.FromRgb(0x22, 0xd3, 0xee));
    public UsageCardViewModel Ram { get; } = new(RamKey, "MEMÓRIA RAM", "\uE964", Color.FromRgb(0xa7, 0x8b, 0xfa));
    public UsageCardViewModel Gpu { get; } = new(GpuKey, "PLACA DE VÍDEO", "\uE7F4", Color.FromRgb(0x34, 0xd3, 0x99));
    public UsageCardViewModel Vram { get; } = new(VramKey, "MEMÓRIA DE VÍDEO", "\uE7F8", Color.FromRgb(0xf4, 0x72, 0xb6));
    public UsageCardViewModel Power { get; } = new(PowerKey, "CONSUMO CPU + GPU", "\uE945", Color.FromRgb(0xfa, 0xcc, 0x15));

    /// <summary>
    /// Four series hold 0–100 percentages, while the power series holds watts.
    /// </summary>
    public static void Record(LiveHistory history, SystemUsage u, DateTimeOffset now)
    {
        history.Add(CpuKey, now, u.CpuLoadPercent);
        history.Add(RamKey, now, Ratio(u.RamUsedGb, u.RamTotalGb));
        history.Add(GpuKey, now, u.GpuLoadPercent);
        history.Add(VramKey, now, Ratio(u.VramUsedMb, u.VramTotalMb));
        history.Add(PowerKey, now, u.KnownPowerWatts);
    }

    public void Update(SystemUsage? usage, LiveHistory history, DateTimeOffset now)
    {
        if (usage is null)
        {
            foreach (var card in Cards)
                card.Clear();
            return;
        }

        Cpu.Show(usage.CpuLoadPercent, "%", usage.CpuLoadPercent,
            usage.CpuPowerWatts is { } cpuW ? $"{cpuW:F0} W no pacote" : "",
            history, now, 100d);

        // 12 GB used of 32 GB gives 37.5.
        var ramPct = Ratio(usage.RamUsedGb, usage.RamTotalGb);
        Ram.Show(ramPct, "%", ramPct,
            usage.RamUsedGb is { } used && usage.RamTotalGb is { } total
                ? $"{UsageCardViewModel.Gb(used)} de {UsageCardViewModel.Gb(total)} GB em uso"
                : "",
            history, now, 100d);

        Gpu.Show(usage.GpuLoadPercent, "%", usage.GpuLoadPercent,
            usage.GpuPowerWatts is { } gpuW ? $"{gpuW:F0} W na placa" : "",
            history, now, 100d);

        var vramPct = Ratio(usage.VramUsedMb, usage.VramTotalMb);
        Vram.Show(vramPct, "%", vramPct,
            usage.VramUsedMb is { } vramUsedMb && usage.VramTotalMb is { } vramTotalMb
                ? $"{UsageCardViewModel.Gb(vramUsedMb / 1024f)} de {UsageCardViewModel.Gb(vramTotalMb / 1024f)} GB em uso"
                : usage.VramUsedMb is { } onlyUsed
                    ? $"{UsageCardViewModel.Gb(onlyUsed / 1024f)} GB em uso"
                    : "",
            history, now, 100d);

        var parts = new List<string>();
        if (usage.CpuPowerWatts is { } cw) parts.Add($"CPU {cw:F0} W");
        if (usage.GpuPowerWatts is { } gw) parts.Add($"GPU {gw:F0} W");

        var powerHistory = history.Get(PowerKey);
        // With no power history the peak is 0, which yields the minimum scale of 100.
        var peak = powerHistory?.Max ?? 0f;
        // The chart maximum rounds the recorded peak up to a multiple of 50, with 100 as the
        // floor: 137 W gives 150 and 80 W gives 100. The 0–100 figure treats 400 W as full, so 200
        // W gives 50.
        Power.Show(
            usage.KnownPowerWatts,
            "W",
            usage.KnownPowerWatts is { } known ? known / 400f * 100f : null,
            parts.Count == 0 ? "" : string.Join(" · ", parts),
            history, now, Math.Max(100d, Math.Ceiling(peak / 50f) * 50d));
    }

    /// <summary>
    /// The result is null when either part is missing or the total is not positive, which avoids
    /// dividing by zero.
    /// </summary>
    private static float? Ratio(float? used, float? total) =>
        used is { } u && total is { } t && t > 0 ? u / t * 100f : null;
}
