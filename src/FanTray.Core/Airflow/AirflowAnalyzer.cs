using FanTray.Core.Model;

namespace FanTray.Core.Airflow;

/// <summary>
/// The case's airflow from the fans placed in its slots: CFM in and out, the pressure it gives,
/// and what looks wrong. Without the maker's CFM, 120 mm ≈ 50 CFM and 140 mm ≈ 70 CFM; without a
/// maximum RPM, the requested duty stands for the speed; fans without control count as 100 %.
/// </summary>
public static class AirflowAnalyzer
{
    /// <summary>Below this imbalance (% of the larger flow) the pressure counts as neutral.</summary>
    private const float BalancedPercent = 10f;

    /// <summary>A group's direction: the one its devices agree on, else Unknown.</summary>
    public static AirDirection DirectionOf(Group group, AppConfig config)
    {
        // Devices that are missing from the config, or have Unknown direction, are ignored. Intake
        // + Unknown gives Intake; Intake + Exhaust gives Unknown; no devices gives Unknown.
        var directions = group.DeviceIds.Select(config.FindDevice).OfType<Device>()
            .Select(d => d.Direction).Where(d => d != AirDirection.Unknown).Distinct().ToList();
        return directions.Count == 1 ? directions[0] : AirDirection.Unknown;
    }

    /// <summary>
    /// Any slot not listed here counts as the Side face.
    /// </summary>
    public static CaseFace FaceOf(CaseSlot slot) => slot switch
    {
        CaseSlot.Front1 or CaseSlot.Front2 or CaseSlot.Front3 => CaseFace.Front,
        CaseSlot.Top1 or CaseSlot.Top2 or CaseSlot.Top3 => CaseFace.Top,
        CaseSlot.Rear1 => CaseFace.Rear,
        CaseSlot.Bottom1 or CaseSlot.Bottom2 => CaseFace.Bottom,
        _ => CaseFace.Side,
    };

    public static AirflowReport Analyze(AppConfig config, Func<Device, float?> rpm, Func<Device, float?> duty)
    {
        var kase = config.Case;
        var fans = new List<FanFlow>();
        var warnings = new List<AirflowWarning>();

        // Only fans placed in at least one slot are counted, and only the first slot decides the
        // face.
        foreach (var device in config.Devices.Where(d => d.Type == DeviceType.Fan && d.Slots.Count > 0))
        {
            var face = FaceOf(device.Slots[0]);
            if (device.Direction == AirDirection.Unknown)
            {
                warnings.Add(new AirflowWarning(AirflowWarningCode.FanWithoutDirection,
                    $"\"{device.Name}\" está no gabinete sem direção (entrada ou saída): ela não entra na conta."));
                // A fan with no direction is warned about and left out of both totals.
                continue;
            }

            var estimated = device.CfmMax is null;
            // Sizes of 140 mm and up get 70 CFM. Smaller sizes scale 50 CFM by area: 120 mm gives
            // 50, 92 mm gives 50 × 8464 / 14400 ≈ 29.4.
            var cfmPerFan = device.CfmMax ?? (device.SizeMm >= 140 ? 70f : 50f * device.SizeMm * device.SizeMm / (120f * 120f));
            float speed;
            if (device.RpmMax is > 0 && rpm(device) is { } r)
                speed = r / device.RpmMax.Value;
            else
            {
                estimated = true;
                // With no duty reading, a controllable fan counts as stopped.
                speed = !device.IsControllable ? 1f : (duty(device) ?? 0f) / 100f;
            }
            // An RPM above the maximum, or a duty above 100, never adds more than the rated CFM.
            speed = Math.Clamp(speed, 0f, 1f);

            var cfm = cfmPerFan * device.FanCount * speed;
            // The losses multiply. 100 CFM with a 0.2 radiator loss and a 0.1 filter loss gives
            // 100 × 0.8 × 0.9 = 72.
            if (kase.Radiator?.DeviceId == device.Id) cfm *= 1 - kase.RadiatorLossFraction;
            if (kase.DustFilters.Contains(face)) cfm *= 1 - kase.DustFilterLossFraction;
            fans.Add(new FanFlow(device.Id, device.Name, device.Direction, face, device.FanCount, cfm, speed, estimated));
        }

        var intake = fans.Where(f => f.Direction == AirDirection.Intake).Sum(f => f.Cfm);
        var exhaust = fans.Where(f => f.Direction == AirDirection.Exhaust).Sum(f => f.Cfm);
        // BalancePercent is read from the report, so the report is built before the pressure is
        // known. The pressure is replaced at the return.
        var report = new AirflowReport(fans, intake, exhaust, PressureKind.Balanced, warnings);
        var balance = report.BalancePercent;
        // An imbalance under 10 % of the larger flow counts as Balanced.
        var pressure = Math.Abs(balance) < BalancedPercent ? PressureKind.Balanced
            : balance > 0 ? PressureKind.Positive : PressureKind.Negative;

        // When no fan was counted, neither the NoIntake nor the NoExhaust warning is given.
        if (fans.Count > 0 && fans.All(f => f.Direction != AirDirection.Intake))
            warnings.Add(new AirflowWarning(AirflowWarningCode.NoIntake,
                "Nenhuma fan de entrada: o ar entra só pelas frestas, sem passar pelos filtros."));
        if (fans.Count > 0 && fans.All(f => f.Direction != AirDirection.Exhaust))
            warnings.Add(new AirflowWarning(AirflowWarningCode.NoExhaust,
                "Nenhuma fan de saída: o ar quente sai só pelas frestas."));
        else if (pressure == PressureKind.Negative)
            warnings.Add(new AirflowWarning(AirflowWarningCode.NegativePressure,
                "Sai mais ar do que entra: a poeira entra pelas frestas sem filtro."));

        return report with { Pressure = pressure };
    }
}
