/*
 * Picks one run mode from the command line. The one-shot modes are client commands, the pump link
 * probe, the conflict check, printing the default config and diagnostics; each returns its own
 * exit code. Otherwise it starts the long-running host. On that path it requires elevation for
 * real-hardware writes, holds a named global mutex per mode, and registers the backend, control
 * loop, IPC and update services. Process-exit and unhandled-exception handlers make the control
 * loop restore hardware. The final exit code is read from Environment.ExitCode after the host
 * stops.
 */
using FanTray.Core.Config;
using FanTray.Core.Diagnostics;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Hardware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace FanTray.Service;

internal class Program
{
    internal static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        // An IOException from setting the encoding is ignored, so startup continues with the
        // default console encoding.
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
        }

        CommandLine cli = CommandLine.Parse(args);
        IReadOnlyList<string>? clientArgs = cli.Client;
        // Client mode is checked first, so it wins over every other flag on the same command line.
        if (clientArgs != null)
        {
            return await ClientCli.RunAsync(clientArgs, cli.Simulated);
        }

        // This flag and --check-conflicts are matched against the raw args, case-insensitively,
        // rather than through CommandLine.
        if (args.Any(a => a.Equals("--probe-pump-link", StringComparison.OrdinalIgnoreCase)))
        {
            return PumpLinkProbe.Run(cli.Simulated);
        }

        if (args.Any(a => a.Equals("--check-conflicts", StringComparison.OrdinalIgnoreCase)))
        {
            IReadOnlyList<KnownConflict> running = ConflictRules.Match(RunningProcesses.Names());
            IReadOnlyList<KnownConflict> installed = ConflictRules.MatchInstalled(InstalledPrograms.DisplayNames());
            // Distinct collapses a conflict that is both running and installed into one line. The
            // "(aberto agora)" suffix marks entries from the running list. The exit code is 1 if
            // any conflict is found, else 0.
            List<KnownConflict> conflicts = running.Concat(installed).Distinct().ToList();
            foreach (KnownConflict conflict in conflicts)
            {
                Console.WriteLine($"• {conflict.DisplayName} — {conflict.Reason}{(running.Contains(conflict) ? " (aberto agora)" : "")}");
            }
            return conflicts.Count > 0 ? 1 : 0;
        }

        if (cli.DefaultConfig)
        {
            return PrintDefaultConfig(cli);
        }

        if (cli.Diagnostics)
        {
            return RunDiagnostics(cli);
        }

        // Exit code 5 only when writing to real hardware without elevation; simulated or read-only
        // runs skip this check.
        if (!cli.Simulated && cli.AllowWrite && !LhmBackend.IsElevated)
        {
            Console.Error.WriteLine("--allow-write no hardware real exige administrador (o serviço roda como LocalSystem).");
            return 5;
        }

        using Mutex singleInstance = new Mutex(false, cli.Simulated ? "Global\\FanTray.Service.Simulated" : "Global\\FanTray.Service", out _);
        // The mutex names differ by mode, so one simulated and one real instance can run at the
        // same time.
        bool acquired;
        try
        {
            acquired = singleInstance.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex passes ownership to this thread, so a crashed previous owner does
            // not block a restart.
            acquired = true;
        }
        if (!acquired)
        {
            Console.Error.WriteLine("Já existe um serviço FanTray rodando" + (cli.Simulated ? " (simulado)." : "."));
            return 2;
        }

        // The unknown-board option is ignored unless the run is simulated.
        bool genericBoard = cli.Simulated && cli.SimulatedUnknownBoard;
        // The config path is the explicit --config value if given, else the generic simulated
        // file, else the mode-specific default.
        ServiceOptions options = new ServiceOptions(
            cli.Simulated,
            cli.AllowWrite,
            cli.ConfigPath ?? (genericBoard ? ServicePaths.GenericSimulatedConfigFile : ServicePaths.ConfigFile(cli.Simulated)),
            genericBoard,
            cli.UpdateFeed);

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddWindowsService(o => o.ServiceName = "FanTray");
        builder.Logging.AddProvider(new FileLoggerProvider(ServicePaths.LogDirectory, cli.Simulated ? "fantray-sim" : "fantray"));
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<IHardwareBackend>(_ => cli.Simulated
            ? (IHardwareBackend)new SimulatedBackend(null, 42, !cli.SimulatedGpuLocked)
            : new LhmBackend(cli.AllowWrite));
        builder.Services.AddSingleton<UpdateManager>();
        builder.Services.AddSingleton<ControlLoop>();
        // ControlLoop and UpdateManager are singletons exposed as hosted services via factories.
        // This way the host runs the same instance resolved below for the restore handlers.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ControlLoop>());
        builder.Services.AddHostedService<IpcHostedService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateManager>());
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(10));

        using IHost host = builder.Build();
        ControlLoop loop = host.Services.GetRequiredService<ControlLoop>();
        // Both a crash and a normal process exit call SafeRestoreAll on that shared loop instance.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => loop.SafeRestoreAll();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => loop.SafeRestoreAll();

        if (!WindowsServiceHelpers.IsWindowsService())
        {
            Console.WriteLine("FanTray em modo console (" + (cli.Simulated ? "simulado" : cli.AllowWrite ? "hardware real, CONTROLE ATIVO" : "hardware real, somente leitura") + "). Ctrl+C para parar.");
        }

        try
        {
            // An exception from the host is swallowed only when an exit code is already set;
            // otherwise it propagates out of Main.
            await host.RunAsync();
        }
        catch (Exception) when (Environment.ExitCode != 0)
        {
        }
        return Environment.ExitCode;
    }

    internal static int PrintDefaultConfig(CommandLine cli)
    {
        // Outside simulation the defaults are always built from the AsusTufB550mPlus bindings.
        AppConfig appConfig = DefaultConfig.Create(cli.Simulated ? KnownBindings.Simulated : KnownBindings.AsusTufB550mPlus);
        string path = cli.OutputPath;
        if (path != null)
        {
            ConfigStore.Export(appConfig, path);
            Console.WriteLine("Configuração padrão salva em: " + Path.GetFullPath(path));
        }
        else
        {
            Console.WriteLine(ConfigSerializer.Serialize(appConfig));
        }
        // Validation issues go to stderr but do not change the exit code of 0.
        foreach (ValidationIssue item in ConfigValidator.Validate(appConfig))
        {
            Console.Error.WriteLine(item);
        }
        return 0;
    }

    internal static int RunDiagnostics(CommandLine cli)
    {
        // Diagnostics never enable writes: the real backend is created with writes off, and the
        // simulated one with the GPU unlocked.
        IHardwareBackend backend = !cli.Simulated ? new LhmBackend(false) : new SimulatedBackend(null, 42, true);
        try
        {
            backend.Refresh();
            Thread.Sleep(1000);
            // The report is built from a second reading taken one second after the first.
            backend.Refresh();
            string report = DiagnosticReport.Generate(backend, ConflictDetector.DetectRunning(), cli.Raw);
            Console.WriteLine(report);
            string path = cli.OutputPath;
            if (path != null)
            {
                // The report file is written as UTF-8 with a byte-order mark.
                File.WriteAllText(path, report, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                Console.WriteLine("Relatório salvo em: " + Path.GetFullPath(path));
            }
            return 0;
        }
        finally
        {
            // The backend is disposed even if refreshing, reporting or writing the file throws.
            backend.Dispose();
        }
    }
}
