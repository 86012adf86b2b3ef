/*
 * Per-mode airflow switches and default thresholds; Clone's shallow copy is independent because
 * every property is a value type.
 */
namespace FanTray.Core.Model;

public sealed class AirflowOptions
{
    public bool KeepPositivePressure { get; set; }
    public float PositivePressureOffset { get; set; } = 10;
    public bool HelpGpu { get; set; }
    public float HelpGpuAboveC { get; set; } = 70f;
    public float HelpGpuBoost { get; set; } = 15f;

    public AirflowOptions Clone() => (AirflowOptions)MemberwiseClone();
}
