/*
 * Checks an AppConfig and collects every problem found as a ValidationIssue of severity Error or
 * Warning, rather than stopping at the first one. Validate runs in a fixed order: safety limits,
 * devices, groups, modes with their per-group curves, case, then automations. For each mode and
 * group pair it calls ValidateCurve and rewrites the messages with mode and group prefixes. It
 * also calls ValidateAirflow and turns each returned string into an error. Repeated ids are found
 * by Duplicates with ordinal comparison, so ids that differ only in letter case count as distinct.
 */
using FanTray.Core.Automation;
using FanTray.Core.Model;

namespace FanTray.Core.Config;

public static partial class ConfigValidator
{
    /// <summary>
    /// Inclusive bounds for curve point temperatures, used both in the range check and in its
    /// message.
    /// </summary>
    public const float MinTemperatureC = 0;
    public const float MaxTemperatureC = 120;

    /// <summary>Returns every problem found in the configuration, preserving input order.</summary>
    public static IReadOnlyList<ValidationIssue> Validate(AppConfig config)
    {
        // Both local helpers append to this one list, so issues come out in the order the checks
        // below run.
        var issues = new List<ValidationIssue>();
        void Error(string m) => issues.Add(new ValidationIssue(IssueSeverity.Error, m));
        void Warning(string m) => issues.Add(new ValidationIssue(IssueSeverity.Warning, m));

        if (config.Version != AppConfig.CurrentVersion)
        {
            Error($"Versão da configuração {config.Version} diferente da atual (1).");
        }

        // All safety problems are reported as errors and appear before any device issue.
        ValidateSafety(config.Safety, Error);

        // Each repeated id is reported once, however many times it repeats, because Duplicates
        // yields one key per group.
        foreach (var id in Duplicates(config.Devices.Select(d => d.Id)))
        {
            Error($"Dispositivo com id repetido: \"{id}\".");
        }
        foreach (var device in config.Devices)
        {
            if (string.IsNullOrWhiteSpace(device.Id))
            {
                Error("Dispositivo sem id.");
            }
            if (string.IsNullOrWhiteSpace(device.Name))
            {
                Error($"Dispositivo \"{device.Id}\" sem nome.");
            }
            if (device.FanCount < 1)
            {
                Error($"Dispositivo \"{device.Name}\": quantidade de fans deve ser ao menos 1.");
            }
            // Inclusive range, so 40 and 420 pass while 30 fails.
            if (device.SizeMm is < 40 or > 420)
            {
                Error($"Dispositivo \"{device.Name}\": tamanho {device.SizeMm} mm fora do esperado.");
            }
            if (device.Calibration.MinSpinDuty is < 0 or > 100)
            {
                Error($"Dispositivo \"{device.Name}\": mínimo de giro fora de 0–100 %.");
            }
        }

        // Devices without a ControlId are filtered out first, which makes the null-forgiving
        // operator hold and lets any number of devices lack a control.
        foreach (var controlId in Duplicates(
                     config.Devices.Where(d => d.ControlId is not null).Select(d => d.ControlId!)))
        {
            Error($"O controle \"{controlId}\" está associado a mais de um dispositivo.");
        }

        foreach (var id in Duplicates(config.Groups.Select(g => g.Id)))
        {
            Error($"Grupo com id repetido: \"{id}\".");
        }
        foreach (var group in config.Groups)
        {
            foreach (var deviceId in group.DeviceIds)
            {
                // A listed id that resolves to nothing, or to a device that cannot be controlled,
                // makes the group unusable. Either case is an error.
                var device = config.FindDevice(deviceId);
                if (device is null)
                {
                    Error($"Grupo \"{group.Name}\" usa o dispositivo inexistente \"{deviceId}\".");
                }
                else if (!device.IsControllable)
                {
                    Error($"Grupo \"{group.Name}\": \"{device.Name}\" não tem controle de velocidade.");
                }
            }
        }
        // SelectMany flattens all groups together, so an id listed twice inside the same group is
        // also reported here.
        foreach (var deviceId in Duplicates(config.Groups.SelectMany(g => g.DeviceIds)))
        {
            Error($"O dispositivo \"{deviceId}\" está em mais de um grupo.");
        }

        if (config.Modes.Count == 0)
        {
            Error("Nenhum modo configurado.");
        }
        foreach (var id in Duplicates(config.Modes.Select(m => m.Id)))
        {
            Error($"Modo com id repetido: \"{id}\".");
        }
        // With no modes at all this also fails, so an empty mode list yields two errors.
        if (config.FindMode(config.ActiveModeId) is null)
        {
            Error($"O modo ativo \"{config.ActiveModeId}\" não existe.");
        }

        foreach (var mode in config.Modes)
        {
            // Requires exactly '#' plus six hex digits, so "#fff" and "#FF8800AA" are both
            // rejected.
            if (!ColorRegex().IsMatch(mode.Color))
            {
                Error($"Modo \"{mode.Name}\": cor \"{mode.Color}\" inválida (use #RRGGBB).");
            }
            foreach (var problem in ValidateAirflow(mode.Airflow))
            {
                Error($"Modo \"{mode.Name}\", airflow: {problem}");
            }
            foreach (var group in config.Groups)
            {
                // Every group needs a curve in every mode. A missing curve is reported and
                // ValidateCurve is skipped for that pair.
                if (!mode.Curves.TryGetValue(group.Id, out var curve))
                {
                    Error($"Modo \"{mode.Name}\" não tem curva para o grupo \"{group.Name}\".");
                    continue;
                }
                foreach (var issue in ValidateCurve(curve, group, config))
                {
                    // The with expression keeps the original severity, so warnings from
                    // ValidateCurve stay warnings and only the message gains its prefix.
                    issues.Add(issue with { Message = $"Modo \"{mode.Name}\", grupo \"{group.Name}\": {issue.Message}" });
                }
            }
            foreach (var key in mode.Curves.Keys.Where(k => config.FindGroup(k) is null))
            {
                Warning($"Modo \"{mode.Name}\" tem curva para o grupo inexistente \"{key}\" (será ignorada).");
            }
        }

        var kase = config.Case;
        // Relational patterns are false for NaN, so NaN has to be rejected by its own constant
        // pattern. Accepted values run from 0 to 0.9 inclusive.
        if (kase.RadiatorLossFraction is < 0 or > 0.9f or float.NaN)
        {
            Error("Gabinete: perda do radiador deve ficar entre 0 e 90 %.");
        }
        if (kase.DustFilterLossFraction is < 0 or > 0.9f or float.NaN)
        {
            Error("Gabinete: perda do filtro de poeira deve ficar entre 0 e 90 %.");
        }
        // A case with no radiator skips this check. A radiator that names an unknown device only
        // produces a warning.
        var radiatorId = kase.Radiator?.DeviceId;
        if (radiatorId is not null && config.FindDevice(radiatorId) is null)
        {
            Warning($"Gabinete: o radiador usa o dispositivo inexistente \"{radiatorId}\".");
        }
        // Slots are compared by their ToString form, so two slots collide whenever they print the
        // same text.
        foreach (var slot in Duplicates(config.Devices.SelectMany(d => d.Slots)
                     .Select(s => s.ToString())))
        {
            Warning($"Gabinete: a posição {slot} está ocupada por mais de um dispositivo.");
        }

        // Hotkeys are keyed by mode id, and each value is the raw shortcut text.
        foreach (var modeId in config.Automations.Hotkeys.Keys.Where(k => config.FindMode(k) is null))
        {
            Warning($"Atalho de teclado para modo inexistente \"{modeId}\".");
        }
        foreach (var rule in config.Automations.ProcessRules.Where(r => config.FindMode(r.ModeId) is null))
        {
            Warning($"Regra do programa \"{rule.ProcessPattern}\" aponta para modo inexistente \"{rule.ModeId}\".");
        }
        foreach (var rule in config.Automations.ScheduleRules.Where(r => config.FindMode(r.ModeId) is null))
        {
            Warning($"Regra de horário aponta para modo inexistente \"{rule.ModeId}\".");
        }
        if (config.Automations.Idle.Enabled && config.FindMode(config.Automations.Idle.ModeId) is null)
        {
            Warning($"Regra de ociosidade aponta para modo inexistente \"{config.Automations.Idle.ModeId}\".");
        }

        // Maps each parsed combination's text to the first mode that claimed it. Two spellings
        // collide whenever their parsed forms print the same, and a third mode with the same
        // combination is reported against that first mode.
        var seenCombos = new Dictionary<string, string>();
        foreach (var (modeId, raw) in config.Automations.Hotkeys)
        {
            // A blank shortcut means the mode has no hotkey, so it is skipped without any issue.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            if (!Hotkey.TryParse(raw, out var parsed))
            {
                Error($"Atalho \"{raw}\" inválido: use Ctrl, Alt, Shift ou Win + uma tecla (ex.: Ctrl+Alt+1).");
                continue;
            }
            if (seenCombos.TryGetValue(parsed.ToString(), out var other))
            {
                Error($"O atalho {parsed} está em dois modos (\"{other}\" e \"{modeId}\").");
            }
            else
            {
                seenCombos[parsed.ToString()] = modeId;
            }
        }

        foreach (var rule in config.Automations.ProcessRules.Where(r => string.IsNullOrWhiteSpace(r.ProcessPattern)))
        {
            Error("Regra de programa sem nome do programa.");
        }
        // This range check runs even when the idle rule is disabled, unlike the mode lookup above.
        if (config.Automations.Idle.Minutes is < 1 or > 1440)
        {
            Error("Ociosidade: use de 1 a 1440 minutos.");
        }

        return issues;
    }

    /// <summary>
    /// Validates a single curve against its group's devices and the safety limits.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> ValidateCurve(Curve curve, Group group, AppConfig config)
    {
        var issues = new List<ValidationIssue>();
        void Error(string m) => issues.Add(new ValidationIssue(IssueSeverity.Error, m));

        // Ids that resolve to nothing are dropped silently here, because Validate already reports
        // them. The resulting member count decides whether a missing source is an error or only a
        // warning.
        var members = group.DeviceIds.Select(config.FindDevice).OfType<Device>().ToList();
        var hasPump = members.Any(d => d.Type == DeviceType.Pump);
        var safety = config.Safety;

        // A fixed-duty curve ignores points, sources and hysteresis. Only its range and the pump
        // floor are checked, for example a duty of 40 in a pump group with PumpMinDuty 50 gives
        // one error.
        if (curve.FixedDuty is { } fixedDuty)
        {
            if (fixedDuty is < 0 or > 100)
            {
                Error($"duty fixo {fixedDuty} % fora de 0–100 %.");
            }
            if (hasPump && fixedDuty < safety.PumpMinDuty)
            {
                Error($"a bomba não pode ficar abaixo de {safety.PumpMinDuty} %.");
            }
            return issues;
        }

        // A group whose devices all resolve to nothing only gets a warning here. Checking then
        // continues into the point checks.
        if (curve.Sources.Count == 0)
        {
            if (members.Count > 0)
            {
                Error("nenhuma fonte de temperatura.");
            }
            else
            {
                issues.Add(new ValidationIssue(IssueSeverity.Warning, "nenhuma fonte de temperatura (o grupo ainda está vazio)."));
            }
        }
        // The checks below need at least two points to compare, so a shorter list returns at once.
        if (curve.Points.Count < 2)
        {
            Error("a curva precisa de pelo menos 2 pontos.");
            return issues;
        }

        // Each point gets a range check plus a strictly ascending temperature check against its
        // predecessor. For example, temperatures 30 then 30 flag point 2.
        for (var i = 0; i < curve.Points.Count; i++)
        {
            var p = curve.Points[i];
            if (p.TemperatureC is < MinTemperatureC or > MaxTemperatureC)
            {
                Error($"ponto {i + 1}: temperatura {p.TemperatureC} °C fora de {MinTemperatureC}–{MaxTemperatureC} °C.");
            }
            if (p.Duty is < 0 or > 100)
            {
                Error($"ponto {i + 1}: duty {p.Duty} % fora de 0–100 %.");
            }
            if (i > 0 && p.TemperatureC <= curve.Points[i - 1].TemperatureC)
            {
                Error($"ponto {i + 1}: as temperaturas precisam estar em ordem crescente, sem repetir.");
            }
        }
        // Any error so far, including a missing source, stops here. The hysteresis, pump and
        // alert-region checks therefore only run on a well-formed point list. An empty-group
        // warning does not stop them.
        if (issues.Any(i => i.Severity == IssueSeverity.Error))
        {
            return issues;
        }

        // Hysteresis.
        if (curve.Hysteresis.RisePerSecond <= 0 || curve.Hysteresis.FallPerSecond <= 0)
        {
            Error("a velocidade de subida/descida da histerese precisa ser maior que zero.");
        }
        // The deadband is inclusive on both ends, so 0 and 15 °C are accepted.
        if (curve.Hysteresis.DeadbandC is < 0 or > 15)
        {
            Error("a zona morta da histerese precisa estar entre 0 e 15 °C.");
        }

        // Pump groups need every point at or above PumpMinDuty and may not use zero RPM. Returning
        // here means the minimum-spin and high-temperature checks apply only to groups without a
        // pump.
        if (hasPump)
        {
            if (curve.Points.Any(p => p.Duty < safety.PumpMinDuty))
            {
                Error($"a bomba não pode ficar abaixo de {safety.PumpMinDuty} %.");
            }
            if (curve.AllowZeroRpm)
            {
                Error("a bomba não pode usar 0 RPM.");
            }
            return issues;
        }

        // Do not allow silence within the alert region.
        var minSpin = DeviceLimits.GroupMinSpinDuty(members, safety);
        var high = safety.HighTemperatureC;
        // Takes the lowest duty among points at or above the alert temperature, plus the curve's
        // value at exactly that temperature. The appended value keeps the sequence non-empty and
        // covers the interpolated segment. For example, if only (90 °C, 80 %) sits above a high of
        // 80 °C, the result is min(80, Evaluate(80)).
        if (curve.Points.Where(p => p.TemperatureC >= high).Select(p => p.Duty)
                .Append(curve.Evaluate(high)).Min() < minSpin)
        {
            Error($"a partir de {high} °C a curva não pode ficar abaixo do mínimo de giro ({minSpin} %).");
        }
        // The zero-RPM threshold may equal the alert temperature but not exceed it.
        if (curve.AllowZeroRpm && curve.ZeroRpmBelowC > high)
        {
            Error($"o limite de 0 RPM ({curve.ZeroRpmBelowC} °C) não pode passar de {high} °C.");
        }
        return issues;
    }

    /// <summary>Validates the temperature-to-airflow coupling of a mode.</summary>
    public static IReadOnlyList<string> ValidateAirflow(AirflowOptions options)
    {
        // Returns bare messages without severity. Validate adds the mode prefix and records each
        // one as an error. Every range is inclusive and rejects NaN explicitly.
        var problems = new List<string>();
        if (options.PositivePressureOffset is < 0 or > 50 or float.NaN)
        {
            problems.Add("diferença da pressão positiva deve ficar entre 0 e 50 %.");
        }
        if (options.HelpGpuBoost is < 0 or > 50 or float.NaN)
        {
            problems.Add("aumento para ajudar a GPU deve ficar entre 0 e 50 %.");
        }
        if (options.HelpGpuAboveC is < 30 or > 100 or float.NaN)
        {
            problems.Add("temperatura para ajudar a GPU deve ficar entre 30 e 100 °C.");
        }
        return problems;
    }

    private static void ValidateSafety(SafetyLimits s, Action<string> error)
    {
        if (s.CpuEmergencyC is < 60f or > 110)
        {
            error($"Limite de emergência da CPU {s.CpuEmergencyC} °C fora de 60–110 °C.");
        }
        if (s.GpuEmergencyC is < 60f or > 110)
        {
            error($"Limite de emergência da GPU {s.GpuEmergencyC} °C fora de 60–110 °C.");
        }
        // Zero is rejected and 30 accepted, so the release margin must be strictly positive.
        if (s.EmergencyReleaseC is <= 0 or > 30)
        {
            error("A margem de saída da emergência precisa estar entre 0 e 30 °C.");
        }
        if (s.PumpMinDuty is < 0f or > 100)
        {
            error("O mínimo da bomba precisa estar entre 0 e 100 %.");
        }
        if (s.StalledFanSeconds < 1)
        {
            error("O tempo para detectar fan parada precisa ser de pelo menos 1 s.");
        }
        // Both ends are exclusive, so 0 and 1 are rejected.
        if (s.PumpLowRpmFraction is <= 0 or >= 1)
        {
            error("A fração de RPM baixo da bomba precisa estar entre 0 e 1.");
        }
        // The three defaults share one message, so at most one error is raised even when all three
        // are out of range.
        if (s.DefaultMinSpinDuty is < 0 or > 100 || s.DefaultGpuMinDuty is < 0 or > 100
            || s.DefaultStartDuty is < 0 or > 100)
        {
            error("Os mínimos padrão de giro/arranque precisam estar entre 0 e 100 %.");
        }
        if (s.StartKickSeconds is < 0 or > 10)
        {
            error("O tempo de arranque precisa estar entre 0 e 10 s.");
        }
    }

    /// <summary>
    /// Yields each id that occurs more than once, a single time each, in order of first appearance.
    /// </summary>
    private static IEnumerable<string> Duplicates(IEnumerable<string> ids) =>
        ids.GroupBy(x => x, StringComparer.Ordinal)
           .Where(g => g.Count() > 1)
           .Select(g => g.Key);

    /// <summary>
    /// The pattern is built at compile time by the regex source generator, and the partial method
    /// returns that generated Regex.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial System.Text.RegularExpressions.Regex ColorRegex();
}
