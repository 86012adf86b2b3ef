using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace FanTray.App.Views;

/// <summary>Uma série: rótulo, cor e amostras alinhadas a <see cref="HistoryChart.Times"/>
/// (<c>null</c> onde não houve leitura).</summary>
public sealed record ChartLine(string Label, Color Color, IReadOnlyList<float?> Values);

/// <summary>
/// Gráfico do histórico, desenhado à mão (sem pacotes): várias séries no eixo do tempo, uma por
/// sensor: eixos com valores bonitos, grade, e um alvo que segue o ponteiro do mouse (mostra o que
/// cada sensor registrou naquele instante).
/// </summary>
public sealed class HistoryChart : FrameworkElement
{
    /// <summary>
    /// Plot margins: 48 px on the left for the Y labels, 22 px at the bottom for the time labels.
    /// </summary>
    private const double Left = 48, Right = 12, Top = 10, Bottom = 22;

    public static readonly DependencyProperty TimesProperty =
        Register(nameof(Times), typeof(IReadOnlyList<DateTimeOffset>));
    public static readonly DependencyProperty LinesProperty =
        Register(nameof(Lines), typeof(IReadOnlyList<ChartLine>));
    public static readonly DependencyProperty UnitProperty =
        Register(nameof(Unit), typeof(string), "");
    /// <summary>
    /// NaN is the default and means the scale is automatic.
    /// </summary>
    public static readonly DependencyProperty MaxYProperty =
        Register(nameof(MaxY), typeof(double), double.NaN);

    /// <summary>
    /// Every property redraws when its value is replaced. Mutating a list in place does not redraw.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? defaultValue = null) =>
        DependencyProperty.Register(name, type, typeof(HistoryChart),
            new FrameworkPropertyMetadata(defaultValue,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<DateTimeOffset> Times
    {
        get => (IReadOnlyList<DateTimeOffset>)GetValue(TimesProperty);
        set => SetValue(TimesProperty, value);
    }
    public IReadOnlyList<ChartLine> Lines
    {
        get => (IReadOnlyList<ChartLine>)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }
    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }
    /// <summary>Escala fixa; sem isso (ou NaN), é automática pelo maior valor (mais 5%, arredondado
    /// para um número "bonito").</summary>
    public double MaxY
    {
        get => (double)GetValue(MaxYProperty);
        set => SetValue(MaxYProperty, value);
    }

    private Point? _mouse;

    public HistoryChart()
    {
        // Every mouse move redraws the whole chart so the cursor follows the pointer.
        MouseMove += (_, e) => { _mouse = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _mouse = null; InvalidateVisual(); };
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new FrameworkElementAutomationPeer(this);

    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 600 : available.Width,
        double.IsInfinity(available.Height) ? 180 : available.Height);

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill makes the whole area hit-testable, so MouseMove fires over empty
        // regions too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var text = TryFindResource("TextBrush") as Brush ?? Brushes.White;
        var muted = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray;
        var grid = new Pen(TryFindResource("BorderBrush") as Brush ?? Brushes.DimGray, 1);

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var plot = new Rect(Left, Top,
            Math.Max(10, ActualWidth - Left - Right), Math.Max(10, ActualHeight - Top - Bottom));
        var times = Times ?? Array.Empty<DateTimeOffset>();
        var lines = Lines ?? Array.Empty<ChartLine>();

        // Only non-null samples count. If every line is all null, the chart shows the empty
        // message.
        var values = lines.SelectMany(l => l.Values).OfType<float>().ToList();
        if (times.Count == 0 || values.Count == 0)
        {
            Draw(dc, "Sem dados neste período.",
                new(plot.Left + plot.Width / 2, plot.Top + plot.Height / 2), muted, 12, dpi, TextAlignment.Center);
            return;
        }

        // Eixo Y.
        var max = double.IsNaN(MaxY) ? NiceCeiling(values.Max() * 1.05) : MaxY;
        // For °C the floor is 3 below the minimum, rounded down to a ten: 47 gives 40, 42 gives
        // 30. It never goes below 0. Other units start at 0.
        var min = Unit == "°C" ? Math.Max(0, Math.Floor((values.Min() - 3) / 10f) * 10) : 0;
        // Guards against a zero or inverted range, such as a fixed MaxY at or below the minimum.
        if (max <= min) max = min + 10;

        // Eixo do tempo: ocupa o gráfico todo.
        long t0 = times[0].ToUnixTimeMilliseconds(), t1 = Math.Max(t0 + 1, times[^1].ToUnixTimeMilliseconds());
        // t1 is at least t0+1 ms, so a single sample does not divide by zero.
        double X(DateTimeOffset t) => plot.Left + (t.ToUnixTimeMilliseconds() - t0) / (double)(t1 - t0) * plot.Width;
        double Y(double v) => plot.Bottom - (v - min) / (max - min) * plot.Height;

        // Draws five grid lines at quarters of the range. Only the top label carries the unit.
        for (int i = 0; i <= 4; i++)
        {
            double v = min + (max - min) * i / 4;
            double y = Y(v);
            dc.DrawLine(grid, new(plot.Left, y), new(plot.Right, y));
            Draw(dc, v.ToString("F0", CultureInfo.GetCultureInfo("pt-BR")) + (i == 4 ? " " + Unit : ""),
                new(plot.Left - 6, y), muted, 10.5, dpi, TextAlignment.Right);
        }
        // Spans under 10 minutes show seconds. The edge labels are aligned inward so they stay
        // within the plot width.
        for (int i = 0; i <= 4; i++)
        {
            var t = DateTimeOffset.FromUnixTimeMilliseconds(t0 + (t1 - t0) * i / 4).ToLocalTime();
            double x = plot.Left + plot.Width * i / 4;
            Draw(dc, t.ToString(t1 - t0 < 10 * 60000 ? "HH:mm:ss" : "HH:mm"),
                new(x, plot.Bottom + 11), muted, 10.5, dpi,
                i == 4 ? TextAlignment.Right : i == 0 ? TextAlignment.Left : TextAlignment.Center);
        }

        // Um gap (ex.: o computador saiu do ar) quebra a linha sozinho, sem precisar marcar o gap:
        // maior que o normal, com folga (senão qualquer pausinha no registro virava gap): se nunca
        // sair do ar, todos os gaps são iguais e nem aparece quebra.
        var gaps = times.Zip(times.Skip(1), (a, b) => (b - a).TotalMilliseconds).Order().ToList();
        // The cutoff is three times the median interval plus 1 ms: a 1000 ms median gives 3001.
        // With fewer than two samples nothing is ever broken.
        double cutoff = gaps.Count == 0 ? double.MaxValue : gaps[gaps.Count / 2] * 3 + 1;
        foreach (var line in lines)
        {
            var pen = new Pen(new SolidColorBrush(line.Color), 1.6) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                bool started = false;
                // Bounded by both counts, so a line shorter than Times simply stops.
                for (int i = 0; i < times.Count && i < line.Values.Count; i++)
                {
                    // A null ends the figure. A lone point between nulls starts a figure with no
                    // segment, so it draws nothing.
                    if (line.Values[i] is not { } v) { started = false; continue; }
                    // An interval above the cutoff starts a new figure at this point.
                    if (i > 0 && (times[i] - times[i - 1]).TotalMilliseconds > cutoff) started = false;
                    var p = new Point(X(times[i]), Y(v));
                    if (!started) { ctx.BeginFigure(p, false, false); started = true; }
                    else ctx.LineTo(p, isStroked: true, isSmoothJoin: false);
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        // O alvo que segue o mouse: linha vertical + ponto em cada série + tooltip com a medida mais
        // próxima de onde o ponteiro está (no tempo, não no espaço: "o que acontecia por volta daqui").
        if (_mouse is { } m && plot.Contains(m))
            DrawCursor(dc, m, plot, times, lines, X, Y, text, dpi);
    }

    private void DrawCursor(DrawingContext dc, Point m, Rect plot,
        IReadOnlyList<DateTimeOffset> times, IReadOnlyList<ChartLine> lines,
        Func<DateTimeOffset, double> x, Func<double, double> y, Brush text, double dpi)
    {
        // A amostra mais próxima no tempo de onde o ponteiro está.
        int i = 0; double best = double.MaxValue;
        // Nearest by horizontal pixel distance. On a tie the earlier sample wins.
        for (int k = 0; k < times.Count; k++)
        {
            double d = Math.Abs(x(times[k]) - m.X);
            if (d < best) { best = d; i = k; }
        }
        double cx = x(times[i]);
        dc.DrawLine(new Pen(text, 0.8) { DashStyle = DashStyles.Dash },
            new Point(cx, plot.Top), new Point(cx, plot.Bottom));

        var ci = CultureInfo.GetCultureInfo("pt-BR");
        var rows = new List<(string Text, Color? Swatch)>
        {
            (times[i].ToLocalTime().ToString("dd/MM HH:mm:ss"), null),
        };
        foreach (var l in lines)
        {
            // Lines without a value at this index get neither a dot nor a row.
            if (i >= l.Values.Count || l.Values[i] is not { } v) continue;
            dc.DrawEllipse(new SolidColorBrush(l.Color), null, new Point(cx, y(v)), 3, 3);
            // rpm shows whole numbers. Other units show one decimal.
            rows.Add(($"{l.Label}: {v.ToString(Unit == "rpm" ? "F0" : "F1", ci)} {Unit}", l.Color));
        }

        // O texto da medida usa a cor de texto do tema; a bolinha ao lado mostra a cor da série.
        var texts = rows.Select(r => Text(r.Text, text, 11, dpi)).ToList();
        // The extra 26 px of width leaves room for the swatch and padding.
        double w = texts.Max(t => t.Width) + 26, h = texts.Sum(t => t.Height) + 10;
        // The box flips to the left of the cursor when it would pass the plot's right edge.
        double bx = cx + 12 + w > plot.Right ? cx - 12 - w : cx + 12;
        var box = new Rect(bx, plot.Top + 4, w, h);
        dc.DrawRoundedRectangle(TryFindResource("CardBrush") as Brush ?? Brushes.Black,
            new Pen(TryFindResource("BorderBrush") as Brush ?? Brushes.Gray, 1), box, 6, 6);
        double ty = box.Top + 5;
        for (int k = 0; k < texts.Count; k++)
        {
            if (rows[k].Swatch is { } swatch)
                dc.DrawEllipse(new SolidColorBrush(swatch), null,
                    new Point(box.Left + 10, ty + texts[k].Height / 2), 4, 4);
            // Rows with a swatch start at 18 px, leaving room for the dot. The time row starts at
            // 8 px.
            dc.DrawText(texts[k], new Point(box.Left + (rows[k].Swatch is null ? 8 : 18), ty));
            ty += texts[k].Height;
        }
    }

    // Arredondamento para números "bonitos" (1, 2, 2.5, 5...) dentro da mesma ordem de grandeza.
    private static double NiceCeiling(double v)
    {
        // Zero or negative input falls back to 10.
        if (v <= 0) return 10;
        // exp is the largest power of ten not above v. So 37 gives 50, 210 gives 250, and 0.3
        // gives 0.5.
        double exp = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (var n in new[] { 1, 2, 2.5, 5, 10 })
            if (n * exp >= v) return n * exp;
        return 10 * exp;
    }

    private static FormattedText Text(string s, Brush brush, double size, double dpi) => new(
        s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, brush, dpi);

    private static void Draw(DrawingContext dc, string s, Point at, Brush brush, double size,
        double dpi, TextAlignment align)
    {
        var t = Text(s, brush, size, dpi);
        double x = align switch
        {
            TextAlignment.Left => at.X,
            TextAlignment.Right => at.X - t.Width,
            _ => at.X - t.Width / 2,
        };
        dc.DrawText(t, new Point(x, at.Y - t.Height / 2));
    }
}
