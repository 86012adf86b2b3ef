using FanTray.Core.Model;

namespace FanTray.Core.Engine;

/// <summary>
/// Identification: the fan runs at 100 % for a few seconds (longer when it was never
/// identified) while the other managed fans, pumps aside, hold a low duty, so the right
/// one can be seen. The override ends on its own (or on <see cref="Cancel"/>).
/// </summary>
public sealed class IdentifyRun : IManualProcedure
{
    public static readonly TimeSpan Duration = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan UnknownDuration = TimeSpan.FromSeconds(6);
    public const float OthersDuty = 30;

    private readonly TimeSpan _duration;
    private readonly Device _device;
    private readonly Dictionary<string, float> _overrides;
    private DateTimeOffset? _start;
    private double _elapsed;
    private string? _error;
    private bool _finished;

    private IdentifyRun(Device device, AppConfig config)
    {
        _device = device;
        _duration = device.NeedsIdentification ? UnknownDuration : Duration;
        // Pumps get no override and keep their normal duty.
        _overrides = new Dictionary<string, float> { [device.Id] = 100 };
        // The others hold at least their minimum spin duty, so they keep turning slowly.
        foreach (var other in config.Devices.Where(d => d.IsManaged && d.Id != device.Id && d.Type != DeviceType.Pump))
            _overrides[other.Id] = Math.Max(OthersDuty, DeviceLimits.MinSpinDuty(other, config.Safety));
    }

    /// <summary>
    /// Validates whether a device can be identified right now. Returns null and sets
    /// <paramref name="error"/> when it can not.
    /// </summary>
    public static IdentifyRun? TryCreate(AppConfig config, string deviceId, out string? error)
    {
        error = null;
        var device = config.FindDevice(deviceId);
        if (device == null)
            error = $"Dispositivo \"{deviceId}\" não existe.";
        else if (!device.IsControllable)
            error = $"\"{device.Name}\" não tem controle de velocidade.";
        // A fan never identified may be spun even with its control switched off:
        // identifying it is the only way to find out which one it is.
        else if (!device.Controlled && !device.NeedsIdentification)
            error = $"\"{device.Name}\" está com a BIOS/driver (opção \"Controlado pelo FanTray\" desligada).";

        // The device is never null here, because a missing device always sets an error.
        return error == null ? new IdentifyRun(device!, config) : null;
    }

    public ProcedureKind Kind => ProcedureKind.Identify;
    public string DeviceId => _device.Id;
    public bool IsFinished => _finished;

    /// <summary>
    /// Once finished, no overrides are returned, so the engine stops forcing these duties.
    /// </summary>
    public IReadOnlyDictionary<string, float> Overrides =>
        _finished ? new Dictionary<string, float>() : _overrides;

    /// <summary>
    /// Progress is capped at 99 until the run finishes; at 1.5 s of a 3 s run it reads 50.
    /// </summary>
    public ProcedureStatus Status => new(
        Kind,
        _device.Id,
        _device.Name,
        _error ?? (_finished
            ? "Pronto."
            : _device.NeedsIdentification
                ? $"\"{_device.Header ?? _device.Name}\" a 100 % por {_duration.TotalSeconds:0} s: veja qual fan acelerou…"
                : $"\"{_device.Name}\" a 100 %, as demais a 30 %…"),
        _finished ? 100 : (int)Math.Clamp(_elapsed / _duration.TotalSeconds * 100, 0, 99),
        Array.Empty<DutyRpmPoint>(),
        _finished ? null : 100,
        null,
        _finished,
        _finished && _error == null,
        _error,
        null);

    public void Observe(EngineState state)
    {
        if (_finished) return;
        // An emergency or disabled control ends the run with an error, so the status reports it as
        // not successful.
        if (state.EmergencyActive || !state.ControlEnabled)
        {
            Cancel(state.EmergencyActive
                ? "Temperatura de emergência: identificação cancelada."
                : "Controle das fans desativado (somente leitura).");
            return;
        }
        // The clock starts at the first observed engine tick, not at construction, so the run
        // lasts its full duration however late the engine picks it up.
        _start ??= state.Timestamp;
        _elapsed = (state.Timestamp - _start.Value).TotalSeconds;
        if (_elapsed >= _duration.TotalSeconds)
            _finished = true;
    }

    public void Cancel(string reason)
    {
        // A run that already finished ignores later cancels and keeps its result.
        if (_finished) return;
        _finished = true;
        _error = reason;
    }
}
