using FanTray.Core.Airflow;
using FanTray.Core.Hardware;
using FanTray.Core.Model;

namespace FanTray.Core.Engine;

/// <summary>
/// Lê as temperaturas, calcula a velocidade de cada fan e envia para o hardware.
///
/// As decisões dependem de estado acumulado (hora, última velocidade, qual modo está ativo),
/// por isso ficam aqui e são testáveis de ponta a ponta com o hardware falso.
/// </summary>
public sealed partial class FanEngine : IDisposable
{
    /// <summary>Só escreve de novo se o valor mudar ao menos isso (em %).</summary>
    public const float WriteThreshold = 1f;

    private readonly IHardwareBackend _hw;
    private readonly TimeProvider _time;
    /// <summary>
    /// Every public member takes this lock, so a Tick never sees a config, mode or override change
    /// halfway through.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, GroupState> _groups = new();
    private readonly Dictionary<string, DeviceState> _devices = new();
    /// <summary>
    /// Last duty written successfully per control id. Used for the write threshold, the watchdog
    /// and release.
    /// </summary>
    private readonly Dictionary<string, float> _written = new();
    private readonly Dictionary<string, DateTimeOffset> _writtenAt = new();
    private readonly ExternalControlGuard _guard = new();
    private IReadOnlyDictionary<string, float> _overrides = new Dictionary<string, float>();
    private HashSet<string>? _notWritable;

    /// <summary>
    /// MaxDelta caps the step after a long pause so ramps and stall counters do not jump.
    /// NominalDelta is the first cycle's step.
    /// </summary>
    private static readonly TimeSpan MaxDelta = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan NominalDelta = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Quando o hardware não devolve a leitura do duty, a escrita é refeita a cada este intervalo,
    /// já que não há como notar que algo a mudou por fora.
    /// </summary>
    public static readonly TimeSpan ReassertEvery = TimeSpan.FromSeconds(10);

    private string? _ruleModeId;

    /// <param name="time">Relógio; o padrão é o do sistema. Testes passam um relógio controlado.</param>
    public FanEngine(IHardwareBackend hardware, AppConfig config, TimeProvider? time = null)
    {
        _hw = hardware;
        _config = config;
        _time = time ?? TimeProvider.System;
    }

    private AppConfig _config;

    /// <summary>Configuração em uso (nunca nula depois do construtor).</summary>
    public AppConfig Config
    {
        get { lock (_gate) return _config; }
    }

    /// <summary>
    /// O modo em uso: o da regra ativa, quando há uma e o modo dela existe, senão o escolhido à mão.
    /// O modo manual fica intocado e volta a valer quando a regra sai.
    /// </summary>
    public string ActiveModeId
    {
        get { lock (_gate) return EffectiveModeId; }
    }

    /// <summary>O modo escolhido à mão (independente de regras).</summary>
    public string ManualModeId
    {
        get { lock (_gate) return _config.ActiveModeId; }
    }

    private string EffectiveModeId =>
        _ruleModeId is { } r && _config.FindMode(r) is not null ? r : _config.ActiveModeId;

    /// <summary>Manda um modo sobrepor o manual (<c>null</c> devolve o controle ao escolhido à mão).</summary>
    public void SetRuleMode(string? modeId) { lock (_gate) _ruleModeId = modeId; }

    /// <summary>Troca toda a configuração em uso.</summary>
    /// <remarks>
    /// A próxima <see cref="Tick"/> já enxerga os novos grupos, curvas e limites. Quem usa pode
    /// chamar isto a qualquer momento que a leitura/escrita não mistura valores de configurações
    /// diferentes no meio de um ciclo.
    /// </remarks>
    public void ApplyConfig(AppConfig config)
    {
        lock (_gate)
        {
            _config = config;
            // State of removed groups and devices is dropped; the rest keep their ramp position
            // and counters.
            foreach (var removed in _groups.Keys.Except(config.Groups.Select(g => g.Id)).ToList())
                _groups.Remove(removed);
            foreach (var removed in _devices.Keys.Except(config.Devices.Select(d => d.Id)).ToList())
                _devices.Remove(removed);
            _notWritable = null; // relê do hardware quais conectores aceitam escrita
        }
    }

    /// <summary>Velocidades avulsas por dispositivo, que valem por cima dos grupos.</summary>
    public void SetOverrides(IReadOnlyDictionary<string, float> overrides)
    {
        // Copied, so later changes to the caller's dictionary do not reach the engine.
        lock (_gate) _overrides = new Dictionary<string, float>(overrides);
    }

    public IReadOnlyDictionary<string, float> Overrides { get { lock (_gate) return _overrides; } }

    /// <summary>Escolhe o modo manual.</summary>
    /// <returns><c>false</c> se o modo não existe.</returns>
    public bool SetActiveMode(string modeId)
    {
        lock (_gate)
        {
            if (_config.FindMode(modeId) is null)
                return false;
            // Changes the config object itself, so ManualModeId reflects it.
            _config.ActiveModeId = modeId;
            return true;
        }
    }

    /// <summary>Executa um ciclo: lê, calcula e escreve. Roda em ~1 Hz.</summary>
    public EngineState Tick()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var dt = NextDelta();
            // A monotonic sum of capped deltas in seconds; kick windows are measured on it.
            _clock += dt;

            // Refresh comes first; Cycle then reads each sensor at most once in this cycle.
            _hw.Refresh();
            var cycle = new Cycle(_hw);
            var alerts = new List<Alert>();
            var safety = _config.Safety;
            var mode = _config.FindMode(EffectiveModeId);

            if (mode is null)
            {
                alerts.Add(new Alert(AlertCode.ConfigProblem, AlertSeverity.Critical,
                    $"Modo ativo \"{EffectiveModeId}\" não existe: {Effect("todas as fans a 100 %")}."));
            }

            UpdateEmergency(cycle, safety, alerts);

            // Cada grupo gira os dispositivos dele pelo MESMO caminho: as mesmas curvas, o mesmo aumento
            // mais rápido que a queda e o mesmo giro mínimo.
            var groupResults = new List<GroupResult>();
            foreach (var group in _config.Groups)
                groupResults.Add(EvaluateGroup(group, mode, cycle, safety, dt, alerts));

            // O fluxo de ar ajusta os grupos antes de cair no plano de dispositivos.
            if (mode is not null)
                ApplyAirflow(mode.Airflow, groupResults, cycle);

            // Cada dispositivo passa pelo seu mínimo de giro; quem não tem velocidade avulsa
            // (e toda bomba) tem o RPM conferido.
            var plan = new Dictionary<string, float>();
            var pumpFailed = false;
            foreach (var result in groupResults)
            {
                foreach (var device in result.Devices)
                {
                    var duty = DeviceDuty(device, result.Duty, safety);
                    plan[device.Id] = duty;
                    // A device with an override is not stall-checked, except a pump, which is
                    // always watched.
                    if (!_overrides.ContainsKey(device.Id) || device.Type == DeviceType.Pump)
                        pumpFailed |= Monitor(device, cycle, safety, dt, alerts);
                }
            }

            // Overrides replace the group plan. The kick and stall state are reset so that
            // returning to the group starts clean.
            foreach (var (deviceId, percent) in _overrides)
            {
                var device = _config.FindDevice(deviceId);
                if (device is null || !DrivesWithOverride(device))
                    continue;
                var value = Math.Clamp(percent, 0, 100);
                if (device.Type == DeviceType.Pump)
                    value = Math.Max(value, safety.PumpMinDuty);
                plan[deviceId] = value;
                var state = DeviceStateFor(deviceId);
                state.WasStopped = value <= 0;
                state.KickUntil = double.MinValue;
                state.StalledSeconds = 0;
            }

            // Forcing runs after overrides, so a pump failure or an emergency wins over a manual
            // speed inside the affected groups.
            if (pumpFailed)
                foreach (var result in groupResults.Where(r => r.IsRadiator || r.IsPump))
                    ForceGroup(result, plan, AlertCode.PumpFailure);

            if (_emergency)
                foreach (var result in groupResults)
                    ForceGroup(result, plan, AlertCode.Emergency);

            // Release runs before writing, so undriven connectors are handed back in the same
            // cycle.
            ReleaseUndriven();

            foreach (var (deviceId, duty) in plan)
                Write(_config.FindDevice(deviceId)!, duty, alerts);

            var unidentifiedCount = _config.Devices.Count(d => d.NeedsIdentification && d.IsControllable);
            if (unidentifiedCount > 0)
            {
                alerts.Add(new Alert(AlertCode.NeedsIdentification, AlertSeverity.Info,
                    (unidentifiedCount == 1
                        ? "1 fan da placa-mãe ainda não foi identificada e segue a BIOS."
                        : $"{unidentifiedCount} fans da placa-mãe ainda não foram identificadas e seguem a BIOS.")
                    + " Abra Dispositivos e diga o que está ligado em cada conector para o FanTray controlar."));
            }

            return BuildState(cycle, groupResults, alerts);
        }
    }

    /// <summary>Devolve todas as fans ao padrão do hardware e encerra o motor.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            // Control goes back to the hardware first. The records are then cleared, so nothing is
            // taken as still written.
            _hw.RestoreAll();
            _written.Clear();
            _writtenAt.Clear();
            _guard.Clear();
        }
    }

    /// <summary>Segundos desde o último ciclo, limitados a [0, <see cref="MaxDelta"/>].</summary>
    private double NextDelta()
    {
        var now = _time.GetTimestamp();
        // The first cycle has no previous timestamp and uses NominalDelta, 1 s.
        var elapsed = _lastTimestamp is { } last ? _time.GetElapsedTime(last, now) : NominalDelta;
        _lastTimestamp = now;
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;
        if (elapsed > MaxDelta)
            elapsed = MaxDelta;
        return elapsed.TotalSeconds;
    }

    private double _clock;
    private long? _lastTimestamp;
    private bool _emergency;
    private bool _disposed;

    // ---------------------------------------------------------------- fluxo de ar

    /// <summary>
    /// Depois que a ajuda à GPU liga, ela só desliga quando a GPU cai este tanto abaixo do limite:
    /// sem essa folga, a ajuda ligaria e desligaria o tempo todo.
    /// </summary>
    internal const float HelpGpuReleaseC = 3;

    /// <summary>
    /// O fluxo de ar do case.
    ///
    /// - <b>pressão positiva</b>: os grupos de entrada giram ao menos tanto quanto o grupo de saída mais
    ///   rápido, mais a folga configurada;
    /// - <b>ajuda à GPU</b>: quando a GPU passa do limite, os grupos de entrada ganham um acréscimo.
    /// Grupos forçados ou sem dispositivos não são mexidos.
    /// </summary>
    private void ApplyAirflow(AirflowOptions options, List<GroupResult> groups, Cycle cycle)
    {
        var gpu = _config.Sensors.GpuTemperatureId is null ? null : cycle.Temperature(_config.Sensors.GpuTemperatureId);
        // Example with a limit of 80: help turns on above 80, stays on while the GPU is above 77,
        // and turns off at 77. No GPU reading turns it off.
        _helpingGpu = options.HelpGpu && gpu is { } gpuTemp &&
                      (gpuTemp > options.HelpGpuAboveC || _helpingGpu && gpuTemp > options.HelpGpuAboveC - HelpGpuReleaseC);
        if (!options.KeepPositivePressure && !_helpingGpu)
            return;

        // Forced groups and empty groups are neither raised nor used as the baseline.
        List<GroupResult> Of(AirDirection direction) => groups
            .Where(g => g is { Override: null, Devices.Count: > 0 }
                        && AirflowAnalyzer.DirectionOf(g.Group, _config) == direction).ToList();

        var intake = Of(AirDirection.Intake);
        // With no exhaust group the baseline is 0, and the pressure rule is skipped.
        var baseline = Of(AirDirection.Exhaust).Select(g => g.Duty).DefaultIfEmpty(0).Max();
        foreach (var fan in intake)
        {
            var duty = fan.Duty;
            // Example: the fastest exhaust at 60 with an offset of 10 keeps intakes at 70 or more.
            // The GPU boost is added after that, then clamped.
            if (options.KeepPositivePressure && baseline > 0)
                duty = Math.Max(duty, baseline + options.PositivePressureOffset);
            if (_helpingGpu)
                duty += options.HelpGpuBoost;
            duty = Math.Clamp(duty, 0, 100);
            fan.AirflowBoost = duty - fan.Duty;
            fan.Duty = duty;
        }
    }

    private bool _helpingGpu;

    private void UpdateEmergency(Cycle cycle, SafetyLimits safety, List<Alert> alerts)
    {
        var cpu = _config.Sensors.CpuTemperatureId is null ? null : cycle.Temperature(_config.Sensors.CpuTemperatureId);
        var gpu = _config.Sensors.GpuTemperatureId is null ? null : cycle.Temperature(_config.Sensors.GpuTemperatureId);

        // A null reading compares false, so a missing sensor never starts an emergency.
        var overLimit = cpu >= safety.CpuEmergencyC || gpu >= safety.GpuEmergencyC;
        // Release needs every present sensor below its limit minus the margin. With a limit of 95
        // and a margin of 5, the emergency stays on until below 90.
        var belowLimit = (cpu is null || cpu < safety.CpuEmergencyC - safety.EmergencyReleaseC) &&
                         (gpu is null || gpu < safety.GpuEmergencyC - safety.EmergencyReleaseC);

        if (overLimit)
            _emergency = true;
        else if (_emergency && belowLimit)
            _emergency = false;

        if (_emergency)
            alerts.Add(new Alert(AlertCode.Emergency, AlertSeverity.Critical,
                $"Temperatura de emergência (CPU {Fmt(cpu)} · GPU {Fmt(gpu)}): {Effect("todas as fans a 100 %")}."));
    }

    private sealed class GroupState
    {
        public bool Initialized;
        public float Output;
        public float? ReferenceTemperature;
    }

    private sealed class DeviceState
    {
        public double StalledSeconds;
        public double LowSeconds;
        public float? LearnedMaxRpm;

        /// <summary>
        /// Se a fan estava parada no último ciclo: ao voltar a girar ela recebe o giro de partida
        /// por alguns segundos.
        /// </summary>
        public bool WasStopped = true;

        /// <summary>
        /// MinValue means no kick window is open.
        /// </summary>
        public double KickUntil = double.MinValue;
    }

    /// <summary>O que um grupo decidiu.</summary>
    private sealed class GroupResult(Group group, List<Device> devices, bool isPump, bool isRadiator)
    {
        public Group Group { get; } = group;

        /// <summary>As fans que ele comanda.</summary>
        public List<Device> Devices { get; } = devices;
        public bool IsPump { get; } = isPump;
        public bool IsRadiator { get; } = isRadiator;

        /// <summary>Temperatura que puxou a velocidade. <c>null</c> = sem leitura usada (velocidade fixa ou forçada).</summary>
        public float? Temperature { get; set; }

        /// <summary>Velocidade pedida pela curva, antes da rampa.</summary>
        public float TargetDuty { get; set; }

        /// <summary>Velocidade do grupo em %, com tudo aplicado.</summary>
        public float Duty { get; set; }

        /// <summary>Preenchido quando o grupo deixou de seguir a curva do modo.</summary>
        public AlertCode? Override { get; set; }

        /// <summary>Quanto a ajuda à GPU e a pressão positiva somaram nele.</summary>
        public float AirflowBoost { get; set; }
    }

    /// <summary>Leituras de um ciclo, obtidas do hardware uma única vez e reutilizadas nos cálculos.</summary>
    private sealed class Cycle(IHardwareBackend hw)
    {
        private readonly Dictionary<string, float?> _temps = new();
        private readonly Dictionary<string, float?> _rpms = new();

        /// <summary>
        /// Cached per cycle, so every group and device sees the same value.
        /// </summary>
        public float? Temperature(string id)
            => _temps.TryGetValue(id, out var v) ? v : _temps[id] = Valid(hw.ReadTemperature(id));

        public float? Rpm(string id)
            => _rpms.TryGetValue(id, out var v) ? v : _rpms[id] = Valid(hw.ReadRpm(id));

        /// <summary>
        /// NaN and infinities count as no reading.
        /// </summary>
        private static float? Valid(float? v) => v is { } value && float.IsFinite(value) ? value : null;
    }
}
