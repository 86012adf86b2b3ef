/*
 * Draws a side view of a PC case as a custom WPF element from a CaseDiagramData value held in a
 * dependency property. OnRender fits a centred 4:3 box into the element, then draws the shell, the
 * CPU and graphics-card blocks, dust filters, the radiator and one disc per CaseSlot. Place gives
 * each slot's centre and inward airflow vector, which Arrow and Label use to position decorations.
 * Colours come from theme resources through Brush, with fixed fallbacks. Two one-way converters
 * turn bound values into Visibility.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using System.Windows.Media;
using FanTray.Core.Model;

namespace FanTray.App.Views;

/// <summary>
/// Gabinete visto de lado: frente à esquerda, traseira à direita. Os filtros de poeira aparecem
/// como linhas pontilhadas junto à face, o radiador é uma faixa na face indicada. Cada ventoinha é
/// um disco cuja opacidade acompanha a velocidade, com uma seta no sentido do ar.
/// </summary>
public sealed class CaseDiagram : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes assigning a different Data object trigger a redraw; assigning the same
    /// instance again raises no property change, so updates need a new object.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(CaseDiagramData), typeof(CaseDiagram),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Intake and exhaust colours are used for the fan disc fill (with speed-based alpha), its
    /// outline and its flow arrow.
    /// </summary>
    private static readonly Color Intake = Color.FromRgb(34, 211, 238);
    private static readonly Color Exhaust = Color.FromRgb(249, 115, 22);

    public CaseDiagramData? Data
    {
        get => (CaseDiagramData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Width takes everything offered; an unbounded width becomes 420, an unbounded height becomes
    /// 320, and a finite height is capped at 360.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new(double.IsInfinity(available.Width) ? 420 : available.Width,
            double.IsInfinity(available.Height) ? 320 : Math.Min(available.Height, 360));

    /// <summary>
    /// Supplies an automation peer so UI Automation clients can see this custom-drawn element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

    protected override void OnRender(DrawingContext dc)
    {
        // Brushes are looked up again on every render, so theme resource changes show up on the
        // next redraw.
        var text = Brush("TextBrush", Colors.White);
        var muted = Brush("MutedTextBrush", Colors.Gray);
        var border = Brush("BorderBrush", Colors.DimGray);

        // caixa 4:3 centrada
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Reserves 46 px on each side for filter lines, arrows and labels drawn outside the box,
        // with a floor of 120×90. Example: a 512×332 element gives w=420 and h=240.
        double w = Math.Max(120, ActualWidth - 92), h = Math.Max(90, ActualHeight - 92);
        // Shrinks whichever side is too long to reach 4:3. In the example, 420/240 = 1.75 > 1.33,
        // so w becomes 320 and h stays 240.
        if (w / h > 4.0 / 3) w = h * 4.0 / 3; else h = w * 3.0 / 4;
        // Centres the box; in the example it sits at left (512−320)/2 = 96 and top (332−240)/2 =
        // 46.
        var box = new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h);
        // Fan diameter is 17% of the shorter side (40.8 in the example); radiator and label
        // offsets scale from it.
        double fan = Math.Min(w, h) * 0.17;

        // carcaça
        dc.DrawRoundedRectangle(null, new Pen(border, 2), box, 6, 6);

        // dentro do gabinete (vista lateral): bloco do processador e da placa de vídeo
        var inside = new Pen(border, 1) { DashStyle = DashStyles.Dash };
        // CPU block sits right of centre in the upper half, with its caption at roughly its
        // centre.
        dc.DrawRoundedRectangle(null, inside,
            new Rect(box.Left + w * 0.55, box.Top + h * 0.22, w * 0.16, h * 0.16), 3, 3);
        Label(dc, "CPU", new Point(box.Left + w * 0.63, box.Top + h * 0.30), muted, 10, dpi, TextAlignment.Center);
        // Graphics-card block is a wide, flat strip below the middle.
        dc.DrawRoundedRectangle(null, inside,
            new Rect(box.Left + w * 0.30, box.Top + h * 0.58, w * 0.52, h * 0.10), 3, 3);
        Label(dc, "Placa de vídeo", new Point(box.Left + w * 0.56, box.Top + h * 0.63), muted, 10, dpi, TextAlignment.Center);

        var diagram = Data;
        if (diagram is not null)
        {
            // aberturas com filtro de poeira
            var dust = new Pen(muted, 2) { DashStyle = new DashStyle(new[] { 1.0, 2.0 }, 0) };
            // Each filter line is 6 px outside its face and inset 8 px from the corners.
            foreach (var filter in diagram.DustFilters)
            {
                var (p1, p2) = filter switch
                {
                    CaseFace.Front => (new Point(box.Left - 6, box.Top + 8), new Point(box.Left - 6, box.Bottom - 8)),
                    CaseFace.Top => (new Point(box.Left + 8, box.Top - 6), new Point(box.Right - 8, box.Top - 6)),
                    CaseFace.Rear => (new Point(box.Right + 6, box.Top + 8), new Point(box.Right + 6, box.Bottom - 8)),
                    CaseFace.Bottom => (new Point(box.Left + 8, box.Bottom + 6), new Point(box.Right - 8, box.Bottom + 6)),
                    _ => (new Point(box.Left + w * 0.2, box.Top + 4), new Point(box.Left + w * 0.45, box.Top + 4)),
                };
                // Side is matched only by the discard arm, so its computed points are never drawn.
                if (filter != CaseFace.Side)
                    dc.DrawLine(dust, p1, p2);
            }
        }

        // radiador: faixa na face indicada
        if (diagram?.Radiator is { } rad)
        {
            // Strip thickness is 35% of a fan diameter, inset 55% of a fan from the face so it
            // sits just behind the fans.
            var t = fan * 0.35;
            // Any position other than Front or Top is drawn as a vertical strip in the upper part
            // of the rear face.
            var r = rad switch
            {
                RadiatorPosition.Front => new Rect(box.Left + fan * 0.55, box.Top + h * 0.08, t, h * 0.56),
                RadiatorPosition.Top => new Rect(box.Left + w * 0.12, box.Top + fan * 0.55, w * 0.56, t),
                _ => new Rect(box.Right - fan * 0.55 - t, box.Top + h * 0.10, t, h * 0.32),
            };
            // Semi-transparent grey fill (alpha 0x55) keeps fans and blocks underneath visible.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0x55, 0x9C, 0xA3, 0xAF)), new Pen(muted, 1), r, 2, 2);
        }

        // Iterates every CaseSlot value, so each slot gets a placeholder or a fan even when Data
        // is null or has no entry for it.
        foreach (var slot in Enum.GetValues<CaseSlot>())
        {
            var (center, inward) = Place(slot, box);
            // Null both when there is no Data and when the slot is missing from Slots.
            var data = diagram?.Slots.GetValueOrDefault(slot);
            var radius = fan / 2;

            if (data is null)
            {
                if (slot is not (CaseSlot.Side1 or CaseSlot.Side2)) // o bloqueio do PCIe é para a placa de vídeo
                    dc.DrawEllipse(null, new Pen(border, 1) { DashStyle = DashStyles.Dot }, center, radius * 0.8, radius * 0.8);
                continue;
            }

            var color = data.Direction == AirDirection.Intake ? Intake : Exhaust;
            // Maps Speed clamped to 0..1 onto alpha 70..255, so a stopped fan stays faintly
            // visible. Example: 0.5 gives 70 + 92.5, and the cast truncates this to 162.
            byte alpha = (byte)(70 + 185 * Math.Clamp(data.Speed, 0, 1));
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B)),
                new Pen(new SolidColorBrush(color), 1.5), center, radius, radius);
            // A small hub in the card colour gives the disc a ring look.
            dc.DrawEllipse(Brush("CardBrush", Colors.Black), null, center, radius * 0.22, radius * 0.22);

            // seta do fluxo
            if (data.Direction == AirDirection.Intake)
                Arrow(dc, center - inward * (radius + 22), inward, 18, color);
            else
                Arrow(dc, center - inward * (radius + 4), -inward, 18, color);

            // palavra, não centésimo: ventoinha que não gira lê-se "parada"
            if (data.Speed <= 0.01f)
                Label(dc, "parada", center + inward * (radius + 10), muted, 9.5, dpi);

            // rótulo
            Point anchor;
            TextAlignment align;
            // Labels go on the inward side of the disc so they stay clear of the arrows, which are
            // drawn outside the face.
            switch (slot)
            {
                case CaseSlot.Front1 or CaseSlot.Front2 or CaseSlot.Front3:
                    // Front labels start about 1.9 radii plus 6 px right of the centre, inside the
                    // box.
                    anchor = center + new Vector(fan * 0.95 + 6, 0);
                    align = TextAlignment.Left;
                    break;
                case CaseSlot.Rear1:
                    // The rear label mirrors the front ones, right-aligned so its text ends left
                    // of the disc.
                    anchor = center + new Vector(-fan * 0.95 - 6, 0);
                    align = TextAlignment.Right;
                    break;
                case CaseSlot.Top1 or CaseSlot.Top2 or CaseSlot.Top3:
                    // Top labels sit to the right of the disc and slightly below the face line;
                    // bottom labels sit slightly above it.
                    anchor = center + new Vector(radius + 4, radius * 0.7);
                    align = TextAlignment.Left;
                    break;
                case CaseSlot.Bottom1 or CaseSlot.Bottom2:
                    anchor = center + new Vector(radius + 4, -radius * 0.7);
                    align = TextAlignment.Left;
                    break;
                // Reached only by Side1 and Side2, which are centred below the disc.
                default:
                    anchor = center + new Vector(0, radius + 9);
                    align = TextAlignment.Center;
                    break;
            }
            Label(dc, data.Label, anchor, text, 10.5, dpi, align);
        }

        // Face captions sit below the bottom corners, just outside the box.
        Label(dc, "FRENTE", new Point(box.Left - 30, box.Bottom + 16), muted, 9.5, dpi);
        Label(dc, "TRASEIRA", new Point(box.Right + 26, box.Bottom + 16), muted, 9.5, dpi);
    }

    /// <summary>Centro e vetor do fluxo de ar na face de cada ventoinha.</summary>
    private static (Point center, Vector dir) Place(CaseSlot slot, Rect b) => slot switch
    {
        CaseSlot.Front1 => (new Point(b.Left, b.Top + b.Height * 0.18), new Vector(1, 0)),
        CaseSlot.Front2 => (new Point(b.Left, b.Top + b.Height * 0.43), new Vector(1, 0)),
        CaseSlot.Front3 => (new Point(b.Left, b.Top + b.Height * 0.68), new Vector(1, 0)),
        CaseSlot.Top1 => (new Point(b.Left + b.Width * 0.22, b.Top), new Vector(0, 1)),
        CaseSlot.Top2 => (new Point(b.Left + b.Width * 0.45, b.Top), new Vector(0, 1)),
        CaseSlot.Top3 => (new Point(b.Left + b.Width * 0.68, b.Top), new Vector(0, 1)),
        CaseSlot.Rear1 => (new Point(b.Right, b.Top + b.Height * 0.28), new Vector(-1, 0)),
        CaseSlot.Bottom1 => (new Point(b.Left + b.Width * 0.25, b.Bottom), new Vector(0, -1)),
        CaseSlot.Bottom2 => (new Point(b.Left + b.Width * 0.50, b.Bottom), new Vector(0, -1)),
        CaseSlot.Side1 => (new Point(b.Left + b.Width * 0.35, b.Top + b.Height * 0.38), new Vector(0, 1)),
        _ /* Side2 */ => (new Point(b.Left + b.Width * 0.35, b.Top + b.Height * 0.82), new Vector(0, -1)),
    };

    /// <summary>
    /// Draws a shaft of the given length from `from` along dir, then two head strokes 7 px back and
    /// 5 px to each side using the perpendicular. dir is expected to be unit length, as every
    /// vector from Place is.
    /// </summary>
    private static void Arrow(DrawingContext dc, Point from, Vector dir, double length, Color color)
    {
        var pen = new Pen(new SolidColorBrush(color), 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var tip = from + dir * length;
        dc.DrawLine(pen, from, tip);
        var perp = new Vector(-dir.Y, dir.X);
        dc.DrawLine(pen, tip, tip - dir * 7 + perp * 5);
        dc.DrawLine(pen, tip, tip - dir * 7 - perp * 5);
    }

    /// <summary>
    /// Positions text relative to `at` according to align and always centres it vertically. dpi
    /// scales the glyphs for the monitor.
    /// </summary>
    private static void Label(DrawingContext dc, string s, Point at, Brush brush, double size, double dpi,
        TextAlignment align = TextAlignment.Center)
    {
        var ft = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, dpi);
        // Example: text 40 px wide at x=100 starts at 100 for Left, 60 for Right and 80 for
        // Center.
        var x = align switch { TextAlignment.Left => at.X, TextAlignment.Right => at.X - ft.Width, _ => at.X - ft.Width / 2 };
        dc.DrawText(ft, new Point(x, at.Y - ft.Height / 2));
    }

    /// <summary>
    /// TryFindResource searches the element's resource scope; a missing key or a non-Brush resource
    /// falls back to a new solid brush.
    /// </summary>
    private Brush Brush(string key, Color fallback) =>
        TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}

/// <summary>Recolhe o elemento quando o valor é nulo ou um texto vazio.</summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Only null and the empty string collapse; whitespace and any other value, including zero,
    /// stay visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null or string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// One-way only; a two-way binding that writes back would throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Mostra o elemento apenas quando o valor é o inteiro zero.</summary>
public sealed class ZeroToVisibleConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int equal to zero shows the element; a long 0, a double 0 or the string "0"
    /// stays collapsed.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int i && i == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One-way only, like the converter above.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
