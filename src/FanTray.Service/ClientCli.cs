/*
 * Runs a one-shot diagnostic client against the service's named pipe. RunAsync connects, picks an
 * action from the first argument and turns the outcome into a process exit code: 0 for success, 1
 * for usage, 3 when no service answers and 4 for a command error or a failed procedure. The watch,
 * calibrate/identify and update actions keep the connection open, either through status events or
 * by polling, until a final state, a disconnect or Ctrl+C. Print renders a status either as a full
 * report or as the single line that watch uses.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using FanTray.Core.Config;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.Service;

/// <summary>
/// Modo auxiliar de testes: conecta ao serviço e executa um comando/evento de diagnóstico.
/// Uso:
///   FanTray.Service --client status
///   FanTray.Service --client mode &lt;silent|standard|normal|turbo|custom&gt;
///   FanTray.Service --client config | diagnostics | watch
/// </summary>
public static class ClientCli
{
    /// <summary>Retorna o código de saída do processo.</summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, bool simulated)
    {
        // The command is lowercased, so "STATUS" works, but the sub-arguments of config and update
        // are later compared case-sensitively.
        var command = args.Count > 0 ? args[0].ToLowerInvariant() : "status";
        // The pipe name depends on the simulated flag, so a client started without --simulated
        // cannot reach a simulated service.
        var pipeName = IpcProtocol.PipeName(simulated);

        IpcClient? client;
        try
        {
            // Only a TimeoutException after 3 seconds is turned into exit code 3; any other
            // connection failure propagates out of RunAsync.
            client = await IpcClient.ConnectAsync(pipeName, TimeSpan.FromSeconds(3));
        }
        catch (TimeoutException)
        {
            Console.Error.WriteLine($"Serviço FanTray não encontrado (pipe \"{pipeName}\"). Ele está rodando?" + (simulated ? "" : " Para o simulado use --simulated."));
            return 3;
        }

        // Disposes the client on every return path after connecting, including the event-driven
        // cases that wait on a TaskCompletionSource.
        await using var connection = client;

        try
        {
            switch (command)
            {
                case "status":
                {
                    var status = await client.GetStatusAsync();
                    Print(status);
                    return 0;
                }
                case "mode":
                {
                    // A mode with no name falls through to the usage text and exit code 1.
                    if (args.Count <= 1) goto default;
                    var status = await client.SetModeAsync(args[1]);
                    Print(status);
                    return 0;
                }
                case "config":
                {
                    // "config import <path>" reads the file and re-serializes only its Config part
                    // before sending it, so nothing else Deserialize returns reaches the service.
                    if (args.Count > 2 && args[1] == "import")
                    {
                        // Envia o arquivo ao serviço, que valida e aplica a configuração.
                        var imported = ConfigSerializer.Deserialize(File.ReadAllText(args[2], Encoding.UTF8));
                        var resultNode = await client.RequestAsync(
                            IpcCommands.SaveConfig, JsonNode.Parse(ConfigSerializer.Serialize(imported.Config)));
                        var result = IpcProtocol.FromNode<SaveConfigResult>(resultNode);
                        // A null result or a null Warnings list is treated as no warnings.
                        foreach (var warning in result?.Warnings ?? [])
                            Console.WriteLine($"Aviso: {warning}");
                        Console.WriteLine("Configuração aplicada e salva pelo serviço.");
                        return 0;
                    }
                    // Any other config form prints the current configuration, including "config
                    // import" given without a path.
                    var node = await client.RequestAsync(IpcCommands.GetConfig);
                    Console.WriteLine(node?.ToJsonString(ConfigSerializer.Options));
                    return 0;
                }
                case "diagnostics":
                {
                    var diag = await client.RequestAsync<DiagnosticsResult>(IpcCommands.GetDiagnostics);
                    Console.WriteLine(diag?.Report);
                    return 0;
                }
                case "calibrate":
                case "identify":
                {
                    if (args.Count <= 1) goto default;
                    // The IPC command is chosen by which case label matched, and args[1] is passed
                    // as the device id.
                    return await RunProcedureAsync(client, command == "calibrate" ? IpcCommands.StartCalibration : IpcCommands.Identify, args[1]);
                }
                case "update":
                {
                    // The pattern reads as args[1] being either "check" or "install"; any other
                    // word falls to usage.
                    if (args.Count > 1 && args[1] is "check" or "install")
                    {
                        await client.RequestAsync(args[1] == "check" ? IpcCommands.CheckUpdate : IpcCommands.InstallUpdate);
                        // Acompanha brevemente o estado (os ciclos do motor publicam fases/progresso).
                        for (var i = 0; i < 120; i++)
                        {
                            // Polls at most 120 times, 1.5 s apart, so it watches for about three
                            // minutes. Exit code 0 is returned whatever the last phase was.
                            await Task.Delay(1500);
                            var current = await client.GetStatusAsync();
                            var u = current.Update;
                            // Progress is a fraction, so 0.42 prints as "42 %"; a null progress
                            // prints nothing.
                            Console.WriteLine($"{u?.Phase} {u?.AvailableVersion} {(u?.Progress is { } pr ? $"{pr * 100:0} %" : "")} {u?.Message}");
                            // Stops at any phase other than Idle, Checking or Downloading. A null
                            // Update also stops the loop at once, while Idle keeps it polling.
                            if (u?.Phase is not (FanTray.Core.Updates.UpdatePhase.Idle
                                or FanTray.Core.Updates.UpdatePhase.Checking or FanTray.Core.Updates.UpdatePhase.Downloading))
                                break;
                        }
                        return 0;
                    }
                    goto default;
                }
                case "watch":
                {
                    // Completed only by a disconnect or Ctrl+C, so watch runs until one of them
                    // happens.
                    var done = new TaskCompletionSource();
                    client.EventReceived += (name, data) =>
                    {
                        if (name == IpcEvents.Status)
                            Print(IpcProtocol.FromNode<ServiceStatus>(data), compact: true);
                    };
                    client.Disconnected += () => done.TrySetResult();
                    // Setting Cancel keeps the process alive, so the await below finishes and the
                    // connection is still disposed normally.
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
                    // Handlers are attached before subscribing, so no early status event is
                    // missed.
                    await client.SubscribeAsync();
                    Console.WriteLine("Recebendo estado a cada segundo (Ctrl+C para sair)...");
                    await done.Task;
                    return 0;
                }
                default:
                    Console.Error.WriteLine("Uso: --client status | mode <silent|standard|normal|turbo|custom> | config | diagnostics | watch | calibrate <dispositivo> | identify <dispositivo> | update check|install  [--simulated]");
                    return 1;
            }
        }
        catch (IpcCommandException ex)
        {
            Console.Error.WriteLine($"Erro: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Executa um procedimento (calibração/identificação): assina eventos, envia o
    /// comando e aguarda o status final, imprimindo o progresso localmente.
    /// </summary>
    private static async Task<int> RunProcedureAsync(IpcClient client, string command, string deviceId)
    {
        // A null result means the pipe dropped before the procedure finished.
        var done = new TaskCompletionSource<ProcedureStatus?>();
        string? lastMessage = null;

        client.EventReceived += (name, data) =>
        {
            if (name != IpcEvents.Status) return;
            var procedure = IpcProtocol.FromNode<ServiceStatus>(data)?.Procedure;
            // Ignores status events that carry no procedure or that belong to another device.
            if (procedure is null || procedure.DeviceId != deviceId) return;
            // Status events repeat every tick, so a line is printed only when the message changes;
            // the percent is right-aligned in three characters.
            if (procedure.Message != lastMessage)
                Console.WriteLine($"[{procedure.Percent,3}%] {procedure.Message}");
            lastMessage = procedure.Message;
            // TrySetResult keeps the first finished status, and later finished events are ignored.
            if (procedure.Finished) done.TrySetResult(procedure);
        };
        client.Disconnected += () => done.TrySetResult(null);
        // Ctrl+C pede ao serviço o cancelamento do procedimento.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            // Fire-and-forget: it does not complete done itself. The wait ends when the service
            // reports a finished procedure or disconnects.
            _ = client.RequestAsync(IpcCommands.CancelProcedure);
        };

        // Subscribing before the start command ensures the first progress events are caught.
        await client.SubscribeAsync();
        await client.RequestAsync(command, IpcProtocol.ToNode(new DeviceArgs(deviceId)));
        var final = await done.Task;

        if (final?.Result is { } cal)
        {
            Console.WriteLine("Tabela duty → RPM:");
            foreach (var p in cal.DutyRpmTable)
                Console.WriteLine($"  {p.Duty,5:F0} %  {p.Rpm,6:F0} rpm");
        }
        // Exit code 0 only when Succeeded is true; a disconnect (null) or failure gives 4.
        return final?.Succeeded == true ? 0 : 4;
    }

    /// <summary>
    /// Using pt-BR, decimals print with a comma, so 45.5 appears as "45,5".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private static void Print(ServiceStatus? status, bool compact = false)
    {
        if (status is null) { Console.WriteLine("(sem estado)"); return; }
        var engine = status.Engine;

        // If compact is requested but there is no engine data yet, it falls through to the full
        // layout.
        if (compact && engine is not null)
        {
            // Takes at most the first three temperatures that have a reading, labelled through
            // Short.
            var temps = string.Join(" ", engine.Temperatures
                .Where(t => t.Value is not null).Take(3)
                .Select(t => $"{Short(t.Key)}={t.Value!.Value.ToString("F1", PtBr)}°C"));
            // When ShownDuty.Of yields no value the group is shown as "BIOS" instead of a percent.
            var groups = string.Join(" ", engine.Groups.Select(
                g => $"{g.Name}={(ShownDuty.Of(g, engine) is { } gd ? $"{gd:F0}%" : "BIOS")}"));
            var alertsLine = engine.Alerts.Count > 0 ? $" | {engine.Alerts.Count} alerta(s)" : "";
            Console.WriteLine($"{engine.Timestamp.ToLocalTime():HH:mm:ss} [{engine.ActiveModeId}] {temps} | {groups}{alertsLine}");
            return;
        }

        Console.WriteLine($"FanTray {status.ServiceVersion} — {(status.Simulated ? "SIMULADO" : "hardware real")}");
        Console.WriteLine($"Backend: {status.Backend}");
        Console.WriteLine($"Controle das fans: {(status.ControlEnabled ? "ATIVO" : "desativado (somente leitura)")}");
        foreach (var notice in status.Notices) Console.WriteLine($"Aviso: {notice}");
        foreach (var conflict in status.Conflicts) Console.WriteLine($"Conflito: {conflict}");
        // Without engine data only the header, notices and conflicts are printed.
        if (engine is null)
        {
            Console.WriteLine("Motor ainda sem ciclos.");
            return;
        }

        Console.WriteLine($"Modo ativo: {engine.ActiveModeId}   Emergência: {(engine.EmergencyActive ? "SIM" : "não")}   ({engine.Timestamp.ToLocalTime():HH:mm:ss})");
        if (status.Usage is { } usage)
        {
            Console.WriteLine($"Uso: CPU {N(usage.CpuLoadPercent, "%")} ({N(usage.CpuPowerWatts, "W")}) · " +
                              $"RAM {N(usage.RamUsedGb, "GB", "F1")} de {N(usage.RamTotalGb, "GB", "F1")} · " +
                              $"GPU {N(usage.GpuLoadPercent, "%")} ({N(usage.GpuPowerWatts, "W")}) · " +
                              $"VRAM {N(usage.VramUsedMb, "MB")} de {N(usage.VramTotalMb, "MB")}");
        }
        var automation = status.Automation;
        if (automation is not null)
        {
            // With no rule mode the manual mode is shown, plus the pause reason when present;
            // otherwise the rule mode and its reason come first.
            Console.WriteLine(automation.RuleModeId is null
                ? $"Automação: nenhuma regra ativa; modo escolhido: {automation.ManualModeId}" +
                  (automation.PausedReason is { } paused ? $" — {paused}" : "")
                : $"Automação: modo {automation.RuleModeId} ({automation.Reason}); modo escolhido: {automation.ManualModeId}");
        }
        Console.WriteLine("Temperaturas:");
        foreach (var (key, value) in engine.Temperatures)
            Console.WriteLine($"  {key,-34} {(value is { } v ? v.ToString("F1", PtBr) + " °C" : "sem leitura")}");
        Console.WriteLine("Grupos:");
        foreach (var group in engine.Groups)
            Console.WriteLine($"  {group.Name,-22} {(ShownDuty.Of(group, engine) is { } d ? $"{d,5:F0} %" : " BIOS  ")}  (FanTray: {group.Duty:F0} %)" + (group.Override is { } o ? $"  ← {o}" : ""));
        Console.WriteLine("Dispositivos:");
        foreach (var device in engine.Devices)
            Console.WriteLine($"  {device.Name,-40} {(ShownDuty.Of(device, engine) is { } dd ? $"{dd,5:F0} %" : "    —  ")}  {(device.Rpm is { } rpm ? $"{rpm:F0} rpm" : "")}");
        // The "none" line is printed only when the list is empty; otherwise the loop prints each
        // alert.
        if (engine.Alerts.Count == 0) Console.WriteLine("Alertas: nenhum");
        foreach (var alert in engine.Alerts)
            Console.WriteLine($"Alerta [{alert.Severity}]: {alert.Message}");
    }

    /// <summary>
    /// Order matters: any id containing "hotspot" wins first. The second arm uses a case-sensitive
    /// "gpu" check, so "gpu/temperature/2" becomes HotSpot while "gpu/temperature/0" becomes GPU.
    /// Unmatched ids are returned unchanged.
    /// </summary>
    private static string Short(string id) => id switch
    {
        _ when id.Contains("hotspot", StringComparison.OrdinalIgnoreCase) => "HotSpot",
        _ when id.EndsWith("temperature/2", StringComparison.Ordinal) && id.Contains("gpu") => "HotSpot",
        _ when id.Contains("gpu", StringComparison.OrdinalIgnoreCase) => "GPU",
        _ when id.Contains("cpu", StringComparison.OrdinalIgnoreCase) => "CPU",
        _ => id,
    };

    /// <summary>
    /// Null becomes "n/d"; 12.5 with "F1" and "GB" gives "12,5 GB" under pt-BR.
    /// </summary>
    private static string N(float? v, string unit, string format = "F0") =>
        v is null ? "n/d" : $"{v.Value.ToString(format, PtBr)} {unit}";
}
