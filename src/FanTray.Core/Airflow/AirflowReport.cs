using FanTray.Core.Model;

namespace FanTray.Core.Airflow;

public sealed record AirflowWarning(AirflowWarningCode Code, string Message);

public sealed record FanFlow(
    string DeviceId, string Name, AirDirection Direction, CaseFace Face,
    int FanCount, float Cfm, float SpeedFraction, bool Estimated);

public sealed record AirflowReport(
    IReadOnlyList<FanFlow> Fans,
    float IntakeCfm,
    float ExhaustCfm,
    PressureKind Pressure,
    IReadOnlyList<AirflowWarning> Warnings)
{
    /// <summary>Entrada menos saída, em CFM; positivo = entra mais ar do que sai.</summary>
    public float BalanceCfm => IntakeCfm - ExhaustCfm;
    /// <summary>balanço relativo à vazão maior, em %; 0 se as duas são 0.</summary>
    public float BalancePercent
    {
        // Dividing by the larger flow keeps the result within -100..100. For example, intake 80
        // and exhaust 100 give -20 CFM and -20%.
        get { var max = Math.Max(IntakeCfm, ExhaustCfm); return max > 0 ? BalanceCfm / max * 100f : 0f; }
    }
    public bool AnyEstimated => Fans.Any(f => f.Estimated);
}
