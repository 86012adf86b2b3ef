/*
 * Runs the service's once-per-second fan control loop and answers IPC commands from the app. Each
 * tick beats the watchdog, refreshes process and conflict lists, lets automation choose the mode,
 * ticks the fan engine, logs alert changes, buffers history, reads usage and publishes a status
 * snapshot. IPC commands run on their own tasks. Engine ticks, overrides, procedures and config
 * application are serialised by _cycleGate, and fields read by IPC callers are guarded by
 * _statusGate. StartAsync must run first: it hands fans back to the BIOS, resolves board bindings,
 * loads and upgrades the config, builds the engine, opens history and starts the watchdog.
 * HandleAsync rejects commands until the engine exists.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using FanTray.Core.Automation;
using FanTray.Core.Config;
using FanTray.Core.Diagnostics;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Core.Monitoring;
using FanTray.Core.Updates;
using FanTray.Hardware;
using FanTray.Ipc;

namespace FanTray.Service;

/// <summary>
/// Coração do serviço: a cada segundo lê sensores e aplica a curva ativa.
/// Também é o handler dos comandos IPC (que rodam em suas próprias tasks —
/// todo acesso ao motor acontece dentro de <see cref="RunCycle"/>/<c>HandleAsync</c>,
/// um de cada vez).
/// </summary>
public sealed class ControlLoop : BackgroundService, IIpcHandler
{
    /// <summary>
    /// ApplyAutomation ignores an idle report older than this age.
    /// </summary>
    private static readonly TimeSpan IdleReportValidity = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between registry scans of installed programs. _installedCheckedAt starts at
    /// MinValue, so the first conflict check scans at once.
    /// </summary>
    private static readonly TimeSpan InstalledCheckEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// ExecuteAsync exits with code 1 after this many failed cycles in a row. Any successful cycle
    /// resets the count.
    /// </summary>
    private const int MaxConsecutiveFailures = 10;
    /// <summary>
    /// Conflicts are only checked on ticks where processes are also refreshed (tick % 5 == 0).
    /// Since 15 is a multiple of 5, conflicts are checked on ticks 0, 15, 30 and so on, while tick
    /// 10 refreshes processes only.
    /// </summary>
    private const int ConflictCheckEverySeconds = 15;
    private const int ProcessCheckEverySeconds = 5;
    private const int HistoryEverySeconds = 5;
    /// <summary>
    /// 86400 s / 5 s = 17280 records, one day at one record every 5 s.
    /// </summary>
    private const int HistoryCapacity = 24 * 60 * 60 / HistoryEverySeconds; // 24 h a 5 s

    private readonly IHardwareBackend _hardware;
    private readonly ServiceOptions _options;
    private readonly ILogger<ControlLoop> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly UpdateManager _updates;
    private readonly AutomationController _automation = new();
    /// <summary>
    /// Guards fields shared with IPC readers: _status, _processes, _conflicts, _idleReport,
    /// _automationStatus and _notices.
    /// </summary>
    private readonly object _statusGate = new();
    /// <summary>
    /// Guards engine ticks, overrides, _procedure and config saves and applies. When both locks are
    /// held, this one is always taken first.
    /// </summary>
    private readonly object _cycleGate = new();
    private readonly List<string> _notices = new();

    /// <summary>
    /// Backend used by the engine and by IPC reads. It may be the read-only decorator, while
    /// _hardware stays the raw backend used for RestoreAll and board detection.
    /// </summary>
    private IHardwareBackend _backend;
    private ConfigStore _store;
    private FanEngine _engine;
    private Watchdog _watchdog;
    private ServiceStatus _status;
    private HistoryFile _history;
    /// <summary>
    /// Last idle time the app reported, paired with the UTC time it arrived. ApplyAutomation ages
    /// it forward from that time.
    /// </summary>
    private (double Seconds, DateTimeOffset At)? _idleReport;
    private AutomationStatus _automationStatus;
    /// <summary>
    /// Key of the last matched automation rule, kept only to log when the decision changes. Null
    /// means no rule matched.
    /// </summary>
    private string _lastRuleKey;
    /// <summary>
    /// Current or most recent calibration/identify run. It is kept after it finishes so its status
    /// stays in published snapshots.
    /// </summary>
    private IManualProcedure _procedure;
    /// <summary>
    /// Ensures OnProcedureFinished runs once per procedure, whichever path notices the finish
    /// first.
    /// </summary>
    private bool _procedureReported;
    private IReadOnlyList<string> _conflicts = Array.Empty<string>();
    private IReadOnlyList<string> _processes = Array.Empty<string>();
    private IReadOnlyList<KnownConflict> _installed = Array.Empty<KnownConflict>();
    private DateTimeOffset _installedCheckedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Placeholder until StartAsync replaces it with ResolveBindings.
    /// </summary>
    private HardwareBindings _bindings = KnownBindings.AsusTufB550mPlus;
    /// <summary>
    /// Set only when the board has no known mapping. Non-null switches the defaults to the generic
    /// config and enables adding newly detected fans.
    /// </summary>
    private DiscoveredHardware _discovered;

    public ControlLoop(IHardwareBackend hardware, ServiceOptions options,
        ILogger<ControlLoop> logger, IHostApplicationLifetime lifetime, UpdateManager updates
    )
    {
        // Assigned before BuildStatus below, which reads _updates.Status.
        _updates = updates;
        _hardware = _backend = hardware;
        _options = options;
        _logger = logger;
        _lifetime = lifetime;
        // Hardware real sem --allow-write: a escrita fica trancada no decorator
        // (o simulador continua escrevendo). _hardware segue o backend cru.
        if (!options.Simulated && !options.AllowWrite)
            _backend = new ReadOnlyBackend(hardware);
        // Builds a status with no engine state, so Status is non-null before the first cycle
        // completes.
        _status = BuildStatus(null);
    }

    public event Action<ServiceStatus> StatusPublished;

    public ServiceStatus Status
    {
        // Publish replaces this reference with a new record rather than changing it, so callers
        // get a consistent snapshot.
        get { lock (_statusGate) return _status; }
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Nada de write-state do serviço anterior que tenha morrido sem cleanup
        // (queda de energia, kill -9): começamos sempre do estado da BIOS.
        _hardware.RestoreAll();

        // Must run before the store is built, because the defaults factory lambda reads
        // _discovered, which ResolveBindings sets.
        _bindings = ResolveBindings();
        _store = new ConfigStore(_options.ConfigPath,
            () => _discovered is null
                ? DefaultConfig.Create(_bindings)
                : DefaultConfig.CreateGeneric(_discovered));
        // Load reports both validation issues and where the config came from: created, recovered
        // or read from disk.
        var load = _store.Load();
        foreach (var issue in load.Issues)
            _logger.LogWarning("Configuração: {Issue}", issue);
        if (load.Origin == ConfigOrigin.RecoveredDefaults)
            Notice("A configuração estava inválida e foi substituída pelos padrões.");
        // Freshly created or recovered defaults are written out at once. TrySave only logs a
        // failure, so startup carries on with the in-memory config.
        if (load.Origin is ConfigOrigin.CreatedDefaults or ConfigOrigin.RecoveredDefaults)
            TrySave(load.Config);

        // Modo Full novo e sensores sem papel: configuração salva antes de o
        // modo/detecção existirem ganha ambos.
        if (DefaultConfig.AddMissingBuiltinModes(load.Config, _bindings))
        {
            _logger.LogInformation("Modo Full (todas as fans a 100 %) adicionado à configuração.");
            TrySave(load.Config);
        }
        if (DefaultConfig.FillMissingSensorRoles(load.Config, _bindings))
        {
            _logger.LogInformation("Sensores sem papel definido foram preenchidos ({Source}).",
                _discovered is null ? "mapeamento conhecido da placa" : "detecção automática");
            TrySave(load.Config);
        }

        // Fans detectadas que ainda não estão na config existente são adicionadas.
        var discovered = _discovered;
        if (discovered is not null)
        {
            // Returns how many detected fans were missing from the config. The file is saved only
            // when that count is positive.
            var added = DefaultConfig.AddNewFans(load.Config, discovered);
            if (added > 0)
            {
                _logger.LogInformation("{Count} fan(s) nova(s) encontrada(s) e adicionada(s) à configuração.", added);
                TrySave(load.Config);
            }
        }
        // The engine writes through _backend, so in read-only mode its writes reach the decorator
        // instead of the hardware.
        _engine = new FanEngine(_backend, load.Config);
        _logger.LogInformation(
            "FanTray {Version} iniciado. Backend: {Backend}. Configuração: {Path} ({Origin}). Modo: {Mode}.",
            Version, Describe(_backend), _options.ConfigPath, load.Origin, load.Config.ActiveModeId);
        if (!_backend.WritesEnabled)
            _logger.LogWarning("Controle DESATIVADO: o serviço só lê sensores e não altera nenhuma fan.");
        // UpdateManager is given three callbacks: current update preferences (defaults until the
        // engine exists), whether a manual procedure is still running (read under the cycle gate),
        // and the volatile emergency flag that Publish sets.
        _updates.Attach(
            () => _engine?.Config.Updates ?? new UpdatePreferences(),
            () => { lock (_cycleGate) return _procedure is { IsFinished: false }; },
            () => _emergencyOrCritical);
        // If the history file cannot be opened, history is simply disabled and the service still
        // starts.
        OpenHistory();
        // The watchdog's callback restores BIOS control on the raw hardware. ExecuteAsync calls
        // Beat on every tick.
        _watchdog = new Watchdog(() => _hardware.RestoreAll(), _logger);
        _watchdog.Start();
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // WaitForNextTickAsync throws OperationCanceledException when stoppingToken is cancelled,
        // which ends this loop.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        var consecutiveFailures = 0;
        var ticks = 0;
        var lastAlerts = new HashSet<string>();
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            // Beats before any work, so a tick whose cycle fails still counts as alive.
            _watchdog.Beat();
            // ticks is tested before it is incremented, so the first tick (0) refreshes processes
            // and checks conflicts immediately.
            if (ticks % ProcessCheckEverySeconds == 0)
                RefreshProcesses(checkConflicts: ticks % ConflictCheckEverySeconds == 0);
            ticks++;
            EngineState state;
            try
            {
                // Automation sets the rule mode before the tick so the tick uses it. Usage is read
                // before Publish so the snapshot carries this second's value.
                ApplyAutomation();
                state = RunCycle();
                consecutiveFailures = 0;
                LogAlertChanges(state, ref lastAlerts);
                RecordHistory(state);
                ReadUsage();
                Publish(state);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                consecutiveFailures++;
                _logger.LogError(ex, "Falha no ciclo do motor ({Count}/{Max}). Fans devolvidas à BIOS.", consecutiveFailures, MaxConsecutiveFailures);
                // Every failed cycle hands all fans back to the BIOS before the next attempt.
                SafeRestoreAll();
                if (consecutiveFailures >= MaxConsecutiveFailures)
                {
                    _logger.LogCritical("Falhas demais seguidas; encerrando para o Windows reiniciar o serviço.");
                    // Código de saída != 0 para a política de recuperação do SCM
                    // reiniciar o serviço.
                    Environment.ExitCode = 1;
                    _lifetime.StopApplication();
                    // Leaves the loop; StopAsync does the cleanup.
                    break;
                }
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancels ExecuteAsync and waits for it, so no cycle runs while the objects below are
        // disposed.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        _watchdog?.Dispose();
        _engine?.Dispose();
        // Runs after the watchdog and engine are disposed, so within this method it is the last
        // action on the hardware.
        SafeRestoreAll(); // devolve o controle, sempre
        _history?.Dispose();
        _logger.LogInformation("Serviço parado: RestoreAll executado, fans devolvidas à BIOS/driver.");
    }

    /// <summary>
    /// Public and never throws; a failure is only logged.
    /// </summary>
    public void SafeRestoreAll()
    {
        try { _hardware.RestoreAll(); }
        catch (Exception ex) { _logger.LogError(ex, "RestoreAll falhou."); }
    }

    // ---------- IPC ----------

    public async Task<JsonNode> HandleAsync(string command, JsonNode data, CancellationToken ct)
    {
        // The method effectively completes synchronously; awaiting a completed task only satisfies
        // the async signature.
        await Task.CompletedTask.ConfigureAwait(false); // comandos rodam na thread do IPC
        // Read once, so every branch uses the same engine. Throws until StartAsync has built it.
        var engine = _engine ?? throw new IpcCommandException("O serviço ainda está iniciando.");

        switch (command)
        {
            case IpcCommands.Ping:
                return new JsonObject { ["pong"] = true };

            case IpcCommands.GetStatus:
                return IpcProtocol.ToNode(Status);

            case IpcCommands.SetMode:
                var args = IpcProtocol.FromNode<SetModeArgs>(data) ?? throw new IpcCommandException("Informe o modo.");
                // SetActiveMode returns false for an unknown mode id, which becomes an error for
                // the caller.
                if (!engine.SetActiveMode(args.ModeId))
                    throw new IpcCommandException($"Modo \"{args.ModeId}\" não existe.");
                _logger.LogInformation("Modo alterado para {Mode}.", args.ModeId);
                // Escolher um modo manualmente pausa a automação até a próxima
                // entrada no app/jogo — senão acionaria de volta na hora.
                ApplyAutomation(manualSelection: true);
                TrySave(engine.Config);
                // Runs a cycle immediately so fans follow the new mode without waiting for the
                // timer, and the returned status already shows it.
                Publish(RunCycle());
                return IpcProtocol.ToNode(Status);

            case IpcCommands.GetConfig:
                return JsonNode.Parse(ConfigSerializer.Serialize(engine.Config));

            case IpcCommands.SaveConfig:
                if (data is null) throw new IpcCommandException("Configuração vazia.");
                AppConfig config;
                // Parse errors become IPC errors carrying the parser's message.
                try { config = ConfigSerializer.Deserialize(data.ToJsonString()).Config; }
                catch (ConfigException ex) { throw new IpcCommandException(ex.Message); }
                var issues = ConfigValidator.Validate(config);
                var errors = issues.Where(i => i.Severity == IssueSeverity.Error).ToList();
                // Only Error-severity issues reject the config. Warnings are still returned to the
                // app below.
                if (errors.Count > 0)
                    throw new IpcCommandException("Configuração inválida:\n" +
                        string.Join("\n", errors.Select(e => "• " + e.Message)));
                lock (_cycleGate)
                {
                    // Save happens before apply inside the gate: if Save throws, ApplyConfig is
                    // never reached and no tick sees a half-applied config.
                    _store.Save(config);
                    engine.ApplyConfig(config);
                }
                _logger.LogInformation("Configuração atualizada pelo aplicativo.");
                return IpcProtocol.ToNode(new SaveConfigResult(issues.Select(i => i.Message).ToList()));

            case IpcCommands.ReportIdle:
                // Snapshot com timestamp: se o app parar de reportar, a
                // automação deixa de ver "ocioso" 30 s depois.
                var idle = IpcProtocol.FromNode<IdleArgs>(data) ?? throw new IpcCommandException("Informe o tempo ocioso.");
                // Rejects NaN, infinities and negative values.
                if (!double.IsFinite(idle.Seconds) || idle.Seconds < 0)
                    throw new IpcCommandException("Tempo ocioso inválido.");
                lock (_statusGate)
                    _idleReport = (idle.Seconds, DateTimeOffset.UtcNow);
                return null;

            case IpcCommands.GetHistory:
                // Defaults to the last 60 minutes and 600 points when no window is sent.
                var window = IpcProtocol.FromNode<HistoryArgs>(data) ?? new HistoryArgs(60, 600);
                var history = _history ?? throw new IpcCommandException("O histórico não está disponível (veja o log do serviço).");
                // Minutes are clamped to 1..1440 and points to 10..2000. A request of 0 minutes
                // and 5000 points becomes 1 minute and 2000 points.
                var minutes = Math.Clamp(window.Minutes, 1, 60 * 24);
                var toTime = DateTimeOffset.UtcNow;
                var slice = history.Query(toTime.AddMinutes(-minutes), toTime, Math.Clamp(window.MaxPoints, 10, 2000));
                return IpcProtocol.ToNode(slice);

            case IpcCommands.GetDefaultCurve:
                var curveArgs = IpcProtocol.FromNode<CurveArgs>(data) ?? throw new IpcCommandException("Informe o modo e o grupo.");
                if (!DefaultModes.All.Contains(curveArgs.ModeId))
                    throw new IpcCommandException("Este modo não tem um padrão de fábrica.");
                // The curve is rebuilt from the built-in defaults for the current bindings, not
                // taken from the user's saved config.
                var defaultMode = DefaultConfig.CreateMode(curveArgs.ModeId, _bindings);
                if (!defaultMode.Curves.TryGetValue(curveArgs.GroupId, out var defaultCurve))
                    throw new IpcCommandException("Este grupo não tem curva padrão (grupo criado pelo usuário).");
                // Uses the config serializer's options so the curve has the same JSON shape as in
                // GetConfig.
                return JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(defaultCurve, ConfigSerializer.Options));

            case IpcCommands.ListSensors:
                return IpcProtocol.ToNode(_backend.ListSensors());

            case IpcCommands.ReadSensors:
                // Dentro do gate: uma task do IPC nunca lê o backend em paralelo
                // com o ciclo.
                lock (_cycleGate)
                    return IpcProtocol.ToNode(_backend.ListSensors().Select(s => new SensorReading(
                        s.Id, s.Name, s.Kind, s.Source, s.HardwareName,
                        s.Kind switch
                        {
                            SensorKind.Temperature => _backend.ReadTemperature(s.Id),
                            SensorKind.Fan => _backend.ReadRpm(s.Id),
                            _ => _backend.ReadDuty(s.Id),
                        })).ToList());

            case IpcCommands.StartCalibration:
            case IpcCommands.Identify:
                var deviceArgs = IpcProtocol.FromNode<DeviceArgs>(data) ?? throw new IpcCommandException("Informe o dispositivo.");
                // A resposta traz a execução recém-criada, mesmo que ela termine no primeiro ciclo.
                return IpcProtocol.ToNode(Status with { Procedure = StartProcedure(command, deviceArgs.DeviceId, engine).Status });

            case IpcCommands.CancelProcedure:
                IManualProcedure procToCancel;
                lock (_cycleGate)
                    procToCancel = _procedure is { IsFinished: false } p ? p : null;
                procToCancel?.Cancel("Cancelada pelo usuário.");
                Publish(RunCycle()); // devolve as fans à curva já
                return IpcProtocol.ToNode(Status);

            case IpcCommands.CheckUpdate:
                _updates.RequestCheck();
                // A resposta do comando inclui o estado atual da checagem.
                return IpcProtocol.ToNode(Status with { Update = _updates.Status });

            case IpcCommands.InstallUpdate:
                _updates.RequestInstall();
                return IpcProtocol.ToNode(Status with { Update = _updates.Status });

            case IpcCommands.GetDiagnostics:
                // Describes the inner backend, so the report shows the real hardware rather than
                // the read-only wrapper.
                var described = _backend is ReadOnlyBackend ro ? ro.Inner : _backend;
                var report = DiagnosticReport.Generate(described,
                    ConflictDetector.DetectRunning(), includeRaw: false);
                return IpcProtocol.ToNode(new DiagnosticsResult(report));

            default:
                throw new IpcCommandException($"Comando desconhecido: \"{command}\".");
        }
    }

    /// <summary>
    /// The whole cycle runs under _cycleGate. Overrides come from the running procedure, otherwise
    /// from the last procedure if there is one, otherwise they are empty. After the tick, a running
    /// procedure observes the resulting state; if that finishes it, its overrides are cleared and
    /// the finish is handled. The else branch handles a procedure that finished between ticks, for
    /// example one cancelled over IPC, exactly once.
    /// </summary>
    private EngineState RunCycle()
    {
        lock (_cycleGate)
        {
            var engine = _engine;
            IManualProcedure proc = _procedure is { IsFinished: false } p ? p : null;
            engine.SetOverrides(proc?.Overrides ?? _procedure?.Overrides ?? new Dictionary<string, float>());
            var state = engine.Tick();
            if (proc is not null)
            {
                proc.Observe(state);
                if (proc.IsFinished)
                {
                    engine.SetOverrides(new Dictionary<string, float>());
                    OnProcedureFinished(proc, engine);
                }
            }
            else if (_procedure is { IsFinished: true } finished && !_procedureReported)
                OnProcedureFinished(finished, engine);
            return state;
        }
    }

    /// <summary>
    /// Checks done before taking the lock: writes must be enabled, and the device's control must be
    /// writable. An unknown device or an unlisted control passes this check and is left for
    /// TryCreate to reject. Inside the gate only one unfinished procedure is allowed. TryCreate
    /// returns null with an error message, which becomes the IPC error.
    /// </summary>
    private IManualProcedure StartProcedure(string command, string deviceId, FanEngine engine)
    {
        if (!_backend.WritesEnabled)
            throw new IpcCommandException("O serviço está em somente leitura: não dá para mexer nas fans. Instale com -AllowWrite.");
        // Só calibra/identifica fan cujo controle aceita escrita.
        var controlId = engine.Config.FindDevice(deviceId)?.ControlId;
        if (controlId is not null)
        {
            var probe = _backend.ListSensors().FirstOrDefault(s => s.Id == controlId);
            if (probe is not null && !probe.CanWrite)
                throw new IpcCommandException("O driver/placa não aceita controle por software nesta fan: não dá para calibrar nem identificar.");
        }
        lock (_cycleGate)
        {
            if (_procedure is { IsFinished: false } existing)
                throw new IpcCommandException(
                    "Já há uma " + (existing.Kind == ProcedureKind.Calibration ? "calibração" : "identificação") + " em andamento.");
            string error;
            IManualProcedure proc = command == IpcCommands.StartCalibration
                ? CalibrationRun.TryCreate(engine.Config, deviceId, out error)
                : IdentifyRun.TryCreate(engine.Config, deviceId, out error);
            _procedure = proc ?? throw new IpcCommandException(error);
            // Reset so that the new run's completion is handled.
            _procedureReported = false;
            _logger.LogInformation("{Kind} iniciada: {Device}.",
                proc.Kind == ProcedureKind.Calibration ? "Calibração" : "Identificação", deviceId);
            return proc;
        }
    }

    private static string KindLabel(ProcedureKind kind) =>
        kind == ProcedureKind.Calibration ? "Calibração" : "Identificação";

    /// <summary>
    /// Called from RunCycle under _cycleGate. The procedure is marked reported first, so it is
    /// handled once. Failed runs are only logged. A successful run with a calibration result gets a
    /// copy of the config (made by a serialize/deserialize round trip, so the engine's live config
    /// is not modified in place), stores the result on the device, then saves and applies it.
    /// Nothing is saved if the device is no longer in the config.
    /// </summary>
    private void OnProcedureFinished(IManualProcedure proc, FanEngine engine)
    {
        _procedureReported = true;
        var status = proc.Status;
        if (!status.Succeeded)
        {
            _logger.LogWarning("{Kind} de {Device} não concluída: {Error}", KindLabel(proc.Kind), proc.DeviceId, status.Error);
            return;
        }
        _logger.LogInformation("{Kind} de {Device} concluída. {Message}", KindLabel(proc.Kind), proc.DeviceId, status.Message);
        if (status.Result is not { } calibration)
            return;

        // Salva a curva medida no device e recarrega o motor.
        var config = ConfigSerializer.Deserialize(ConfigSerializer.Serialize(engine.Config)).Config;
        var target = config.FindDevice(proc.DeviceId);
        if (target is null)
            return;
        target.Calibration = calibration;
        TrySave(config);
        engine.ApplyConfig(config);
    }

    /// <summary>
    /// Keeps only the text before '+': an informational version "X+Y" becomes "X". Falls back to
    /// "?" when the attribute is missing.
    /// </summary>
    private static string Version =>
        typeof(ControlLoop).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "?";

    /// <summary>
    /// Escolhe o mapeamento da placa: modo simulado usa o mapeamento simulado;
    /// placa conhecida usa o seu mapeamento; placa desconhecida cai em detecção
    /// automática (fans + sensores).
    /// </summary>
    private HardwareBindings ResolveBindings()
    {
        // Simulation with SimulateUnknownBoard falls through to the discovery path below.
        if (_options.Simulated && !_options.SimulateUnknownBoard)
            return KnownBindings.Simulated;
        // The board name is read from the raw backend only when it is an LhmBackend. Under
        // simulation a fixed label is used for the log, and the known-board lookup is skipped.
        var board = _options.Simulated ? "Placa simulada sem mapeamento" : (_hardware as LhmBackend)?.MotherboardName;
        if (!_options.Simulated && KnownBindings.ForMotherboard(board) is { } bindings)
            return bindings;

        // Discovery works on the raw sensor list. The result is stored because it selects the
        // generic defaults and AddNewFans in StartAsync.
        var discovered = HardwareDiscovery.Discover(_hardware.ListSensors());
        _discovered = discovered;
        _logger.LogInformation(
            "Placa-mãe \"{Board}\" sem mapeamento pronto: detecção automática. CPU {Cpu}, GPU {Gpu}, {Boards} fan(s) da placa, {Gpus} fan(s) da GPU.",
            board ?? "desconhecida", discovered.CpuTemperatureId ?? "—", discovered.GpuTemperatureId ?? "—",
            discovered.MotherboardFans.Count(), discovered.GpuFans.Count());
        if (discovered.CpuTemperatureId is null)
            Notice("Nenhuma temperatura da CPU foi encontrada: confira se o driver PawnIO está instalado e escolha o sensor em Configurações.");
        return discovered.ToBindings();
    }

    /// <summary>
    /// Process names are stored on every call. The conflict list combines running matches with
    /// installed matches that are not already running, and only entries new since the previous list
    /// are logged. Any failure is logged at debug level and leaves the previous lists in place.
    /// </summary>
    private void RefreshProcesses(bool checkConflicts)
    {
        try
        {
            var names = RunningProcesses.Names();
            lock (_statusGate) _processes = names;
            if (!checkConflicts) return;

            var running = ConflictRules.Match(names);

            // Instalados muda raramente e catalogar o registro não é barato.
            if (DateTimeOffset.UtcNow - _installedCheckedAt > InstalledCheckEvery)
            {
                // The timestamp is updated before the scan, so a failing scan is retried only
                // after the next interval, keeping the previous _installed meanwhile.
                _installedCheckedAt = DateTimeOffset.UtcNow;
                try { _installed = ConflictRules.MatchInstalled(InstalledPrograms.DisplayNames()); }
                catch (Exception ex) { _logger.LogDebug(ex, "Falha ao ler os programas instalados."); }
            }

            var conflicts = running.Select(c => c.DisplayName + " está aberto — " + c.Reason +
                    ". O FanTray retoma as fans quando ele mexe, mas feche-o ou desative o controle de fans nele para evitar a disputa.")
                .Concat(_installed.Where(i => !running.Contains(i)).Select(c =>
                    $"Possível conflito: {c.DisplayName} está instalado ({c.Reason}). "
                    + "Se ele abrir com o Windows, desative o controle de fans nele ou desinstale."))
                .ToList();
            if (!conflicts.SequenceEqual(_conflicts))
                foreach (var added in conflicts.Except(_conflicts))
                    _logger.LogWarning("Conflito: {Conflict}", added);
            lock (_statusGate) _conflicts = conflicts;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Falha ao listar os programas abertos."); }
    }

    /// <summary>Uso do último ciclo (capturado fora do gate do motor).</summary>
    private void ReadUsage()
    {
        try
        {
            // Stored for the next BuildStatus. Set to null on failure so an old reading is not
            // published as current.
            _usage = _backend.ReadUsage();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _usage = null;
            _logger.LogDebug(ex, "Leitura de uso falhou.");
        }
    }

    /// <summary>
    /// Avalia a automação (app/jogo/ociosidade) e troca o modo do motor:
    /// regra casada vence a escolha manual; sem regra, volta a ela. Roda no
    /// ciclo de 1 s, com o ciclo travado.
    /// </summary>
    private void ApplyAutomation(bool manualSelection = false)
    {
        // Runs on every tick, and from SetMode with manualSelection set. Inputs are copied under
        // the status gate, nested inside the cycle gate. The idle estimate is the reported seconds
        // plus the time since the report: 120 s reported 10 s ago gives 130 s, while a report 40 s
        // old gives no idle value at all.
        var engine = _engine;
        lock (_cycleGate)
        {
            IReadOnlyList<string> processes;
            TimeSpan? idle = null;
            lock (_statusGate)
            {
                processes = _processes;
                if (_idleReport is (var seconds, var at) && DateTimeOffset.UtcNow - at < IdleReportValidity)
                    idle = TimeSpan.FromSeconds(seconds) + (DateTimeOffset.UtcNow - at);
            }
            if (manualSelection)
                _automation.OnManualSelection();
            var decision = _automation.Evaluate(engine.Config, new AutomationInputs(DateTime.Now, processes, idle));

            // A null rule mode means no rule matched, which leaves the engine on the manual mode.
            engine.SetRuleMode(decision.Rule?.ModeId);

            // Log só na troca de decisão — o ciclo roda a cada segundo.
            var key = decision.Rule?.Key;
            if (key != _lastRuleKey)
            {
                if (decision.Rule is { } rule)
                    _logger.LogInformation("Automação: modo {Mode} ({Reason}).", rule.ModeId, rule.Reason);
                else if (decision.PausedReason is not null)
                    _logger.LogInformation("Automação: {Paused}.", decision.PausedReason);
                else
                    _logger.LogInformation("Automação: nenhuma regra ativa, de volta ao modo escolhido ({Mode}).", engine.ManualModeId);
                _lastRuleKey = key;
            }

            // Records both the manual mode and the rule mode, with IdleKnown showing whether a
            // fresh idle report existed.
            lock (_statusGate)
                _automationStatus = new AutomationStatus(engine.ManualModeId, decision.Rule?.ModeId,
                    decision.Rule?.Reason, decision.PausedReason, IdleKnown: idle.HasValue);
        }
    }

    // ---------- Histórico (SSD wear guard: buffer + append a cada 5 s) ----------

    private void OpenHistory()
    {
        // The history file sits in the config's directory. Simulation uses its own file.
        var path = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(_options.ConfigPath)),
            _options.Simulated ? "history-sim.bin" : "history.bin");
        try
        {
            _history = HistoryFile.Open(path, HistoryCapacity);
            _logger.LogInformation("Histórico: {Path} ({Count} registros).", path, Math.Min(_history.Count, HistoryCapacity));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Histórico desativado: não foi possível abrir {Path}.", path);
        }
    }

    /// <summary>
    /// Every state feeds the accumulator. A record is written when at least 5 s have passed since
    /// the last write and the accumulator holds data. Because _lastHistoryWrite starts at MinValue,
    /// the first state writes at once; then t=0 writes, t=1..4 only accumulate, and t=5 writes. An
    /// IOException disposes the file and disables history for the rest of the run, so GetHistory
    /// then reports it unavailable.
    /// </summary>
    private void RecordHistory(EngineState state)
    {
        var history = _history;
        if (history is null)
            return;
        // Valores entram no acumulador a cada segundo; só vira registro a
        // cada 5 s e se houver alguma coisa acumulada.
        _historyAccumulator.Add(HistoryKeys.From(state));

        if (state.Timestamp - _lastHistoryWrite < TimeSpan.FromSeconds(HistoryEverySeconds)
            || _historyAccumulator.IsEmpty)
            return;
        _lastHistoryWrite = state.Timestamp;

        try { history.Append(state.Timestamp, _historyAccumulator.Take()); }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Falha ao gravar o histórico; histórico desativado.");
            history.Dispose();
            _history = null;
        }
    }

    private readonly HistoryAccumulator _historyAccumulator = new();

    private DateTimeOffset _lastHistoryWrite = DateTimeOffset.MinValue;

    /// <summary>
    /// Último uso lido no loop de 1 s, fora do gate do motor.
    /// </summary>
    private SystemUsage _usage;

    // ---------- helpers ----------

    private void LogAlertChanges(EngineState state, ref HashSet<string> last)
    {
        var previous = last;
        var current = state.Alerts.Select(a => a.Message).ToHashSet();
        foreach (var alert in state.Alerts.Where(a => !previous.Contains(a.Message)))
        {
            if (alert.Severity == AlertSeverity.Critical)
                _logger.LogCritical("ALERTA: {Message}", alert.Message);
            else
                _logger.LogWarning("Alerta: {Message}", alert.Message);
        }
        foreach (var gone in previous.Except(current))
            _logger.LogInformation("Resolvido: {Message}", gone);
        last = current;
    }

    // Lido pelo gerenciador de atualizações sem tocar no lock do ciclo.
    private volatile bool _emergencyOrCritical;

    /// <summary>
    /// The flag is set before the snapshot. The event is raised outside the lock, so handlers never
    /// run while holding _statusGate.
    /// </summary>
    private void Publish(EngineState state)
    {
        // Emergência ativa ou algum alerta do engine com severidade Critical.
        _emergencyOrCritical = state.EmergencyActive
            || state.Alerts.Any(a => a.Severity == AlertSeverity.Critical);

        ServiceStatus snapshot;
        lock (_statusGate)
            snapshot = _status = BuildStatus(state);
        StatusPublished?.Invoke(snapshot);
    }

    /// <summary>
    /// Also called with null from the constructor. Monitor locks are reentrant, so Publish can call
    /// this while already holding _statusGate. Notices are copied into an array so later notices do
    /// not change snapshots already published.
    /// </summary>
    private ServiceStatus BuildStatus(EngineState state)
    {
        lock (_statusGate)
            return new ServiceStatus(state, _options.Simulated, _backend.WritesEnabled, Describe(_backend),
                _conflicts, _notices.ToArray(), Version, _procedure?.Status, _automationStatus, _usage, _updates.Status);
    }

    /// <summary>
    /// Notices are never removed, so each one appears in every later status.
    /// </summary>
    private void Notice(string message)
    {
        _logger.LogWarning("{Notice}", message);
        lock (_statusGate) _notices.Add(message);
    }

    /// <summary>
    /// A failed save is only logged. Callers still apply the config in memory, so the running state
    /// can differ from the file.
    /// </summary>
    private void TrySave(AppConfig config)
    {
        try { _store.Save(config); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Não foi possível salvar a configuração em {Path}.", _options.ConfigPath);
        }
    }

    /// <summary>
    /// Uses the backend's own description when it provides one, otherwise its type name.
    /// </summary>
    private static string Describe(IHardwareBackend backend) =>
        (backend as IDiagnosticsProvider)?.BackendDescription ?? backend.GetType().Name;
}
