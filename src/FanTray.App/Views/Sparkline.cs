/*
 * Sparkline redraws whenever any of its four properties is set, because each one is registered
 * with AffectsRender. OnRender maps the points into pixel space and builds two frozen geometries:
 * an open stroked line, and a closed area that runs from the bottom edge up through every point
 * and back down. The area is drawn first with a vertical fade of the stroke colour, then the line
 * is drawn on top.
 */
namespace FanTray.App.Views;

using System.Windows;
using System.Windows.Media;

// A single series as shape: a stroked polyline over a translucent area fill that reaches down to
// the control's bottom edge. Points are normalized (x 0-1 left→right, y 0-1 bottom→top) and
// stretched non-uniformly, so any width fits — the caller picks the height.
public sealed class Sparkline : FrameworkElement
{
    /// <summary>
    /// The default is null, which draws nothing. Only assigning a new list triggers a redraw;
    /// changing the contents of the same list raises no property change.
    /// </summary>
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IReadOnlyList<Point>), typeof(Sparkline),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(Sparkline),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(Sparkline),
        new FrameworkPropertyMetadata(1.5, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AreaOpacityProperty = DependencyProperty.Register(
        nameof(AreaOpacity), typeof(double), typeof(Sparkline),
        new FrameworkPropertyMetadata(0.35, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<Point>? Points
    {
        get => (IReadOnlyList<Point>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double AreaOpacity { get => (double)GetValue(AreaOpacityProperty); set => SetValue(AreaOpacityProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var pts = Points;
        double w = ActualWidth, h = ActualHeight;
        // A line needs at least two points and a non-zero size, otherwise nothing is drawn.
        if (pts is null || pts.Count < 2 || w <= 0 || h <= 0)
            return;

        double pad = StrokeThickness;
        // The thickness is kept as padding above and below so the stroke is not clipped, while X
        // runs edge to edge. With w=200, h=40 and pad=1.5, the point (0.5, 1) maps to (100, 1.5)
        // and (0, 0) maps to (0, 38.5).
        Point Map(Point p) => new(p.X * w, pad + (1 - p.Y) * (h - 2 * pad));

        var line = new StreamGeometry();
        using (var c = line.Open())
        {
            c.BeginFigure(Map(pts[0]), isFilled: false, isClosed: false);
            for (int i = 1; i < pts.Count; i++)
                c.LineTo(Map(pts[i]), isStroked: true, isSmoothJoin: true);
        }
        line.Freeze();

        var area = new StreamGeometry();
        using (var c = area.Open())
        {
            // The area starts on the bottom edge under the first point, passes through every
            // point, and drops back to the bottom under the last point. isClosed then joins it
            // back to the start.
            c.BeginFigure(new Point(Map(pts[0]).X, h), isFilled: true, isClosed: true);
            foreach (var p in pts)
                c.LineTo(Map(p), isStroked: false, isSmoothJoin: false);
            c.LineTo(new Point(Map(pts[^1]).X, h), isStroked: false, isSmoothJoin: false);
        }
        area.Freeze();

        // A stroke brush that is not a SolidColorBrush falls back to white for the area colour.
        var color = (Stroke as SolidColorBrush)?.Color ?? Colors.White;
        // At 90 degrees the gradient runs top to bottom, from AreaOpacity alpha down to fully
        // transparent. The default 0.35 gives an alpha of 89.
        var gradient = new LinearGradientBrush(
            Color.FromArgb((byte)(255 * AreaOpacity), color.R, color.G, color.B),
            Color.FromArgb(0, color.R, color.G, color.B), 90);
        gradient.Freeze();
        // The area is painted before the line so the line stays on top.
        dc.DrawGeometry(gradient, null, area);

        var pen = new Pen(Stroke, StrokeThickness) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        dc.DrawGeometry(null, pen, line);
    }
}
