/*
 * Keeps an in-memory time window of finite readings with min, max and first-to-last trend, and
 * maps the points into a unit square for drawing. Add trims points older than Window relative to
 * the time it is given; the normalising methods spread X over the covered seconds and scale Y to a
 * fixed or automatic value range.
 */
namespace FanTray.Core.Monitoring;

public sealed class RollingSeries
{
    private readonly Queue<(DateTimeOffset Time, float Value)> _points = new();

    public RollingSeries(TimeSpan window) => Window = window;

    public TimeSpan Window { get; }
    public IReadOnlyCollection<(DateTimeOffset Time, float Value)> Points => _points;

    public void Add(DateTimeOffset time, float? value)
    {
        // Null, NaN or infinite values add no point but still trim by time.
        if (value is float displayValue && float.IsFinite(displayValue))
        {
            // A time earlier than the newest point discards the whole series.
            if (_points.Count > 0 && time < _points.Last().Time)
                _points.Clear();

            _points.Enqueue((time, displayValue));
        }

        while (_points.Count > 0 && time - _points.Peek().Time > Window)
            _points.Dequeue();
    }

    public float? Min => _points.Count == 0 ? null : _points.Min(p => p.Value);
    public float? Max => _points.Count == 0 ? null : _points.Max(p => p.Value);

    public float? Trend => _points.Count < 2 ? null : _points.Last().Value - _points.Peek().Value;

    public IReadOnlyList<(double X, double Y)> NormalisedRange(
        DateTimeOffset now,
        float low,
        float high,
        double minSeconds = 30)
    {
        if (_points.Count == 0 || high <= low)
            return [];
        var covered = Covered(now, minSeconds);
        var start = now - TimeSpan.FromSeconds(covered);
        return _points.Select(p =>
            (Math.Clamp((p.Time - start).TotalSeconds / covered, 0, 1),
            Math.Clamp((double)((p.Value - low) / (high - low)), 0, 1))).ToList();
    }

    public IReadOnlyList<(double X, double Y)> Normalised(
        DateTimeOffset now,
        float minSpan,
        double minSeconds = 30)
    {
        if (_points.Count == 0)
            return [];
        var min = Min!.Value;
        var max = Max!.Value;
        var span = max - min;
        // Example: readings 40 to 42 with minSpan 10 centre on 41, giving min 36 and span 10, so
        // 42 plots at 0.6.
        if (span < minSpan)
        {
            var centre = (max + min) / 2f;
            min = centre - minSpan / 2f;
            span = minSpan;
        }
        var covered = Covered(now, minSeconds);
        var start = now - TimeSpan.FromSeconds(covered);
        return _points.Select(p =>
            (Math.Clamp((p.Time - start).TotalSeconds / covered, 0, 1),
            (double)((p.Value - min) / span))).ToList();
    }

    /// <summary>
    /// The oldest point's age, clamped between min(minSeconds, Window) and Window; with a 60 s
    /// window and the oldest point 5 s old, 30 s is used and that point sits at X 0.83.
    /// </summary>
    private double Covered(DateTimeOffset now, double minSeconds) =>
        Math.Clamp((now - _points.Peek().Time).TotalSeconds,
            Math.Min(minSeconds, Window.TotalSeconds), Window.TotalSeconds);
}
