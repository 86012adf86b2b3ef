namespace FanTray.Core.Model;

/// <summary>
/// Tabela de calibração medida: para cada duty aplicado, o RPM que o tacômetro mostrou.
/// </summary>
public sealed record DutyRpmPoint(float Duty, float Rpm);

/// <summary>Calibração medida de um fan.</summary>
public sealed class Calibration
{
    public float? MinSpinDuty { get; set; }
    public float? StartDuty { get; set; }
    public float? MeasuredMaxRpm { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so uncalibrated fans have no points.
    /// </summary>
    public List<DutyRpmPoint> DutyRpmTable { get; set; } = [];
}
