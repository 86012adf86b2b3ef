using System.Linq;
using FanTray.Core.Airflow;
using FanTray.Core.Hardware;
using FanTray.Core.Model;

namespace FanTray.Core.Engine;

public sealed partial class FanEngine
{
    /// <summary>
    /// Como um grupo vira velocidade.
    ///
    /// A curva do modo é aplicada sobre a temperatura de referência (que sobe na hora e só desce além
    /// da banda morta), a bomba fica no seu mínimo e a saída segue a rampa de subida/queda.
    /// Sem curva ou sem leitura de temperatura, o grupo vai a 100 %.
    /// </summary>
    private GroupResult EvaluateGroup(Group group, Mode? mode, Cycle cycle, SafetyLimits safety,
        double dt, List<Alert> alerts)
    {
        // Ids not found in the config and devices FanTray does not drive are dropped from the
        // group.
        var devices = group.DeviceIds.Select(_config.FindDevice).OfType<Device>().Where(Drives).ToList();
        var state = GroupStateFor(group.Id);
        var isPump = devices.Any(d => d.Type == DeviceType.Pump);
        // With a radiator device configured, the group holding it is the radiator group; otherwise
        // it is the group with id "radiator".
        var isRadiator = (_config.Case.Radiator?.DeviceId is { } rad)
            ? group.DeviceIds.Contains(rad)
            : group.Id == "radiator";
        var minSpin = DeviceLimits.GroupMinSpinDuty(devices, safety);
        var result = new GroupResult(group, devices, isPump, isRadiator);

        // With no mode at all, no alert is added here: Tick already raises the missing-mode alert.
        if (mode is null || !mode.Curves.TryGetValue(group.Id, out var curve))
        {
            if (mode is not null)
                alerts.Add(new Alert(AlertCode.ConfigProblem, AlertSeverity.Warning,
                    $"Grupo \"{group.Name}\" sem curva no modo \"{mode.Name}\": {Effect("grupo a 100 %")}.", group.Id));

            return Force(result, state, AlertCode.ConfigProblem);
        }

        float target, measuredReference;
        if (curve.FixedDuty is { } fixedDuty)
        {
            target = fixedDuty;
        }
        else
        {
            var samples = curve.Sources.Select(id => (id, temp: cycle.Temperature(id))).ToList();
            var missing = samples.Where(r => r.temp is null).Select(r => r.id).ToList();
            // Any missing source, or an empty source list, forces the whole group to 100 %, even
            // if other sources read fine.
            if (samples.Count == 0 || missing.Count > 0)
            {
                alerts.Add(new Alert(AlertCode.SensorLost, AlertSeverity.Warning,
                    $"Sem leitura de temperatura para \"{group.Name}\" ({string.Join(", ", missing)}): {Effect("grupo a 100 %")}.", group.Id));
                return Force(result, state, AlertCode.SensorLost);
            }

            var temps = samples.Select(r => r.temp!.Value).ToList();
            var measured = curve.Combination == TemperatureCombination.Average
                ? temps.Average()
                : temps.Max();
            result.Temperature = measured;

            // Referência segura: sobe na hora e só desce quando queda > deadband.
            measuredReference = state.ReferenceTemperature ?? measured;
            // Example with reference 60 and deadband 3: a reading of 58 keeps 60, and a reading of
            // 56 gives 59.
            if (measured > measuredReference)
                measuredReference = measured;
            else if (measuredReference - measured > curve.Hysteresis.DeadbandC)
                measuredReference = measured + curve.Hysteresis.DeadbandC;
            state.ReferenceTemperature = measuredReference;

            target = CurveEditing.TargetDuty(curve, measuredReference, minSpin, isPump);
        }

        // The pump floor is applied to the target here and again after the ramp.
        if (isPump)
            target = Math.Max(target, safety.PumpMinDuty);
        target = Math.Clamp(target, 0, 100);
        result.TargetDuty = target;

        // The first evaluation, or the first after a Force, jumps straight to the target with no
        // ramp.
        result.Duty = state.Initialized
            ? RateLimit(state.Output, target, curve.Hysteresis, dt, minSpin)
            : target;

        // A bomba nunca fica abaixo do seu mínimo, nem durante a rampa.
        if (isPump)
            result.Duty = Math.Max(result.Duty, safety.PumpMinDuty);

        state.Output = result.Duty;
        state.Initialized = true;
        return result;
    }

    /// <summary>
    /// Velocidade do dispositivo depois dos seus limites: parado continua parado; girando, mantém o
    /// mínimo de giro ou o giro de partida quando ela veio do repouso.
    /// </summary>
    private float DeviceDuty(Device device, float groupDuty, SafetyLimits safety)
    {
        var state = DeviceStateFor(device.Id);
        var duty = groupDuty;
        if (duty > 0)
        {
            duty = Math.Max(duty, DeviceLimits.MinSpinDuty(device, safety));
            // Each restart from a standstill opens a new kick window. Inside it the duty is at
            // least the start duty.
            if (state.WasStopped)
                state.KickUntil = _clock + safety.StartKickSeconds;
            if (_clock < state.KickUntil)
                duty = Math.Max(duty, DeviceLimits.StartDuty(device, safety));
        }
        state.WasStopped = duty <= 0;
        return Math.Clamp(duty, 0, 100);
    }

    internal static float RateLimit(float current, float target, Hysteresis h, double dt, float minSpin)
    {
        var rise = (float)(h.RisePerSecond * dt);
        var fall = (float)(h.FallPerSecond * dt);

        // Ramping toward 0 never runs under minimum spin; it drops to 0 instead. Example: current
        // 25, fall 5/s, dt 1 s, min spin 20 gives 20, which becomes 0.
        if (target <= 0)
        {
            if (current <= 0)
                return 0;
            var down = current - fall;
            return down <= minSpin ? 0 : down;
        }

        if (current <= 0)
            return Math.Min(target, Math.Max(minSpin, rise));

        // Otherwise the output moves toward the target by at most rise or fall per cycle.
        return target > current ? Math.Min(target, current + rise) : Math.Max(target, current - fall);
    }

    // ------------------------------------------------------------------ plano de dispositivos

    /// <summary>
    /// O FanTray escreve nesta fan: está marcada como gerenciada E o hardware aceita escrita no
    /// conector dela. Os conectores sem escrita são lidos do hardware uma vez, até a próxima configuração.
    /// </summary>
    private bool Drives(Device d)
    {
        if (!d.IsManaged)
            return false;
        // Cached until ApplyConfig clears it.
        _notWritable ??= _hw.ListSensors()
            .Where(s => s.Kind == SensorKind.Control && !s.CanWrite)
            .Select(s => s.Id)
            .ToHashSet(StringComparer.Ordinal);
        return !_notWritable.Contains(d.ControlId!);
    }

    /// <summary>
    /// Como <see cref="Drives"/>, mas também aceita a fan que ainda espera identificação, para que
    /// uma velocidade avulsa chegue a ela.
    /// </summary>
    private bool DrivesWithOverride(Device d)
    {
        if (Drives(d))
            return true;
        // Only a controllable device still waiting for identification can be reached by an
        // override alone.
        if (!d.NeedsIdentification || !d.IsControllable)
            return false;
        _notWritable ??= _hw.ListSensors()
            .Where(s => s.Kind == SensorKind.Control && !s.CanWrite)
            .Select(s => s.Id)
            .ToHashSet(StringComparer.Ordinal);
        return !_notWritable.Contains(d.ControlId!);
    }

    /// <summary>Tira o FanTray do controle de quem não é gerenciado (desmarcado ou recusado pelo hardware).</summary>
    /// <remarks>Sem isto as fans desligadas ficariam no último duty escrito, para sempre.</remarks>
    private void ReleaseUndriven()
    {
        var driven = _config.Devices.Where(d => Drives(d) ||
            (_overrides.ContainsKey(d.Id) && DrivesWithOverride(d))).Select(d => d.ControlId).ToHashSet();
        // Control ids written before but no longer driven, or no longer holding an override, go
        // back to the hardware default.
        foreach (var id in _written.Keys.Where(id => !driven.Contains(id)).ToList())
        {
            _hw.RestoreDefault(id);
            _written.Remove(id);
            _writtenAt.Remove(id);
            // Forgetting the id makes the next write to it unconditional, with no stale guard
            // state.
            _guard.Forget(id);
        }
    }

    /// <summary>Como um dispositivo aparece na tela de status (espelho do motivo de <see cref="Drives"/>).</summary>
    private DeviceControl ControlOf(Device d)
    {
        if (!d.IsControllable) return DeviceControl.None;       // hardware não sabe controlar
        if (!d.Controlled) return DeviceControl.Driver;          // desmarcada: o conector segue a BIOS
        if (!Drives(d)) return DeviceControl.NotSupported;       // marcada, mas o hardware recusou
        // Writes disabled means read-only, even for devices FanTray would drive.
        return _hw.WritesEnabled ? DeviceControl.FanTray : DeviceControl.ReadOnly;
    }

    private void Write(Device device, float duty, List<Alert> alerts)
    {
        if (!_hw.WritesEnabled)
            return; // modo somente leitura: o hardware já está nas mãos da BIOS/driver

        var id = device.ControlId!;
        var now = _time.GetUtcNow();
        var read = _hw.ReadDuty(id);

        var forceWrite = _guard.Check(id, read, now) ||
                          // Sem leitura de volta, mudanças feitas por fora não aparecem:
                          // a escrita é refeita de tempos em tempos.
                          (read is null && _writtenAt.TryGetValue(id, out var lastWriteAt) &&
                           now - lastWriteAt >= ReassertEvery);

        // Contention is reported every cycle while the guard considers the id contested.
        if (_guard.IsContested(id, now))
            alerts.Add(new Alert(AlertCode.ExternalControl, AlertSeverity.Warning,
                $"Outro programa está mudando \"{device.Name}\"; o FanTray retomou o controle. " +
                "Feche outros controladores de fan (AI Suite, Armoury Crate, Fan Control, MSI Afterburner…).", device.Id));

        // Só manda se MUDOU (write threshold), se chegou a 0 ou 100 %, ou se a fan foi mexida por fora.
        if (!forceWrite && _written.TryGetValue(id, out var lastDuty) &&
            Math.Abs(duty - lastDuty) < WriteThreshold &&
            !(duty == 0 && lastDuty != 0) && !(duty == 100 && lastDuty != 100))
            return;

        // Only a successful write is recorded, so a failed one is tried again next cycle.
        if (_hw.SetDuty(id, duty))
        {
            _written[id] = duty;
            _writtenAt[id] = now;
            _guard.OnWritten(id, duty);
        }
        else
        {
            alerts.Add(new Alert(AlertCode.ControlFailed, AlertSeverity.Warning,
                $"Não foi possível ajustar \"{device.Name}\".", device.Id));
        }
    }

    // ------------------------------------------------------------------ watchdog

    /// <summary>
    /// Cruza o duty escrito com o RPM medido.
    ///
    /// Devolve <c>true</c> quando a bomba ficou parada, ou abaixo da fração esperada do giro, por tempo
    /// demais; quem chama então põe o radiador a 100 %.
    /// </summary>
    private bool Monitor(Device device, Cycle cycle, SafetyLimits safety, double dt, List<Alert> alerts)
    {
        if (device.RpmSensorId is null)
            return false;

        var state = DeviceStateFor(device.Id);
        var rpm = cycle.Rpm(device.RpmSensorId);

        if (rpm is null)
        {
            // With no reading the counters restart, so stall time does not add up across gaps.
            state.StalledSeconds = state.LowSeconds = 0;
            alerts.Add(new Alert(AlertCode.RpmUnavailable,
                device.Type == DeviceType.Pump ? AlertSeverity.Critical : AlertSeverity.Warning,
                $"Sem leitura de RPM de \"{device.Name}\".", device.Id));
            return false;
        }

        var written = device.ControlId is { } controlId && _written.TryGetValue(controlId, out var duty)
            ? (float?)duty
            : null;
        // Sem escrita do FanTray, só a bomba tem de estar girando.
        var commanded = written is { } writtenDuty
            ? writtenDuty >= DeviceLimits.MinSpinDuty(device, safety)
            : device.Type == DeviceType.Pump;
        // Stall time adds up only while the commanded duty reaches minimum spin and RPM is 0; any
        // reading above 0 resets it.
        state.StalledSeconds = commanded && rpm <= 0 ? state.StalledSeconds + dt : 0;

        // O teto aprendido só conta leituras perto dos 100 %, para não registrar a fan a meia força.
        if (written is >= 95 && rpm > 0)
            state.LearnedMaxRpm = Math.Max(state.LearnedMaxRpm ?? 0, rpm.Value);
        var stalled = state.StalledSeconds >= safety.StalledFanSeconds;

        // O giro esperado da bomba vem do duty escrito (ou 100 %) e do teto aprendido.
        var learnedLow = false;
        if (device.Type == DeviceType.Pump && rpm > 0)
        {
            var ceiling = DeviceLimits.ExpectedRpm(device, written ?? 100f, state.LearnedMaxRpm);
            // Example with an expected 2000 rpm and a fraction of 0.5: readings below 1000 count
            // as low.
            var lowNow = ceiling is { } c && rpm < c * safety.PumpLowRpmFraction;
            state.LowSeconds = lowNow ? state.LowSeconds + dt : 0;
            learnedLow = state.LowSeconds >= safety.StalledFanSeconds;
        }

        if (device.Type == DeviceType.Pump && (stalled || learnedLow))
        {
            alerts.Add(new Alert(AlertCode.PumpFailure, AlertSeverity.Critical,
                stalled
                    ? $"A bomba \"{device.Name}\" parou (0 rpm): {Effect("fans do radiador a 100 %")}. Verifique o water cooler!"
                    : $"A bomba \"{device.Name}\" está lenta ({rpm:F0} rpm): {Effect("fans do radiador a 100 %")}.", device.Id));
            // A failing pump gets only the PumpFailure alert, never FanStalled as well.
            return true;
        }

        if (stalled)
            alerts.Add(new Alert(AlertCode.FanStalled, AlertSeverity.Warning,
                $"\"{device.Name}\" deveria estar girando mas marca 0 rpm.", device.Id));

        return false;
    }

    private void ForceGroup(GroupResult result, Dictionary<string, float> plan, AlertCode reason)
    {
        result.Duty = 100;
        // ??= keeps the first reason: a group forced for a pump failure and then for an emergency
        // still shows PumpFailure.
        result.Override ??= reason;
        GroupStateFor(result.Group.Id).Output = 100;
        foreach (var device in result.Devices)
            plan[device.Id] = 100;
    }

    private GroupResult Force(GroupResult result, GroupState state, AlertCode reason)
    {
        result.TargetDuty = result.Duty = 100;
        result.Override = reason;
        state.Output = 100;
        state.Initialized = true;
        // Dropping the reference makes the next good reading the new starting point.
        state.ReferenceTemperature = null;
        return result;
    }

    private GroupState GroupStateFor(string id) => _groups.TryGetValue(id, out var s) ? s : _groups[id] = new GroupState();
    private DeviceState DeviceStateFor(string id) => _devices.TryGetValue(id, out var s) ? s : _devices[id] = new DeviceState();

    // ------------------------------------------------------------------ estado para a UI

    private EngineState BuildState(Cycle cycle, List<GroupResult> groups, List<Alert> alerts)
    {
        var temps = new Dictionary<string, float?>();
        // Sensores das curvas de todos os modos, mais os que as telas mostram sempre.
        foreach (var id in _config.Modes.SelectMany(m => m.Curves.Values).SelectMany(c => c.Sources)
                     .Concat(new[] { _config.Sensors.CpuTemperatureId, _config.Sensors.GpuTemperatureId, _config.Sensors.GpuHotSpotId,
                         _config.Sensors.LiquidTemperatureId, _config.Sensors.MotherboardTemperatureId }
                     .OfType<string>()))
            temps[id] = cycle.Temperature(id);

        // Written duty comes from what FanTray wrote; measured duty is read back from the
        // hardware.
        var devices = _config.Devices.Select(d => new DeviceStatus(
            d.Id, d.Name,
            d.ControlId is { } writtenId && _written.TryGetValue(writtenId, out var duty) ? duty : null,
            d.RpmSensorId is { } rpmId ? cycle.Rpm(rpmId) : null,
            d.ControlId is { } readId ? _hw.ReadDuty(readId) : null,
            ControlOf(d))).ToList();

        // O duty medido de cada grupo é a média do que o hardware lê nas fans dele.
        var measured = devices.Where(d => d.MeasuredDuty is not null)
            .ToDictionary(d => d.DeviceId, d => d.MeasuredDuty!.Value);

        var uiGroups = groups.Select(g => new GroupStatus(
            g.Group.Id, g.Group.Name, g.Temperature, g.TargetDuty, g.Duty, g.Override,
            AverageOf(g.Group.DeviceIds, measured), g.AirflowBoost)).ToList();

        return new EngineState(_time.GetUtcNow(), EffectiveModeId, temps, uiGroups, devices,
            alerts, _emergency, _hw.WritesEnabled);
    }
}
