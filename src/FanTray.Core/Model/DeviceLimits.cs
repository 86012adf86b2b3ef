namespace FanTray.Core.Model;

/// <summary>
/// Per-device and per-group helpers for resolving limits from calibration and defaults.
/// </summary>
public static class DeviceLimits
{
    /// <summary>Minimum spin duty for a device: calibration → safety defaults (GPU vs system).</summary>
    public static float MinSpinDuty(Device device, SafetyLimits safety) =>
        device.Calibration.MinSpinDuty ?? (device.Type == DeviceType.GpuFan ? safety.DefaultGpuMinDuty : safety.DefaultMinSpinDuty);

    /// <summary>
    /// The duty a stopped device is first asked for: its calibrated start duty (or the safety
    /// default), but never below its minimum spin duty.
    /// </summary>
    public static float StartDuty(Device device, SafetyLimits safety) =>
        Math.Max(device.Calibration.StartDuty ?? safety.DefaultStartDuty, MinSpinDuty(device, safety));

    /// <summary>
    /// Group minimum spin duty: the highest of the member devices' own <see cref="MinSpinDuty"/>.
    /// An empty group falls back to the generic default.
    /// </summary>
    public static float GroupMinSpinDuty(IEnumerable<Device> devices, SafetyLimits safety)
    {
        // Taken once so the sequence is walked once for both the count and the maximum.
        var list = devices.ToList();
        return list.Count == 0 ? safety.DefaultMinSpinDuty : list.Max(d => MinSpinDuty(d, safety));
    }

    /// <summary>
    /// Whether a device's calibration says its fans turn at duty 0.
    /// </summary>
    public static bool NeverStops(Device device) =>
        device.Calibration.DutyRpmTable.Any(p => p.Duty <= 0f && p.Rpm > 0f);

    /// <summary>
    /// The RPM expected at <paramref name="duty"/>: interpolated from the calibration table when it
    /// has at least two points, otherwise the measured maximum, the device's rated maximum, or the
    /// learned maximum, in that order.
    /// </summary>
    public static float? ExpectedRpm(Device device, float duty, float? learnedMaxRpm = null)
    {
        var table = device.Calibration.DutyRpmTable;
        if (table.Count >= 2)
        {
            // Sorted copy, so the stored table may be in any order and is left unchanged.
            var points = table.OrderBy(p => p.Duty).ToList();
            // Below the lowest point the RPM is held at that point, not extrapolated.
            if (duty <= points[0].Duty)
            {
                return points[0].Rpm;
            }

            for (var i = 1; i < points.Count; i++)
            {
                if (duty > points[i].Duty)
                {
                    continue;
                }

                var lower = points[i - 1];
                var upper = points[i];
                var span = upper.Duty - lower.Duty;
                // Repeated duties give a zero span, where the upper point is taken instead of
                // dividing. Example: (20, 600) and (60, 1400) at duty 40 give 600 + 20/40 × 800 =
                // 1000.
                return span <= 0f ? upper.Rpm : lower.Rpm + (duty - lower.Duty) / span * (upper.Rpm - lower.Rpm);
            }

            // Above the highest point the RPM is held at that point.
            return points[^1].Rpm;
        }

        // Null when none of the three is known.
        return device.Calibration.MeasuredMaxRpm ?? device.RpmMax ?? learnedMaxRpm;
    }
}
