using FanTray.Core.Hardware;

namespace FanTray.Hardware;

/// <summary>
/// Computador sintético para desenvolver a UI e testar o motor sem hardware real.
/// Alimentado por `--simulated`.
///
/// Modela, de forma deliberadamente simples mas qualitativamente correta:
///
///   carga ──► T_cpu, T_gpu ──► duty de cada fan (curva da fabricante)
///                                     │
///                                     ▼
///                               airflow do fan
///                                     │
///                                     ▼
///   T_liq ◄── radiadores              T_board
///
/// Não precisa ser preciso: precisa ser *bom o suficiente* para exercitar a curva, o
/// aviso de líquido baixo e as ações de segurança, e ser reproduzível.
/// </summary>
public sealed class SimulatedBackend : IHardwareBackend, IDisposable, IDiagnosticsProvider
{
    // ids estáveis dos sensores simulados
    public const string CpuPackageId = "/sim/cpu/temperature/package";
    public const string GpuCoreId = "/sim/gpu/temperature/core";
    public const string GpuHotSpotId = "/sim/gpu/temperature/hotspot";
    public const string LiquidId = "/sim/mb/temperature/liquid";
    public const string MotherboardId = "/sim/mb/temperature/system";
    /// <summary>
    /// Every temperature target starts from this value.
    /// </summary>
    private const double Ambient = 28;

    // Teto de avanço por `Refresh`: depois de uma pausa longa, a simulação avança no máximo
    // `MaxStep`, em passos de até `SubStep`, para a integração seguir estável.
    private static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SubStep = TimeSpan.FromMilliseconds(100);

    private readonly TimeProvider _time;
    private readonly Random _random;
    private readonly List<SimFan> _fans;
    private readonly Dictionary<string, SimFan> _byControl;
    private readonly Dictionary<string, SimFan> _byRpm;
    private readonly IReadOnlyList<SensorInfo> _sensors;
    /// <summary>
    /// This is the timestamp of the last Refresh, or of construction, so the first Refresh measures
    /// from the constructor.
    /// </summary>
    private long _lastTimestamp;

    /// <summary>
    /// Tempo de simulação, em segundos; só avança em `Step`. `Load` é derivada daqui,
    /// não do relógio real.
    /// </summary>
    private double _elapsedSeconds;
    private readonly bool _gpuControllable;
    /// <summary>
    /// This is the load from the last Step. ReadUsage reports it, and the hot spot recomputes the
    /// same value from _elapsedSeconds.
    /// </summary>
    private double _load;

    public SimulatedBackend(TimeProvider? timeProvider = null, int seed = 42, bool gpuControllable = true)
    {
        _gpuControllable = gpuControllable;
        _time = timeProvider ?? TimeProvider.System;
        // A fixed seed gives the same noise sequence on every run with the same Refresh timing.
        _random = new Random(seed);
        _lastTimestamp = _time.GetTimestamp();

        _fans =
        [
            // CPU_FAN: ventoinha do radiador
            new SimFan("cpu_fan", "CPU_FAN", SensorSource.Motherboard, maxRpm: 2050, stopDuty: 20, startDuty: 30, SimFanRole.Radiator),
            // CPU_OPT: a bomba
            new SimFan("cpu_opt", "CPU_OPT", SensorSource.Motherboard, maxRpm: 1100, stopDuty: 25, startDuty: 35, SimFanRole.Pump),
            // CHA_FAN1/2: ventoinhas do gabinete
            new SimFan("cha_fan1", "CHA_FAN1", SensorSource.Motherboard, maxRpm: 2080, stopDuty: 15, startDuty: 25, SimFanRole.Case),
            new SimFan("cha_fan2", "CHA_FAN2", SensorSource.Motherboard, maxRpm: 2680, stopDuty: 15, startDuty: 25, SimFanRole.Case),
            // duas ventoinhas da GPU
            new SimFan("gpu_fan1", "GPU Fan 1", SensorSource.Gpu, maxRpm: 3000, stopDuty: 30, startDuty: 30, SimFanRole.Gpu),
            new SimFan("gpu_fan2", "GPU Fan 2", SensorSource.Gpu, maxRpm: 3000, stopDuty: 30, startDuty: 30, SimFanRole.Gpu)
        ];

        // ToDictionary throws on duplicate keys, so fan keys must stay unique.
        _byControl = _fans.ToDictionary(f => f.ControlId);
        _byRpm = _fans.ToDictionary(f => f.RpmId);

        List<SensorInfo> sensors =
        [
            new(CpuPackageId, "CPU Package", SensorKind.Temperature, SensorSource.Cpu, false, "Simulated CPU"),
            new(GpuCoreId, "GPU Core", SensorKind.Temperature, SensorSource.Gpu, false, "Simulated GPU"),
            new(GpuHotSpotId, "GPU Hot Spot", SensorKind.Temperature, SensorSource.Gpu, false, "Simulated GPU"),
            new(LiquidId, "Liquid", SensorKind.Temperature, SensorSource.Motherboard, false, "Simulated SuperIO"),
            new(MotherboardId, "Motherboard", SensorKind.Temperature, SensorSource.Motherboard, false, "Simulated SuperIO")
        ];

        foreach (SimFan fan in _fans)
        {
            string hardwareName = fan.Source == SensorSource.Gpu ? "Simulated GPU" : "Simulated SuperIO";
            sensors.Add(new SensorInfo(fan.RpmId, fan.Name, SensorKind.Fan, fan.Source, false, hardwareName));
            // GPU controls are listed as writable only when gpuControllable is set, which matches
            // SetDuty refusing them otherwise.
            sensors.Add(new SensorInfo(fan.ControlId, fan.Name + " Control", SensorKind.Control, fan.Source,
                fan.Role != SimFanRole.Gpu || _gpuControllable, hardwareName));
        }

        _sensors = sensors;

        // RPM inicial já no alvo do duty padrão, sem rampa de partida.
        foreach (SimFan f in _fans)
            f.Rpm = f.TargetRpm(DefaultDuty(f));
    }

    public string BackendDescription => "Simulador (--simulated) — nenhum hardware real é acessado";
    public IReadOnlyList<string> GetNotes() => Array.Empty<string>();
    public string? GetRawReport() => null;

    public IReadOnlyList<SensorInfo> ListSensors() => _sensors;

    public float? ReadTemperature(string sensorId)
    {
        lock (_gate)
            return sensorId switch
            {
                CpuPackageId => (float)_cpu,
                GpuCoreId => (float)_gpu,

                // hot spot: sempre alguns graus acima do core, e cresce com a carga
                GpuHotSpotId => (float)(_gpu + 6 + 8 * Load(_elapsedSeconds)),

                LiquidId => (float)_liquid,
                MotherboardId => (float)_board,
                _ => null
            };
    }

    public float? ReadRpm(string sensorId)
    {
        lock (_gate)
            return _byRpm.TryGetValue(sensorId, out SimFan? fan) ? (float)Math.Round(fan.Rpm) : null;
    }

    public float? ReadDuty(string controlId)
    {
        lock (_gate)
            return _byControl.TryGetValue(controlId, out SimFan? fan) ? (float)EffectiveDuty(fan) : null;
    }

    public bool SetDuty(string controlId, float percent)
    {
        // NaN passaria pelo `Clamp`
        if (float.IsNaN(percent))
            return false;

        lock (_gate)
        {
            if (!_byControl.TryGetValue(controlId, out SimFan? fan))
                return false;

            // Sem controle de GPU, as ventoinhas da GPU são só leitura.
            if (fan.Role == SimFanRole.Gpu && !_gpuControllable)
                return false;

            // Infinity clamps to 0 or 100. The new duty affects RPM only on the next Step.
            fan.ManualDuty = Math.Clamp(percent, 0, 100);
            return true;
        }
    }

    public void RestoreDefault(string controlId)
    {
        lock (_gate)
            if (_byControl.TryGetValue(controlId, out SimFan? fan))
                fan.ManualDuty = null;
    }

    public void RestoreAll()
    {
        lock (_gate)
            foreach (SimFan fan in _fans)
                fan.ManualDuty = null;
    }

    public void Refresh()
    {
        lock (_gate)
        {
            long now = _time.GetTimestamp();
            TimeSpan elapsed = _time.GetElapsedTime(_lastTimestamp, now);
            _lastTimestamp = now;

            // After a longer pause only 5 s are simulated; the rest is dropped, not made up later.
            if (elapsed > MaxStep)
                elapsed = MaxStep;

            while (elapsed > TimeSpan.Zero)
            {
                // For example, 0.35 s elapsed runs steps of 0.1, 0.1, 0.1 and 0.05 s.
                TimeSpan slice = elapsed < SubStep ? elapsed : SubStep;
                Step(slice.TotalSeconds);
                elapsed -= slice;
            }
        }
    }

    /// <summary>
    /// This is always true; GPU fans without control are refused per call in SetDuty.
    /// </summary>
    public bool WritesEnabled => true;

    /// <summary>Carga, memória e frequências de um sistema simulado.</summary>
    /// <remarks>
    /// Segue a mesma carga usada pelas temperaturas; a memória é a real do sistema.
    /// </remarks>
    public SystemUsage ReadUsage()
    {
        (float usedRam, float totalRam)? mem = SystemMemory.Read();
        lock (_gate)
        {
            return new SystemUsage(
                CpuLoadPercent: (float)(5 + _load * 90),
                RamUsedGb: mem?.usedRam,
                RamTotalGb: mem?.totalRam,

                GpuLoadPercent: (float)(_load * 97),
                VramUsedMb: (float)(18 + _load * 150),
                VramTotalMb: 12288);
        }
    }

    public void Dispose()
    {
    }

    // --- modelo ---------------------------------------------------------

    private sealed class SimFan
    {
        public SimFan(string key, string name, SensorSource source, double maxRpm, double stopDuty, double startDuty,
            SimFanRole role)
        {
            _stopDuty = stopDuty;
            _startDuty = startDuty;
            Name = name;
            Source = source;
            Role = role;
            MaxRpm = maxRpm;
            // These ids mirror KnownBindings.Sim, so the Simulated bindings resolve to these fans.
            RpmId = "/sim/" + (source == SensorSource.Gpu ? "gpu" : "mb") + "/fan/" + key;
            ControlId = "/sim/" + (source == SensorSource.Gpu ? "gpu" : "mb") + "/control/" + key;
        }

        public string Name { get; }
        public SensorSource Source { get; }
        public SimFanRole Role { get; }
        public double MaxRpm { get; }
        public double Rpm { get; set; }
        public float? ManualDuty { get; set; }
        public string RpmId { get; }
        public string ControlId { get; }

        // Histerese da ventoinha: para abaixo de _stopDuty, só volta a partir de _startDuty.
        private readonly double _startDuty;
        private readonly double _stopDuty;

        public double TargetRpm(double duty)
        {
            // A running fan stops only below _stopDuty, and a stopped one starts only at
            // _startDuty. For cpu_fan (20/30), a duty of 25% keeps a spinning fan turning but
            // leaves a stopped one at 0.
            double threshold = Rpm > 0 ? _stopDuty : _startDuty;
            if (duty < threshold)
                return 0;
            // A running fan never drops below 15% of MaxRpm. For example, duty 30 gives 0.405 ×
            // MaxRpm and duty 100 gives MaxRpm.
            return MaxRpm * (0.15 + 0.85 * (duty / 100));
        }
    }

    private enum SimFanRole
    {
        Radiator,
        Pump,
        Case,
        Gpu
    }

    private readonly object _gate = new();
    private double _cpu = 40, _gpu = 38, _liquid = 31, _board = 32;

    private void Step(double dt)
    {
        // avança o tempo de simulação e recalcula a carga
        _elapsedSeconds += dt;
        double load = _load = Load(_elapsedSeconds);

        // 1) ventoinhas → duty alvo → RPM (com histerese e inércia)
        foreach (SimFan fan in _fans)
        {
            // Duty uses the temperatures from the previous step, because temperatures are updated
            // later in this method.
            double target = fan.TargetRpm(EffectiveDuty(fan));
            double tau = 1.5; // s — inércia mecânica
            // This is a first-order lag. A 0.1 s step closes about 6.4% of the gap (1 −
            // e^(−0.1/1.5)).
            fan.Rpm += (target - fan.Rpm) * (1 - Math.Exp(-dt / tau));
            // The decay never reaches 0 on its own. Without this snap, a stopped fan would keep
            // getting noise and would count as running for the hysteresis.
            if (fan.Rpm < 5 && target == 0)
                fan.Rpm = 0;
            // pequena oscilação de medição
            if (fan.Rpm > 0)
                fan.Rpm = Math.Max(0, fan.Rpm + (_random.NextDouble() - 0.5) * 4);
        }

        // 2) airflow percebido (fração do RPM máximo daquele ponto)
        double radiator = Airflow(SimFanRole.Radiator);
        double pump = Airflow(SimFanRole.Pump);
        double cases = Airflow(SimFanRole.Case);
        double gpu = Airflow(SimFanRole.Gpu);

        // 3) radiadores removem calor; sem a bomba, quase não removem
        double heatRemoval = 0.55 * radiator * Math.Min(1.0, pump * 1.5) + 0.10 * cases;

        // 4) alvos (estado estacionário)
        double cpuTarget = Ambient + 8 + load * 70 * (1 - heatRemoval);
        double gpuTarget = Ambient + 6 + load * 60 * (1 - 0.5 * gpu - 0.1 * cases);
        double liquidTarget = Ambient + 2 + load * 10 * (1 - 0.5 * radiator);
        double boardTarget = Ambient + 4 + load * 4 * (1 - 0.3 * cases);

        // aproximação exponencial aos alvos, com um pouco de ruído em CPU e GPU
        _cpu = Approach(_cpu, cpuTarget, dt, tau: 6) + Noise(0.15);
        _gpu = Approach(_gpu, gpuTarget, dt, tau: 10) + Noise(0.10);
        _liquid = Approach(_liquid, liquidTarget, dt, tau: 60);
        _board = Approach(_board, boardTarget, dt, tau: 30);
    }

    private static double Load(double t)
    {
        // ciclo lento de 120 s com uma oscilação de 17 s por cima
        double slow = 0.45 + 0.35 * Math.Sin(2 * Math.PI * t / 120);
        double burst = 0.10 * Math.Sin(2 * Math.PI * t / 17);
        // The slow part spans 0.10..0.80 and the burst adds ±0.10, so the load stays within
        // 0..0.90.
        return Math.Clamp(slow + burst, 0, 1);
    }

    private double Airflow(SimFanRole role)
    {
        List<SimFan> fans = _fans.Where(f => f.Role == role).ToList();
        if (fans.Count == 0)
            return 0;
        // This is the mean fraction of MaxRpm over the fans of that role, and 0 when there are
        // none.
        return fans.Average(f => f.Rpm / f.MaxRpm);
    }

    private double Noise(double amplitude) => (_random.NextDouble() - 0.5) * 2 * amplitude;

    private static double Approach(double value, double target, double dt, double tau)
    {
        // This is the same exponential as the fan inertia, so the result does not depend on step
        // size: two 0.05 s steps equal one 0.1 s step.
        return value + (target - value) * (1 - Math.Exp(-dt / tau));
    }

    /// <summary>Duty manual, se houver; senão, o da curva padrão.</summary>
    private double EffectiveDuty(SimFan f) => f.ManualDuty ?? DefaultDuty(f);

    private double DefaultDuty(SimFan f) => f.Role switch
    {
        // a bomba fica sempre em 100%
        SimFanRole.Pump => 100,
        SimFanRole.Gpu => _gpu < 50 ? 0 : Lerp(_gpu, 50, 85, 30, 100),
        _ => Lerp(_cpu, 40, 80, 35, 100)
    };

    private static double Lerp(double x, double x0, double x1, double y0, double y1)
    {
        // x is clamped, so the result stays within y0..y1 outside the range. x1 must differ from
        // x0.
        double t = (Math.Clamp(x, x0, x1) - x0) / (x1 - x0);
        return y0 + t * (y1 - y0);
    }
}
