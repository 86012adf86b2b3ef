using System.Globalization;
using FanTray.Core.Model;

namespace FanTray.Core.Engine;

/// <summary>Kind of manual procedure running on a fan.</summary>
public enum ProcedureKind { Calibration, Identify }

/// <summary>
/// Progress of a running procedure, for the UI: what it is doing, on which fan, how
/// far along, and its result once it is finished.
/// </summary>
public sealed record ProcedureStatus(
    ProcedureKind Kind,
    string DeviceId,
    string DeviceName,
    string Message,
    int Percent,
    IReadOnlyList<DutyRpmPoint> Points,
    float? CurrentDuty,
    float? CurrentRpm,
    bool Finished,
    bool Succeeded,
    string? Error,
    Calibration? Result);

/// <summary>
/// Calibration of one fan: the duty at which it still spins, the duty at which it starts
/// again from a standstill, and its duty/RPM table.
///
/// The fan is pushed up to 100 % first (which also gives its maximum RPM), then walked
/// down one step at a time until it stops. After it has come to a full stop, the duty is
/// raised step by step again from just above the stopping point until it restarts.
/// </summary>
public sealed class CalibrationRun : IManualProcedure
{
    /// <summary>
    /// A step is judged no sooner than MinStepTime. After MaxStepTime it is taken even if the
    /// readings still move. MaxWaitForStop caps the wait for a full stop.
    /// </summary>
    public static readonly TimeSpan MinStepTime = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan MaxStepTime = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan MaxWaitForStop = TimeSpan.FromSeconds(15);

    /// <summary>Duty step between two measurements.</summary>
    public const float Step = 5;

    private readonly Device _device;
    private readonly AppConfig _config;
    private readonly List<DutyRpmPoint> _points = new();

    /// <summary>Readings of the current step; the last one is the step's measurement.</summary>
    private readonly List<float> _readings = new();

    /// <summary>
    /// Numbers in the messages use this fixed culture, not the thread's culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private Phase _phase = Phase.SpinUp;

    /// <summary>When the current step's wait started — in <see cref="EngineState"/> time.</summary>
    private DateTimeOffset? _stepStart;

    /// <summary>Full-speed reference: the RPM measured at 100 %.</summary>
    private float _maxRpm;

    /// <summary>Duty at which the fan stopped while being walked down.</summary>
    private float _stopDuty;

    private float? _lastRpm;
    private float _duty = 100;
    private string _message = "Subindo para 100 % e medindo a velocidade máxima…";
    private string? _error;
    private Calibration? _result;
    /// <summary>
    /// Progress shown when the run failed, so the bar stays where it stopped instead of jumping to
    /// 100.
    /// </summary>
    private int? _failedAt;

    private CalibrationRun(Device device, AppConfig config)
    {
        _device = device;
        _config = config;
    }

    /// <summary>
    /// Validates whether a device can be calibrated right now. Returns null and sets
    /// <paramref name="error"/> when it can not calibrate (pump, DC, no RPM sensor,
    /// header without control) — running the procedure would say nothing.
    /// </summary>
    public static CalibrationRun? TryCreate(AppConfig config, string deviceId, out string? error)
    {
        error = null;
        var device = config.FindDevice(deviceId);
        if (device == null)
            error = $"Dispositivo \"{deviceId}\" não existe.";
        else if (!device.IsControllable)
            error = $"\"{device.Name}\" não tem controle de velocidade (ligado direto na fonte?).";
        else if (!device.Controlled)
            error = $"\"{device.Name}\" está com a BIOS/driver (opção \"Controlado pelo FanTray\" desligada).";
        else if (device.RpmSensorId == null)
            error = $"\"{device.Name}\" não tem leitura de RPM: não dá para calibrar.";
        else if (device.Type == DeviceType.Pump)
            error = $"A bomba não é calibrada: ela nunca roda abaixo de {config.Safety.PumpMinDuty:F0} % e parar a bomba é perigoso.";

        // error stays null only when every check passed, so device was found here.
        return error == null ? new CalibrationRun(device!, config) : null;
    }

    public ProcedureKind Kind => ProcedureKind.Calibration;
    public string DeviceId => _device.Id;

    /// <summary>
    /// Done covers both success and failure; a non-null result is what tells them apart.
    /// </summary>
    public bool IsFinished => _phase == Phase.Done;

    /// <summary>Only the fan being calibrated, while it is at the duty being tested.</summary>
    public IReadOnlyDictionary<string, float> Overrides =>
        IsFinished
            ? new Dictionary<string, float>()
            : new Dictionary<string, float> { [_device.Id] = _duty };

    public ProcedureStatus Status => new(
        Kind,
        _device.Id,
        _device.Name,
        _message,
        Percent(),
        _points.ToList(),
        IsFinished ? null : _duty,
        _lastRpm,
        IsFinished,
        _result != null,
        _error,
        _result);

    public void Cancel(string reason) => Fail(reason);

    public void Observe(EngineState state)
    {
        // Once finished, later states are ignored; the result and error no longer change.
        if (IsFinished) return;

        var now = state.Timestamp;

        // Safety is checked before the RPM read, so an unsafe state cancels the run even without a
        // reading.
        if (SafetyProblem(state) is { } problem)
        {
            Fail(problem);
            return;
        }

        var rpm = state.Devices.FirstOrDefault(d => d.DeviceId == _device.Id)?.Rpm;
        if (rpm == null)
        {
            Fail($"Sem leitura de RPM de \"{_device.Name}\".");
            return;
        }
        _lastRpm = rpm;

        // The first observation after a duty change only starts the step's clock. Its reading is
        // not kept, so each step judges only samples taken after it began.
        if (_stepStart == null)
        {
            _stepStart = now;
            return;
        }
        if (now <= _stepStart.Value)
            return; // no new sample yet: judging again would use the stale one

        _readings.Add(rpm.Value);
        var elapsed = now - _stepStart.Value;

        // Waiting for the fan to come to a complete stop before spinning it up again.
        if (_phase == Phase.WaitStop)
        {
            // Below 1 RPM counts as a full stop. After MaxWaitForStop the run goes on anyway, and
            // the restart test begins one step above the stopping duty.
            if (rpm.Value < 1f || elapsed >= MaxWaitForStop)
                Next(Phase.Ascend, _stopDuty + Step);
            return;
        }

        // Settled() needs two new readings. With samples once a second, a step is judged at 3 s at
        // the earliest and at 12 s at the latest.
        bool settled = elapsed >= MinStepTime && (Settled() || elapsed >= MaxStepTime);
        if (!settled)
            return;
        var measured = _readings[^1];

        switch (_phase)
        {
            case Phase.SpinUp:
                // Stored before the check so StopThreshold already scales with it. At 2000 rpm the
                // threshold is max(50, 60) = 60.
                _maxRpm = measured;
                if (measured < StopThreshold)
                {
                    Fail($"\"{_device.Name}\" não girou a 100 % ({measured:F0} rpm). Verifique o header e o cabo.");
                    return;
                }
                _points.Add(new DutyRpmPoint(100, measured));
                // 100 % is already in the table, so the walk down starts one step below.
                Next(Phase.Descend, 95);
                break;

            case Phase.Descend:
                _points.Add(new DutyRpmPoint(_duty, measured));
                if (measured < StopThreshold)
                {
                    // The fan is driven to 0 % so it stops completely before the restart test.
                    _stopDuty = _duty;
                    Next(Phase.WaitStop, 0);
                }
                else if (_duty <= 0)
                {
                    // The fan never stopped, so minimum spin and start duty are both 0.
                    Finish(0, 0,
                        _device.Type == DeviceType.GpuFan
                            ? " A placa de vídeo não para as fans nem em 0 % (tem velocidade mínima própria, sem 0 RPM)."
                            : " A fan não para nem em 0 % (header em modo DC ou mínimo da BIOS).");
                }
                else
                    Next(Phase.Descend, _duty - Step);
                break;

            case Phase.Ascend:
                if (measured >= StopThreshold)
                    Finish(Math.Min(100, _stopDuty + Step), _duty, "");
                else if (_duty >= 100)
                    Fail($"\"{_device.Name}\" não voltou a girar depois de parar. Verifique a fan!");
                else
                    Next(Phase.Ascend, _duty + Step);
                break;
        }
    }

    /// <summary>
    /// Below this a fan counts as stopped: 50 RPM, or 3 % of its measured max when that
    /// is higher (the floor avoids counting electrical noise as speed).
    /// </summary>
    private float StopThreshold => Math.Max(50, _maxRpm * 0.03f);

    /// <summary>
    /// True when the last two samples agree: the step's value stopped moving. A fan
    /// already at a stop (below 1 RPM) counts as settled right away — it will not change more.
    /// </summary>
    private bool Settled()
    {
        if (_readings.Count < 2)
            return false;
        var previous = _readings[^2];
        var last = _readings[^1];
        if (last < 1f)
            return true;
        // Tolerance is 15 rpm or 2 % of the last reading, whichever is larger. At 1200 rpm that is
        // 24 rpm.
        return Math.Abs(previous - last) <= Math.Max(15f, last * 0.02f);
    }

    /// <summary>Condition to give up: no fan control, a failing pump or a high temperature.</summary>
    private string? SafetyProblem(EngineState state)
    {
        if (!state.ControlEnabled)
            return "Controle das fans desativado (somente leitura): calibração cancelada.";
        if (state.EmergencyActive)
            return "Temperatura de emergência: calibração cancelada.";
        if (state.Alerts.Any(a => a.Code == AlertCode.PumpFailure))
            return "Falha na bomba: calibração cancelada.";
        var calibrationMax = _config.Safety.CalibrationMaxC;
        foreach (var (name, sensorId) in new[]
                 {
                     ("CPU", _config.Sensors.CpuTemperatureId),
                     ("GPU", _config.Sensors.GpuTemperatureId),
                 })
        {
            if (sensorId != null
                && state.Temperatures.TryGetValue(sensorId, out var temperature)
                && temperature >= calibrationMax)
            {
                return $"{name} a {temperature:F0} °C: a calibração só roda abaixo de {calibrationMax:F0} °C. Cancelada.";
            }
        }
        return null;
    }

    private void Next(Phase phase, float duty)
    {
        _phase = phase;
        _duty = Math.Clamp(duty, 0f, 100f);
        // Clearing the start time and readings makes each duty measured only on its own samples.
        _stepStart = null;
        _readings.Clear();
        _message = phase switch
        {
            Phase.Descend =>
                $"Descendo: {Pct(_duty)} (última: {Pct(_points[^1].Duty)} → {_points[^1].Rpm.ToString("F0", PtBr)} rpm)",
            Phase.WaitStop =>
                $"A fan parou em {Pct(_stopDuty)}. Esperando parar totalmente…",
            Phase.Ascend =>
                $"Testando o arranque a partir da fan parada: {Pct(_duty)}",
            _ => _message,
        };
    }

    private void Finish(float minSpin, float startDuty, string note)
    {
        _result = new Calibration
        {
            MinSpinDuty = minSpin,
            StartDuty = Math.Max(startDuty, minSpin),
            MeasuredMaxRpm = _maxRpm,
            DutyRpmTable = _points.OrderBy(p => p.Duty).ToList(),
        };
        _phase = Phase.Done;
        _message = $"Concluída: mínimo de giro {Pct(minSpin)}, arranque {Pct(_result.StartDuty!.Value)}, " +
                   $"máximo {_maxRpm.ToString("F0", PtBr)} rpm.{note}";
    }

    private void Fail(string error)
    {
        if (IsFinished) return; // not twice: the engine stops asking once it is finished
        // Taken before the phase becomes Done, because after that Percent() returns _failedAt
        // itself.
        _failedAt = Percent();
        _phase = Phase.Done;
        _error = error;
        _message = error;
    }

    private int Percent() => _phase switch
    {
        Phase.SpinUp => 2,
        Phase.Descend => (int)Math.Clamp(5 + (100 - _duty) * 0.8f, 5, 85),
        Phase.WaitStop => 87,
        Phase.Ascend => (int)Math.Clamp(88 + (_duty - _stopDuty) / Step * 2f, 88, 99),
        _ => _failedAt ?? 100,
    };

    /// <summary>"40 %": the duty rounded to a whole percentage.</summary>
    private static string Pct(float v) => $"{v.ToString("F0", PtBr)} %";

    private enum Phase { SpinUp, Descend, WaitStop, Ascend, Done }
}
