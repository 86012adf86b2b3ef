/*
 * Builds the service by hand from its parts. UpdateManager and ControlLoop share one
 * ServiceOptions with writes disallowed. ControlLoop runs on a SimulatedBackend and acts as the
 * handler of an IpcServer, and each StatusPublished is broadcast while a client is connected. A
 * test calls StartAsync once, which starts the loop, then the server task, then connects the
 * single client; DisposeAsync unwinds in reverse. The tests then act through the client and check
 * its answers, the config and history files in the instance folder, and the statuses awaited with
 * NextStatus.
 */
using System.Text.Json.Nodes;
using FanTray.Core.Config;
using FanTray.Core.Engine;
using FanTray.Core.Updates;
using FanTray.Hardware;
using FanTray.Ipc;
using FanTray.Service;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace FanTray.Tests;

/// <summary>
/// The service as Program joins it: ControlLoop on the simulator with an UpdateManager, as the
/// handler of an IpcServer (on a pipe of the test's own) that broadcasts its status.
/// </summary>
public class ServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Its tokens never fire and StopApplication does nothing, so nothing the loop does through
    /// this lifetime can end the test host.
    /// </summary>
    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => default;
        public CancellationToken ApplicationStopping => default;
        public CancellationToken ApplicationStopped => default;
        public void StopApplication() { }
    }

    /// <summary>
    /// Folder and pipe name are unique to each instance, so tests never share a config file or a
    /// pipe.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fantray-service").FullName;
    private readonly string _pipe = "fantray-service-" + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// These stay null until StartAsync. DisposeAsync checks each one, so a test that never starts
    /// the service still cleans up.
    /// </summary>
    private ControlLoop? _loop;
    private UpdateManager? _updates;
    private IpcClient? _client;
    /// <summary>
    /// This stays a completed task until StartAsync replaces it, so the wait in DisposeAsync
    /// returns at once when no server ran.
    /// </summary>
    private Task _server = Task.CompletedTask;
    private string ConfigPath => Path.Combine(_dir, "config.json");

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Teardown order: close the client, cancel the token shared by loop and server, stop the
        // loop, wait up to 10 s for the server, and only then dispose the updater. The folder the
        // loop writes into is deleted last.
        if (_client is not null) await _client.DisposeAsync();
        _cts.Cancel();
        if (_loop is not null) await _loop.StopAsync(CancellationToken.None);
        await _server.WaitAsync(TimeSpan.FromSeconds(10));
        _updates?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<IpcClient> StartAsync(bool simulated = true, bool unknownBoard = false)
    {
        // AllowWrite is false for every test. On the simulator control stays enabled (see the mode
        // test), while simulated:false gives the read-only status checked below.
        var options = new ServiceOptions(simulated, AllowWrite: false, ConfigPath, unknownBoard);
        _updates = new UpdateManager(options, NullLogger<UpdateManager>.Instance);
        // The backend is always SimulatedBackend; simulated:false changes only the options, so the
        // read-only test still runs on simulated sensors.
        _loop = new ControlLoop(new SimulatedBackend(), options, NullLogger<ControlLoop>.Instance, new Lifetime(), _updates);
        var server = new IpcServer(_pipe, _loop);
        _loop.StatusPublished += s =>
        {
            // The broadcast task is discarded, so the publishing loop never waits for clients;
            // with no connection nothing is serialized.
            if (server.ConnectionCount > 0) _ = server.BroadcastAsync(IpcEvents.Status, IpcProtocol.ToNode(s));
        };
        // The loop is started and awaited before the server task begins accepting connections.
        await _loop.StartAsync(_cts.Token);
        _server = Task.Run(() => server.RunAsync(_cts.Token));
        // Kept in _client so DisposeAsync closes it.
        return _client = await IpcClient.ConnectAsync(_pipe, TimeSpan.FromSeconds(10));
    }

    private static JsonNode? Node<T>(T value) => IpcProtocol.ToNode(value);

    /// <summary>The first broadcast status that satisfies <paramref name="until"/>.</summary>
    private static async Task<ServiceStatus> NextStatus(IpcClient client, Func<ServiceStatus, bool> until, int seconds = 20)
    {
        // RunContinuationsAsynchronously keeps the test code from resuming inline inside the
        // client's event callback.
        var seen = new TaskCompletionSource<ServiceStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        void On(string name, JsonNode? data)
        {
            // Statuses that fail the predicate, or that do not deserialize, are ignored and
            // waiting continues.
            if (name == IpcEvents.Status && IpcProtocol.FromNode<ServiceStatus>(data) is { } s && until(s)) seen.TrySetResult(s);
        }
        // The handler is attached before SubscribeAsync so a status broadcast right after
        // subscribing cannot be missed. It is removed in finally whether a status arrived or the
        // wait hit its TimeoutException.
        client.EventReceived += On;
        try
        {
            await client.SubscribeAsync();
            return await seen.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
        }
        finally { client.EventReceived -= On; }
    }

    [Fact]
    public async Task Loop_creates_the_config_and_records_the_history()
    {
        var client = await StartAsync();

        var status = await NextStatus(client, s => s.Engine is not null);

        // The factory throws, so any load that needed defaults would fail; origin File means the
        // loop has already saved a config.
        Assert.Equal(ConfigOrigin.File, new ConfigStore(ConfigPath, () => throw new InvalidOperationException()).Load().Origin);
        // A non-empty history file for the simulated backend must exist in the same folder.
        Assert.True(new FileInfo(Path.Combine(_dir, "history-sim.bin")).Length > 0);
        // Engine is non-null by the predicate, so Groups is read without a check; the first status
        // must carry no group override.
        Assert.All(status.Engine.Groups, g => Assert.Null(g.Override));
    }

    [Fact]
    public async Task Broken_config_is_replaced_by_the_defaults_with_the_notice()
    {
        // The config is unparseable before start. The loop must replace it on disk with defaults
        // that have modes, and report the notice in its status.
        File.WriteAllText(ConfigPath, "{ quebrado");

        var status = await NextStatus(await StartAsync(), s => s.Engine is not null);

        Assert.Contains("A configuração estava inválida e foi substituída pelos padrões.", status.Notices);
        Assert.NotEmpty(ConfigSerializer.Deserialize(File.ReadAllText(ConfigPath)).Config.Modes);
    }

    [Fact]
    public async Task Unknown_board_builds_its_config_from_discovery()
    {
        // With unknownBoard the devices come from discovery: the fourth motherboard fan becomes
        // fan4 on cha_fan2, and the engine raises NeedsIdentification.
        var client = await StartAsync(unknownBoard: true);

        var status = await NextStatus(client, s => s.Engine is not null);

        var config = ConfigSerializer.Deserialize(File.ReadAllText(ConfigPath)).Config;
        Assert.Contains(config.Devices, d => d.Id == "fan4" && d.ControlId == "/sim/mb/control/cha_fan2");
        Assert.Contains(status.Engine.Alerts, a => a.Code == AlertCode.NeedsIdentification);
    }

    [Fact]
    public async Task Real_hardware_without_allow_write_is_read_only()
    {
        var client = await StartAsync(simulated: false);

        // GetStatusAsync asks directly and does not wait for a broadcast.
        var status = await client.GetStatusAsync();

        Assert.False(status!.ControlEnabled);
        // Read-only shows up three ways: ControlEnabled is false, the backend label ends with the
        // forced read-only suffix, and Identify is refused.
        Assert.EndsWith("(forçado somente leitura)", status.Backend);
        var refused = await Assert.ThrowsAsync<IpcCommandException>(
            () => client.RequestAsync(IpcCommands.Identify, Node(new DeviceArgs("fan1"))));
        Assert.StartsWith("O serviço está em somente leitura", refused.Message);
    }

    [Fact]
    public async Task Every_command_answers()
    {
        var client = await StartAsync();
        (string Command, JsonNode? Data)[] requests =
        [
            (IpcCommands.Ping, null), (IpcCommands.GetStatus, null), (IpcCommands.SetMode, Node(new SetModeArgs("normal"))),
            (IpcCommands.GetConfig, null), (IpcCommands.GetHistory, Node(new HistoryArgs(5))),
            (IpcCommands.GetDefaultCurve, Node(new CurveArgs("silent", "radiator"))), (IpcCommands.ListSensors, null),
            (IpcCommands.ReadSensors, null), (IpcCommands.GetDiagnostics, null), (IpcCommands.CancelProcedure, null),
        ];

        // Each of these commands must answer with a non-null node; ReportIdle below is the one
        // that answers null.
        foreach (var (command, data) in requests)
            Assert.NotNull(await client.RequestAsync(command, data));
        Assert.Null(await client.RequestAsync(IpcCommands.ReportIdle, Node(new IdleArgs(12))));
        var check = await client.RequestAsync<ServiceStatus>(IpcCommands.CheckUpdate);
        // The answer comes while the requested check is still running, so the phase is Checking
        // rather than a result.
        Assert.Equal(UpdatePhase.Checking, check!.Update!.Phase);
    }

    [Fact]
    public async Task Status_and_mode_follow_the_curves_of_the_chosen_mode()
    {
        var client = await StartAsync();

        // SetModeAsync returns the status after the switch, so the two replies can be compared
        // directly.
        var silent = await client.SetModeAsync("silent");
        var turbo = await client.SetModeAsync("turbo");
        var status = await client.GetStatusAsync();

        Assert.True(status!.Simulated && status.ControlEnabled);
        Assert.Equal("turbo", status.Engine.ActiveModeId);
        float Radiator(ServiceStatus s) => s.Engine.Groups.Single(g => g.GroupId == "radiator").TargetDuty;
        // Turbo must give the radiator group a higher target duty than silent, and the last mode
        // chosen is the one persisted to config.json.
        Assert.True(Radiator(turbo!) > Radiator(silent!));
        Assert.Equal("turbo", ConfigSerializer.Deserialize(File.ReadAllText(ConfigPath)).Config.ActiveModeId);
    }

    [Fact]
    public async Task Config_import_is_validated_saved_and_applied()
    {
        var client = await StartAsync();
        // GetConfig answers with a JSON node. It is turned into text and parsed with
        // ConfigSerializer to get a typed config to edit.
        var config = ConfigSerializer.Deserialize((await client.RequestAsync(IpcCommands.GetConfig))!.ToJsonString()).Config;
        config.Devices.Single(d => d.Id == "rear").Name = "Exaustao importada";

        // The edited config goes back as a parsed node. Afterwards both the file on disk and the
        // next GetConfig must contain the new name.
        var result = await client.RequestAsync<SaveConfigResult>(IpcCommands.SaveConfig,
            JsonNode.Parse(ConfigSerializer.Serialize(config)));

        Assert.NotNull(result);
        Assert.Contains("Exaustao importada", File.ReadAllText(ConfigPath));
        Assert.Contains("Exaustao importada", (await client.RequestAsync(IpcCommands.GetConfig))!.ToJsonString());
    }

    [Fact]
    public async Task Diagnostics_describe_the_simulator()
    {
        var client = await StartAsync();

        var diagnostics = await client.RequestAsync<DiagnosticsResult>(IpcCommands.GetDiagnostics);

        // The report names the simulated backend with its command-line switch and counts five
        // temperatures, as in the one-shot diagnostics.
        Assert.Contains("Simulador (--simulated)", diagnostics!.Report);
        Assert.Contains("Temperaturas (5)", diagnostics.Report);
    }

    [Fact]
    public async Task Watch_receives_a_status_every_second()
    {
        var client = await StartAsync();

        var first = await NextStatus(client, s => s.Engine is not null);
        // The second wait needs a strictly later timestamp, so the same status seen twice cannot
        // satisfy it.
        var next = await NextStatus(client, s => s.Engine?.Timestamp > first.Engine.Timestamp);

        // The 0.5 to 5 s range accepts timing jitter around the one-second period while still
        // failing if the broadcasts stop or flood.
        Assert.InRange(next.Engine.Timestamp - first.Engine.Timestamp, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Calibration_starts_and_a_cancel_returns_the_fan_without_saving()
    {
        // Uma calibração inteira leva ~2 min no simulador: o salvamento da tabela ficou na prova manual.
        var client = await StartAsync();

        // The cancel is sent immediately after the start, so the calibration is interrupted long
        // before it could save a table.
        var started = await client.RequestAsync<ServiceStatus>(IpcCommands.StartCalibration, Node(new DeviceArgs("rear")));
        var cancelled = await client.RequestAsync<ServiceStatus>(IpcCommands.CancelProcedure);

        // A resposta já traz a execução recém-criada, ainda não terminada.
        Assert.Equal(("rear", ProcedureKind.Calibration, false), (started!.Procedure!.DeviceId, started.Procedure.Kind, started.Procedure.Finished));
        Assert.True(cancelled!.Procedure!.Finished);
        Assert.False(cancelled.Procedure.Succeeded);
        // Cancelling must leave the rear fan's saved DutyRpmTable empty.
        Assert.Empty(ConfigSerializer.Deserialize(File.ReadAllText(ConfigPath)).Config.FindDevice("rear")!.Calibration.DutyRpmTable);
    }

    [Fact]
    public async Task Identify_runs_to_the_end()
    {
        var client = await StartAsync();

        // The answer is ignored; completion is detected from a broadcast status whose Procedure is
        // finished.
        await client.RequestAsync(IpcCommands.Identify, Node(new DeviceArgs("rear")));
        var done = await NextStatus(client, s => s.Procedure is { Finished: true });

        Assert.Equal(ProcedureKind.Identify, done.Procedure!.Kind);
        Assert.True(done.Procedure.Succeeded);
    }

    [Fact]
    public async Task Client_without_a_service_says_so()
    {
        // Nothing is started here, so ClientCli finds no service; the test expects exit code 3.
        Assert.Equal(3, await ClientCli.RunAsync(["status"], simulated: false));
    }

    [Fact]
    public async Task Bad_arguments_and_refused_commands_come_back_as_their_errors()
    {
        var client = await StartAsync();
        (string Command, JsonNode? Data, string Error)[] cases =
        [
            (IpcCommands.SetMode, Node(new SetModeArgs("nenhum")), "Modo \"nenhum\" não existe."),
            (IpcCommands.SetMode, null, "Informe o modo."),
            (IpcCommands.SaveConfig, null, "Configuração vazia."),
            (IpcCommands.SaveConfig, new JsonObject { ["version"] = 1, ["modes"] = new JsonArray() }, "Nenhum modo configurado"),
            (IpcCommands.ReportIdle, Node(new IdleArgs(-1)), "Tempo ocioso inválido."),
            (IpcCommands.GetDefaultCurve, Node(new CurveArgs("silent", "minha")), "Este grupo não tem curva padrão"),
            (IpcCommands.GetDefaultCurve, Node(new CurveArgs("meu", "radiator")), "Este modo não tem um padrão de fábrica."),
            (IpcCommands.StartCalibration, Node(new DeviceArgs("pump")), "A bomba não é calibrada"),
            (IpcCommands.Identify, Node(new DeviceArgs("nada")), "Dispositivo \"nada\" não existe."),
            ("naoExiste", null, "Comando desconhecido: \"naoExiste\"."),
        ];
        // Assert.Contains on the message means each expected text may be only a fragment of the
        // full error.
        foreach (var (command, data, error) in cases)
            Assert.Contains(error, (await Assert.ThrowsAsync<IpcCommandException>(() => client.RequestAsync(command, data))).Message);

        // Com uma identificação correndo: outro procedimento e a instalação são recusados.
        await client.RequestAsync(IpcCommands.Identify, Node(new DeviceArgs("rear")));
        var second = await Assert.ThrowsAsync<IpcCommandException>(
            () => client.RequestAsync(IpcCommands.StartCalibration, Node(new DeviceArgs("front"))));
        Assert.Equal("Já há uma identificação em andamento.", second.Message);
        var install = await Assert.ThrowsAsync<IpcCommandException>(() => client.RequestAsync(IpcCommands.InstallUpdate));
        Assert.StartsWith("Termine a calibração", install.Message);
    }
}
