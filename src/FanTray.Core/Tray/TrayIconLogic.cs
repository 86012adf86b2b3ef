using System.Globalization;
using FanTray.Core.Engine;
using FanTray.Core.Model;

namespace FanTray.Core.Tray;

/// <summary>
/// What the tray icon should be for one refresh (contract §"Tray icon"). Circle icons stay fully
/// managed: the host builds the bitmap from <see cref="Shape"/>, <see cref="Color"/> and
/// <see cref="IndicatorColor"/>. Text icons are rendered by the dashboard with the explorer
/// <c>•</c> marker; the headless host draws a plain temperature text icon as the documented
/// fallback.
/// </summary>
public sealed record TrayIconContent(
    TrayIconShape Shape,
    string Text,
    string Color,
    bool Blink,
    /// <summary>Leading colour marker (CPU sky / GPU lime) for the two-icon and CPU/GPU options.</summary>
    string? IndicatorColor);

/// <summary>
/// Pure computation behind the tray icon and its tooltip — no WPF, no IO — so that every settings
/// option is testable without an STA thread.
/// </summary>
public static class TrayIconLogic
{
    // Official explorer palette for the text glyphs (docs/contrato-interface.md §"Tray icon").
    public const string White = "#FFFFFF";
    /// <summary>
    /// Yellow, Orange and Red are the Warm, Hot and Critical glyph colours. White is Normal.
    /// </summary>
    public const string Yellow = "#FACC15";
    public const string Orange = "#F97316";
    public const string Red = "#EF4444";
    /// <summary>No temperature could be read, or the service is unreachable.</summary>
    public const string Gray = "#71717A";
    /// <summary>
    /// These are the leading markers that tell the CPU icon from the GPU icon.
    /// </summary>
    public const string CpuIndicator = "#38BDF8";
    public const string GpuIndicator = "#A3E635";

    /// <summary>How long each icon of an alternating pair is shown.</summary>
    public const int AlternateSeconds = 3;

    /// <summary>The tooltip text is at most this many characters (contract).</summary>
    public const int MaxTooltipLength = 127;

    /// <summary>
    /// The culture is fixed so the digits do not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>The colour a temperature falls in.</summary>
    public static TemperatureLevel Level(float temperatureC, TrayIconPreferences prefs) =>
        temperatureC >= prefs.CriticalC ? TemperatureLevel.Critical
        : temperatureC >= prefs.HotC ? TemperatureLevel.Hot
        : temperatureC >= prefs.WarmC ? TemperatureLevel.Warm
        : TemperatureLevel.Normal;

    /// <summary>The glyph colour for a level.</summary>
    public static string ColorOf(TemperatureLevel level) => level switch
    {
        TemperatureLevel.Warm => Yellow,
        TemperatureLevel.Hot => Orange,
        TemperatureLevel.Critical => Red,
        _ => White,
    };

    /// <summary>
    /// One temperature icon: an integer rounded to nearest, rendered as <c>!!</c> at or above
    /// 100 °C, gray <c>–</c> when the sensor could not be read. The Critical level blinks.
    /// </summary>
    public static TrayIconContent ForTemperature(float? temperatureC, TrayIconPreferences prefs, string? indicator = null)
    {
        // Null, NaN and infinity all show a gray dash that never blinks.
        if (temperatureC is not float t || !float.IsFinite(t))
            return new TrayIconContent(TrayIconShape.Text, "–", Gray, false, indicator);

        // The level uses the unrounded value. With Hot at 85, a reading of 84.6 shows "85" in the
        // Warm colour.
        var level = Level(t, prefs);
        // At 100 °C or above the text is "!!", but the colour still follows the level. Rounding is
        // away from zero (44.5 → "45"), and negatives clamp to "0".
        var text = t >= 100f
            ? "!!"
            : Math.Max(0, (int)Math.Round(t, MidpointRounding.AwayFromZero)).ToString(PtBr);
        return new TrayIconContent(TrayIconShape.Text, text, ColorOf(level), level == TemperatureLevel.Critical, indicator);
    }

    /// <summary>
    /// The icons for one refresh. <paramref name="connected"/> false or an unbuildable state is the
    /// "service unreachable" case: a gray <c>–</c> icon.
    /// </summary>
    public static IReadOnlyList<TrayIconContent> Compute(
        TrayIconPreferences prefs, EngineState? state, SensorRoles sensors,
        string modeColor, bool connected, DateTimeOffset now)
    {
        // Disconnection is checked first and overrides every style and source.
        if (!connected || state is null)
            return [new TrayIconContent(TrayIconShape.Text, "–", Gray, false, null)];

        // Mode-colour icons never read sensors, so they show even when no sensor is mapped.
        if (prefs.Style == TrayIconStyle.ModeColor)
            return [new TrayIconContent(TrayIconShape.Circle, "", modeColor, false, null)];

        // An unmapped role or an id missing from the snapshot gives null, which becomes the gray
        // dash.
        float? Read(string? id) => id is not null && state.Temperatures.TryGetValue(id, out var t) ? t : null;
        var cpu = Read(sensors.CpuTemperatureId);
        var gpu = Read(sensors.GpuTemperatureId);

        // TwoIcons overrides Source, including the alternating option.
        if (prefs.TwoIcons)
            return [ForTemperature(cpu, prefs, CpuIndicator), ForTemperature(gpu, prefs, GpuIndicator)];

        return prefs.Source switch
        {
            TrayIconSource.Gpu => [ForTemperature(gpu, prefs)],
            TrayIconSource.Liquid => [ForTemperature(Read(sensors.LiquidTemperatureId), prefs)],
            TrayIconSource.AlternateCpuGpu when (now.ToUnixTimeSeconds() / AlternateSeconds) % 2 != 0 =>
                [ForTemperature(gpu, prefs, GpuIndicator)],
            TrayIconSource.AlternateCpuGpu => [ForTemperature(cpu, prefs, CpuIndicator)],
            _ => [ForTemperature(cpu, prefs)],
        };
    }

    /// <summary>
    /// The tooltip text, truncated to 127 characters. Reports the service-unreachable state, an
    /// emergency, or — the everyday case — the mode, CPU/GPU temperatures, radiator RPM and how many
    /// alerts are active.
    /// </summary>
    public static string Tooltip(EngineState? state, AppConfig? config, bool connected)
    {
        // Disconnection is reported before the missing-state check.
        if (!connected) return "FanTray — serviço não está rodando";
        if (state is null || config is null) return "FanTray — conectando…";

        // An unknown mode id is shown as the raw id.
        var modeName = config.FindMode(state.ActiveModeId)?.Name ?? state.ActiveModeId;
        var parts = new List<string> { modeName };

        void Temp(string label, string? id)
        {
            // Unmapped or unread sensors are left out of the tooltip rather than shown as a dash.
            if (id is not null && state.Temperatures.TryGetValue(id, out var t) && t is float value)
                parts.Add($"{label} {Math.Round(value).ToString("F0", PtBr)} °C");
        }

        Temp("CPU", config.Sensors.CpuTemperatureId);
        Temp("GPU", config.Sensors.GpuTemperatureId);
        var radiatorId = config.Case.Radiator?.DeviceId;
        // With no radiator, no matching device or no RPM, the part is left out.
        if (state.Devices.FirstOrDefault(d => d.DeviceId == radiatorId)?.Rpm is float radRpm)
            parts.Add("Radiador " + radRpm.ToString("F0", PtBr) + " rpm");

        // An emergency goes first and replaces the alert count.
        if (state.EmergencyActive) parts.Insert(0, "EMERGÊNCIA");
        else if (state.Alerts.Count > 0) parts.Add($"{state.Alerts.Count} alerta(s)");

        var tooltip = string.Join(" • ", parts);
        // 126 characters plus the ellipsis make exactly MaxTooltipLength.
        return tooltip.Length <= MaxTooltipLength ? tooltip : tooltip[..(MaxTooltipLength - 1)] + "…";
    }
}
