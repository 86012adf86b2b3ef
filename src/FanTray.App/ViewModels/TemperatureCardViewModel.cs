/*
 * Builds the display state of one temperature card. Update looks up the sensor's reading in the
 * engine state and shows it in whole degrees. It colours the line from the tray icon level and
 * derives the sparkline, trend and min/max texts from the sensor's LiveHistory series. Clear puts
 * the value, texts, sparkline and line brush back to their placeholders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using FanTray.App.Services;
using FanTray.Core.Engine;
using FanTray.Core.Tray;

namespace FanTray.App.ViewModels;

public sealed class TemperatureCardViewModel(string label) : ObservableObject
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Cooler uses the same colour string as NormalLine, so a falling trend is drawn in the normal
    /// line colour.
    /// </summary>
    private static readonly SolidColorBrush NormalLine = Frozen("#22D3EE");
    private static readonly SolidColorBrush Warmer = Frozen("#FB923C");
    private static readonly SolidColorBrush Cooler = Frozen("#22D3EE");
    private static readonly SolidColorBrush Steady = Frozen("#A1A1AA");

    private string _value = "–";
    private string _trend = "";
    private string _range = "";
    private SolidColorBrush _line = NormalLine;
    private SolidColorBrush _trendBrush = Steady;
    private IReadOnlyList<Point>? _spark;
    private bool _hasSensor = true;

    public string Label { get; } = label;
    public string ValueText { get => _value; private set => Set(ref _value, value); }
    public string TrendText { get => _trend; private set => Set(ref _trend, value); }
    public string RangeText { get => _range; private set => Set(ref _range, value); }
    public SolidColorBrush LineBrush { get => _line; private set => Set(ref _line, value); }
    public SolidColorBrush TrendBrush { get => _trendBrush; private set => Set(ref _trendBrush, value); }
    public IReadOnlyList<Point>? Spark { get => _spark; private set => Set(ref _spark, value); }
    public bool HasSensor { get => _hasSensor; private set => Set(ref _hasSensor, value); }

    public void Clear()
    {
        ValueText = "–";
        TrendText = RangeText = "";
        Spark = null;
        LineBrush = NormalLine;
    }

    public void Update(string? sensorId, EngineState? state, LiveHistory history, Core.Model.TrayIconPreferences prefs)
    {
        HasSensor = sensorId is not null;

        // The `== true` also covers a null state, where the conditional lookup yields null. So
        // celsius is null when there is no sensor id, no state, or no reading for that id.
        float? celsius = sensorId is not null && state?.Temperatures.TryGetValue(sensorId, out var v) == true ? v : null;
        // With a reading of 47.6, Math.Round gives 48 and the text is "48 °C". With no sensor id
        // the text is "sem sensor"; with an id but no reading it is "–".
        ValueText = celsius is { } c ? Math.Round(c).ToString("F0", PtBr) + " °C" : sensorId is null ? "sem sensor" : "–";

        // Only non-Normal levels get a colour from ColorOf, and that builds a new frozen brush on
        // every update. Normal, or no reading, reuses the shared NormalLine brush.
        LineBrush = celsius is { } cc && TrayIconLogic.Level(cc, prefs) != TemperatureLevel.Normal
            ? Frozen(TrayIconLogic.ColorOf(TrayIconLogic.Level(cc, prefs)))
            : NormalLine;

        var series = history.Get(sensorId);
        // With no series, no state, or fewer than two points, the sparkline and texts are blanked.
        // TrendBrush keeps its previous value.
        if (series is null || state is null || series.Points.Count < 2)
        {
            Spark = null;
            TrendText = RangeText = "";
            return;
        }

        Spark = series.Normalised(state.Timestamp, minSpan: 8, minSeconds: 30)
                      .Select(p => new Point(p.X, p.Y))
                      .ToList();

        var span = state.Timestamp - series.Points.First().Time;
        // The window runs from the oldest point to the state timestamp. 75 s gives "75 s" and 200
        // s gives "3 min". A trend of at least 1 shows ▲ with Warmer and one of at most −1 shows ▼
        // with its negated value. Anything in between, or no trend, shows "estável".
        var window = span.TotalSeconds < 90 ? $"{span.TotalSeconds:F0} s" : $"{Math.Round(span.TotalMinutes):F0} min";

        (TrendText, TrendBrush) = series.Trend switch
        {
            { } t when t >= 1f => ($"▲ {t.ToString("F0", PtBr)} °C em {window}", Warmer),
            { } t when t <= -1f => ($"▼ {(-t).ToString("F0", PtBr)} °C em {window}", Cooler),
            _ => ($"estável em {window}", Steady),
        };
        // The null-forgiving operators assume Min and Max are set whenever the series has at least
        // two points.
        RangeText = $"mín {series.Min!.Value.ToString("F0", PtBr)} · máx {series.Max!.Value.ToString("F0", PtBr)} °C";
    }

    /// <summary>
    /// Freezing makes the brush immutable, so the static brushes can be shared by every card. A
    /// colour string ColorConverter cannot parse throws.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
