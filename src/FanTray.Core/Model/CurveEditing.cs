using System;
using System.Collections.Generic;
using System.Linq;

namespace FanTray.Core.Model;

/// <summary>
/// Pure point editing for the interactive curve panel. The graph drags and
/// adds/removes points through these, so the rules (ordering, minimum gap,
/// clamps, the size band) hold in every direction and stay testable without
/// a window.
/// </summary>
public static class CurveEditing
{
    public const float MinTemperatureC = 20f;
    public const float MaxTemperatureC = 100f;
    public const float MinGapC = 1f;
    public const int MinPoints = 2;
    public const int MaxPoints = 12;

    /// <summary>
    /// Moves point <paramref name="index"/> as far toward the drop as the
    /// neighbours allow, then snaps to whole steps. The point can't cross its
    /// neighbours (they keep at least <see cref="MinGapC"/>), and dragging off
    /// the panel just pins it at that limit rather than dying.
    /// </summary>
    public static List<CurvePoint> Move(IReadOnlyList<CurvePoint> points, int index, float temperatureC, float duty)
    {
        if (index < 0 || index >= points.Count) throw new ArgumentOutOfRangeException(nameof(index));
        // Example: neighbours at 40 °C and 60 °C allow this point from 41 to 59 °C; the first and
        // last points are bounded only by 20 and 100.
        var leftBound = index > 0 ? points[index - 1].TemperatureC + MinGapC : MinTemperatureC;
        var rightBound = index < points.Count - 1 ? points[index + 1].TemperatureC - MinGapC : MaxTemperatureC;
        // Clamping also covers neighbours outside 20–100. When both neighbours sit within 2 °C,
        // rightBound falls below leftBound. Ceiling and Floor keep a rounded drop inside: with
        // bounds 40.5–59.5, a drop at 70 gives 59.
        leftBound = Math.Max(leftBound, MinTemperatureC);
        rightBound = Math.Min(rightBound, MaxTemperatureC);

        // Preserve the neighbours when the drop lands in an impossible gap,
        // rather than collapsing this point onto its neighbour.
        var snappedTemperature = rightBound < leftBound
            ? points[index].TemperatureC
            : Math.Clamp(MathF.Round(temperatureC), MathF.Ceiling(leftBound), MathF.Floor(rightBound));
        // Duty is rounded to whole percent and held in 0–100 on its own, whatever happens to the
        // temperature.
        var snappedDuty = Math.Clamp(MathF.Round(duty), 0f, 100f);

        // The input list is never modified; every other point is copied unchanged.
        var moved = points.ToList();
        moved[index] = new CurvePoint(snappedTemperature, snappedDuty);
        return moved;
    }

    /// <summary>
    /// Inserts a new point at <paramref name="temperatureC"/> (snapped to a
    /// whole step) at the duty the curve currently gives there, so the
    /// temperature→duty mapping doesn't jump. Null when the curve is at its
    /// point cap, the temperature is out of range, or something already sits
    /// within a step of it.
    /// </summary>
    public static List<CurvePoint>? Add(IReadOnlyList<CurvePoint> points, float temperatureC, out int newIndex)
    {
        newIndex = -1;
        // Rounding comes before the range check, so 19.6 snaps to 20 and is accepted. Midpoints
        // round to even: 20.5 becomes 20.
        var snappedTemperature = MathF.Round(temperatureC);
        if (points.Count >= MaxPoints ||
            snappedTemperature < MinTemperatureC || snappedTemperature > MaxTemperatureC)
        {
            return null;
        }

        // Example: an existing point at 40.5 blocks both 40 and 41, and a point at the snapped
        // temperature itself always blocks it.
        if (points.Any(p => Math.Abs(p.TemperatureC - snappedTemperature) < MinGapC))
        {
            return null;
        }

        // Evaluated on the current points, so the mapping changes only by rounding the duty to a
        // whole percent.
        var duty = (float)Math.Round(new Curve { Points = points.ToList() }.Evaluate(snappedTemperature));
        var added = new CurvePoint(snappedTemperature, duty);
        var inserted = points.ToList();
        // Inserted before the first warmer point, or appended when none is warmer, which keeps an
        // already sorted list sorted.
        newIndex = inserted.FindIndex(p => p.TemperatureC > snappedTemperature);
        if (newIndex < 0) newIndex = inserted.Count;
        inserted.Insert(newIndex, added);
        return inserted;
    }

    /// <summary>
    /// Removes point <paramref name="index"/>, refusing below
    /// <see cref="MinPoints"/> — a curve needs at least two ends to
    /// interpolate between. Returns null when refused or out of range.
    /// </summary>
    public static List<CurvePoint>? Remove(IReadOnlyList<CurvePoint> points, int index)
    {
        // At exactly MinPoints the removal is refused, so a two-point curve stays at two.
        if (points.Count <= MinPoints || index < 0 || index >= points.Count) return null;
        var withoutPoint = points.ToList();
        withoutPoint.RemoveAt(index);
        return withoutPoint;
    }

    /// <summary>
    /// The duty floor an axis sits at — the largest minimum-spin duty among
    /// its member fans, which is the controller's own floor. The graph draws
    /// this as the axis' lower bound, so dragging doesn't have to wait for
    /// the controller to clamp the written value.
    /// </summary>
    public static float MinimumBand(Group group, AppConfig config)
    {
        // Ids with no matching device are dropped, and non-controllable devices do not raise the
        // floor.
        var devices = group.DeviceIds.Select(config.FindDevice).OfType<Device>();
        return DeviceLimits.GroupMinSpinDuty(devices.Where(d => d.IsControllable), config.Safety);
    }

    /// <summary>
    /// The duty an axis should actually be driven at: the curve evaluated at
    /// <paramref name="temperatureC"/>, held at the axis' minimum band, with
    /// the zero-RPM exception for non-pump fans below the curve's threshold.
    /// The single formula the controller applies and the graph displays, so the
    /// guide lines never disagree with the written value.
    /// </summary>
    public static float TargetDuty(Curve curve, float temperatureC, float minimumSpin, bool isPump)
    {
        // With FixedDuty set, this value is returned without the zero-RPM rule or the minimum
        // spin, so a fixed duty below the floor is written as is.
        var curveDuty = curve.Evaluate(temperatureC);
        // A fixed duty takes precedence over the temperature-driven point math.
        if (curve.FixedDuty is not null) return curveDuty;

        // Pumps never stop through this rule. Example: with ZeroRpmBelowC at 50, 45 °C gives 0
        // even when the minimum spin is 30; at 50 °C the fan is held at least at the minimum.
        if (curve.AllowZeroRpm && !isPump && temperatureC < curve.ZeroRpmBelowC)
        {
            return 0;
        }

        // A fan's duty is the larger of the curve's duty and its own minimum.
        return Math.Max(curveDuty, minimumSpin);
    }
}
