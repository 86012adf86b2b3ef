namespace FanTray.Core.Model;

/// <summary>
/// Reading and changing which sensor fills a role, keeping every mode's curves pointing at the
/// sensor that now fills it.
/// </summary>
public static class SensorRoleEditing
{
    /// <summary>
    /// Any other role, motherboard included, maps to the motherboard sensor; Set falls back the
    /// same way.
    /// </summary>
    public static string? Get(SensorRoles sensors, SensorRole role) => role switch
    {
        SensorRole.Cpu => sensors.CpuTemperatureId,
        SensorRole.Gpu => sensors.GpuTemperatureId,
        SensorRole.GpuHotSpot => sensors.GpuHotSpotId,
        SensorRole.Liquid => sensors.LiquidTemperatureId,
        _ => sensors.MotherboardTemperatureId,
    };

    /// <returns>true when the stored config actually changed.</returns>
    public static bool Set(AppConfig config, SensorRole role, string? sensorId)
    {
        // Whitespace-only ids are stored as null, so they compare equal to an unset role.
        sensorId = string.IsNullOrWhiteSpace(sensorId) ? null : sensorId;
        var sensors = config.Sensors;
        var previous = Get(sensors, role);
        if (previous == sensorId)
        {
            return false;
        }

        switch (role)
        {
            case SensorRole.Cpu: sensors.CpuTemperatureId = sensorId; break;
            case SensorRole.Gpu: sensors.GpuTemperatureId = sensorId; break;
            case SensorRole.GpuHotSpot: sensors.GpuHotSpotId = sensorId; break;
            case SensorRole.Liquid: sensors.LiquidTemperatureId = sensorId; break;
            default: sensors.MotherboardTemperatureId = sensorId; break;
        }

        // Setting a first sensor or clearing a role leaves curves alone; only a swap between two
        // sensors is followed.
        if (previous is null || sensorId is null)
        {
            return true;
        }

        // Curves that read the previous sensor follow the role to the new one.
        foreach (var curve in config.Modes.SelectMany(m => m.Curves.Values))
        {
            // Only the first slot reading the previous sensor is moved in each curve.
            var index = curve.Sources.IndexOf(previous);
            if (index >= 0)
            {
                // Two sources the same sensor would weigh twice what they say, so the slot is
                // dropped rather than renamed when following it means duplicating one already there.
                if (curve.Sources.Contains(sensorId))
                {
                    curve.Sources.RemoveAt(index);
                }
                else
                {
                    curve.Sources[index] = sensorId;
                }
            }
        }

        return true;
    }
}
