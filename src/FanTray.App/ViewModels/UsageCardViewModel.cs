/*
 * Builds one usage card from a value, unit, percent and detail text. The card also draws a
 * sparkline from the LiveHistory series stored under its Key. The accent brushes are built once,
 * in the constructor, and frozen. Clear puts the texts, percent and sparkline back to their
 * placeholders.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using FanTray.App.Services;

namespace FanTray.App.ViewModels;

public sealed class UsageCardViewModel(string key, string label, string icon, Color accent) : ObservableObject
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private string _value = "–";
    private string _detail = "";
    private string _unit = "";
    private double _percent;
    private IReadOnlyList<Point>? _spark;

    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Icon { get; } = icon;
    public SolidColorBrush AccentBrush { get; } = Frozen(accent);
    /// <summary>
    /// This brush keeps the accent's RGB with a fixed partial alpha of 0x26.
    /// </summary>
    public SolidColorBrush GlowBrush { get; } = Frozen(Color.FromArgb(0x26, accent.R, accent.G, accent.B));

    public string ValueText { get => _value; private set => Set(ref _value, value); }
    public string UnitText { get => _unit; private set => Set(ref _unit, value); }
    public string DetailText { get => _detail; private set => Set(ref _detail, value); }
    public double Percent { get => _percent; private set => Set(ref _percent, value); }
    public IReadOnlyList<Point>? Spark { get => _spark; private set => Set(ref _spark, value); }

    public void Show(float? value, string unit, double? percent, string detail, LiveHistory history, DateTimeOffset now, double sparkTop)
    {
        // A value of 12.6 shows as "13". With no value the text is "–" and the unit is hidden.
        ValueText = value is { } v ? Math.Round(v).ToString("F0", PtBr) : "–";
        UnitText = value is null ? "" : unit;
        // The "not available" text replaces the detail only when there is no value and no detail
        // text.
        DetailText = value is null && detail.Length == 0 ? "não disponível neste PC" : detail;
        // A null percent becomes 0, and 130 is clamped to 100.
        Percent = Math.Clamp(percent ?? 0, 0, 100);

        var series = history.Get(Key);
        // The series is scaled to the fixed range 0 to sparkTop. If Key has no series, Spark
        // becomes null.
        Spark = series?.NormalisedRange(now, 0, (float)sparkTop, minSeconds: 30)
                      .Select(p => new Point(p.X, p.Y))
                      .ToList();
    }

    public void Clear()
    {
        ValueText = "–";
        UnitText = DetailText = "";
        Percent = 0;
        Spark = null;
    }

    /// <summary>
    /// Values below 10 keep one decimal with a comma: 7.34 gives "7,3" and 12.6 gives "13".
    /// </summary>
    public static string Gb(float v) => v.ToString(v < 10 ? "F1" : "F0", PtBr);

    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
