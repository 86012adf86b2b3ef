/*
 * Sensor ids for each temperature role; a null id means no sensor is assigned to that role.
 */
namespace FanTray.Core.Model;

public sealed class SensorRoles
{
    public string? CpuTemperatureId { get; set; }
    public string? GpuTemperatureId { get; set; }
    public string? GpuHotSpotId { get; set; }
    public string? LiquidTemperatureId { get; set; }
    public string? MotherboardTemperatureId { get; set; }
}
