/*
 * Maps a temperature to a duty through a piecewise-linear list of points; when FixedDuty is set,
 * it overrides the points. Clone copies the point and source lists and the hysteresis, so edits to
 * the clone leave the original's lists alone.
 */
using System.Collections.Generic;
using System.Linq;

namespace FanTray.Core.Model;

public sealed class Curve
{
    public List<CurvePoint> Points { get; set; } = new();
    public List<string> Sources { get; set; } = new();
    public TemperatureCombination Combination { get; set; }
    public Hysteresis Hysteresis { get; set; } = new();

    // Fixed duty ignores temperature when set.
    public float? FixedDuty { get; set; }

    public bool AllowZeroRpm { get; set; }
    public float ZeroRpmBelowC { get; set; } = 50.0f;

    // Linear interpolation between points, clamped at the ends.
    public float Evaluate(float temperatureC)
    {
        if (FixedDuty is { } fixedDuty) return fixedDuty;
        // With no points the curve answers full duty, 100.
        if (Points.Count == 0) return 100.0f;
        if (temperatureC <= Points[0].TemperatureC) return Points[0].Duty;

        for (var i = 1; i < Points.Count; i++)
        {
            var p = Points[i];
            // The scan assumes points ascend by temperature and stops at the first point at or
            // above the reading. For example, with points (30,20) and (60,80), a reading of 45
            // gives 20 + 15/30 × 60 = 50.
            if (!(temperatureC > p.TemperatureC))
            {
                var q = Points[i - 1];
                var span = p.TemperatureC - q.TemperatureC;
                // When two points share a temperature, the span is zero, so the later point's duty
                // is returned instead of dividing by zero.
                if (span <= 0) return p.Duty;
                return q.Duty + (temperatureC - q.TemperatureC) / span * (p.Duty - q.Duty);
            }
        }

        return Points[^1].Duty;
    }

    public Curve Clone() => new()
    {
        Points = Points.ToList(),
        Sources = Sources.ToList(),
        Combination = Combination,
        Hysteresis = Hysteresis.Clone(),
        FixedDuty = FixedDuty,
        AllowZeroRpm = AllowZeroRpm,
        ZeroRpmBelowC = ZeroRpmBelowC
    };
}
