/*
 * Starts the tray interface or, for icon-rendering flags, writes image files and exits without
 * ever taking the single-instance mutex. Normal startup first claims a per-session named mutex and
 * quits with a message if another instance holds it. In simulated mode it waits for the simulated
 * service launcher before anything else. It then builds the service connection and the tray
 * controller, starts the connection, and applies the optional command-line hooks. OnExit disposes
 * the tray, connection, launcher and mutex in that order.
 */
using System.IO;
using System.Threading;
using System.Windows;
using FanTray.App.Services;
using FanTray.App.Themes;
using FanTray.App.Tray;
using FanTray.App.Views;
using FanTray.Core.Tray;
using FanTray.Ipc;

namespace FanTray.App;

public partial class App : System.Windows.Application
{
    private Mutex? _singleInstance;
    private SimulatedServiceLauncher? _launcher;
    private ServiceConnection? _connection;
    private TrayController? _tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // The mutex name differs for simulated mode, so a simulated instance and a normal one do
        // not block each other.
        var simulated = args.Any(a => string.Equals(a, "--simulated", StringComparison.OrdinalIgnoreCase));

        var renderIndex = Array.FindIndex(args, a =>
            a.Equals("--render-app-icon", StringComparison.OrdinalIgnoreCase));
        // The flag needs a path after it; without one, startup continues normally. For
        // "--render-app-icon out/app.ico", the ICO goes to out/app.ico and each size N becomes
        // out/app-N.png, because ChangeExtension with null strips the extension.
        if (renderIndex >= 0 && renderIndex + 1 < args.Length)
        {
            AppIconRenderer.WriteIco(args[renderIndex + 1]);
            foreach (var size in AppIconRenderer.Sizes)
            {
                TrayIconRenderer.SavePng(AppIconRenderer.Render(size),
                    Path.ChangeExtension(args[renderIndex + 1], null) + $"-{size}.png");
            }
            // This returns before the mutex is created, so rendering works while a normal instance
            // is running.
            Shutdown();
            return;
        }

        var renderTrayIndex = Array.FindIndex(args, a => a.Equals("--render-icons", StringComparison.OrdinalIgnoreCase));
        if (renderTrayIndex >= 0 && renderTrayIndex + 1 < args.Length)
        {
            RenderSamples(args[renderTrayIndex + 1]);
            Shutdown();
            return;
        }

        // The Local\ prefix limits the mutex to the current user session.
        _singleInstance = new Mutex(false, simulated ? @"Local\FanTray.App.Simulated" : @"Local\FanTray.App");
        bool ownedInstance;
        // WaitOne(0) never blocks. An AbandonedMutexException still hands ownership to this
        // thread, so a previous owner that ended without releasing does not lock out new launches.
        try { ownedInstance = _singleInstance.WaitOne(0); }
        catch (AbandonedMutexException) { ownedInstance = true; }
        if (!ownedInstance)
        {
            System.Windows.MessageBox.Show("O FanTray já está aberto na bandeja do sistema.", "FanTray",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (simulated)
        {
            _launcher = new SimulatedServiceLauncher(args.Any(a => string.Equals(a, "--sim-unknown-board", StringComparison.OrdinalIgnoreCase)));
            // The launcher is awaited before the connection exists. A launch error only shows a
            // warning, and startup carries on.
            await _launcher.EnsureRunningAsync();
            if (_launcher.Error is { } launchError)
                System.Windows.MessageBox.Show(launchError, "FanTray (simulado)",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        _connection = new ServiceConnection(Ipc.IpcProtocol.PipeName(simulated));
        _tray = new TrayController(_connection, simulated, exit: ExitInterface);
        _connection.Start();

        // Hooks internos para edição guiada e captura: sem eles na linha de comando
        // não há como abrir o painel nem o menu em estado estável pelo script.
        if (args.Any(a => string.Equals(a, "--show-flyout", StringComparison.OrdinalIgnoreCase)))
            _tray.ShowFlyout(stayOpen: true);
        var snapshotIndex = Array.FindIndex(args, a =>
            a.Equals("--snapshot", StringComparison.OrdinalIgnoreCase));
        // Both the target and an integer delay in seconds are required. "--snapshot out.png 3"
        // captures after 3 seconds, and a missing or non-numeric delay skips the snapshot
        // entirely.
        if (snapshotIndex >= 0 && snapshotIndex + 2 < args.Length && int.TryParse(args[snapshotIndex + 2], out var delay))
        {
            var target = args[snapshotIndex + 1];
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(delay) };
            timer.Tick += (_, _) =>
            {
                // Stopping the timer first makes the capture fire exactly once.
                timer.Stop();
                // The null check covers the case where ExitInterface cleared _tray before the
                // timer fired.
                _tray?.SnapshotPanel(target);
            };
            timer.Start();
        }
        var panelIndex = Array.FindIndex(args, a =>
            a.Equals("--show-panel", StringComparison.OrdinalIgnoreCase));
        if (panelIndex >= 0)
        {
            // With no integer after the flag, the tab index defaults to 0.
            var tab = panelIndex + 1 < args.Length && int.TryParse(args[panelIndex + 1], out var t) ? t : 0;
            _tray.OpenPanel(tab);
        }
    }

    /// <summary>Encerra a Interface (processo). O serviço e o daemon continuam operando.</summary>
    public void ExitInterface()
    {
        _tray?.Dispose();
        // Clearing the field stops OnExit from disposing the tray a second time.
        _tray = null;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // The wait is capped at 2 seconds so a slow disconnect cannot hold up process exit. A
        // timeout is not reported.
        _connection?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        _launcher?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// It writes one PNG per sample and size: 9 samples times 4 sizes gives 36 files, named like
    /// "78-24.png" or "offline-16.png".
    /// </summary>
    private static void RenderSamples(string directory)
    {
        Directory.CreateDirectory(directory);
        var prefs = new Core.Model.TrayIconPreferences();
        var samples = new (string Name, TrayIconContent Content)[]
        {
            ("42", TrayIconLogic.ForTemperature(42, prefs, null)),
            ("65", TrayIconLogic.ForTemperature(65, prefs, null)),
            ("78", TrayIconLogic.ForTemperature(78, prefs, null)),
            ("91", TrayIconLogic.ForTemperature(91, prefs, null)),
            ("100", TrayIconLogic.ForTemperature(100, prefs, null)),
            ("cpu-dot", TrayIconLogic.ForTemperature(47, prefs, "#38BDF8")),
            ("gpu-dot", TrayIconLogic.ForTemperature(55, prefs, "#A3E635")),
            ("offline", TrayIconLogic.ForTemperature(null, prefs, null)),
            ("mode-turbo", new TrayIconContent(TrayIconShape.Circle, "", "#F97316", false, null))
        };
        foreach (var size in new[] { 16, 20, 24, 32 })
        {
            foreach (var (name, content) in samples)
            {
                TrayIconRenderer.SavePng(TrayIconRenderer.Render(content, size), Path.Combine(directory, $"{name}-{size}.png"));
            }
        }
    }

}
