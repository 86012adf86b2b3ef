/*
 * Numeric safety thresholds in one place: CPU and GPU emergency temperatures with a release value,
 * pump minimum duty, stall and low-RPM pump checks, a calibration ceiling, and the default
 * minimum-spin and start duties with start-kick timing.
 */
namespace FanTray.Core.Model;

public sealed class SafetyLimits
{
    public float CpuEmergencyC { get; set; } = 90.0f;
    public float GpuEmergencyC { get; set; } = 88.0f;
    public float EmergencyReleaseC { get; set; } = 10.0f;

    public float PumpMinDuty { get; set; } = 60.0f;
    public int StalledFanSeconds { get; set; } = 5;
    public float PumpLowRpmFraction { get; set; } = 0.5f;
    public float HighTemperatureC { get; set; } = 70.0f;
    public float CalibrationMaxC { get; set; } = 80.0f;

    public float DefaultMinSpinDuty { get; set; } = 20.0f;
    public float DefaultGpuMinDuty { get; set; } = 30.0f;
    public float DefaultStartDuty { get; set; } = 35.0f;
    public float StartKickSeconds { get; set; } = 2.0f;
}
