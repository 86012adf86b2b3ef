/*
 * Keeps the Windows tray in step with a background service. Status, config and connection events
 * from the service connection are posted to the UI dispatcher. There they update the flyout and
 * panel view models, rebuild or adjust the shared context menu, and redraw the icons. A 500 ms
 * timer flips a blink phase and redraws, but an icon is only re-rendered when its cache key
 * changes. Every balloon is shown on the first icon, and the last balloon shown decides whether
 * clicking it opens the settings tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FanTray.App.Services;
using FanTray.App.ViewModels;
using FanTray.App.Views;
using FanTray.Core.Engine;
using FanTray.Core.Model;
using FanTray.Core.Monitoring;
using FanTray.Core.Tray;
using FanTray.Core.Updates;
using FanTray.Ipc;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace FanTray.App.Tray;

/// <summary>
/// Bandeja do Windows: <b>até dois</b> ícones (um por medida escolhida), o menu de contexto com os
/// modos, o flyout, o painel e os balões de aviso (alertas, automação e atualizações).
/// </summary>
public sealed class TrayController : IDisposable
{
    public TrayController(ServiceConnection connection, bool simulated, Action exit)
    {
        _simulated = simulated;
        _connection = connection;
        // The connection's events are posted to this dispatcher, so the controller has to be built
        // on the UI thread that owns the windows and icons.
        _ui = Dispatcher.CurrentDispatcher;
        _flyoutVm = new FlyoutViewModel(SelectModeAsync, () => OpenPanel());
        _flyout = new FlyoutWindow { DataContext = _flyoutVm };
        // The flyout starts in the disconnected state until the first status or connection event
        // arrives.
        _flyoutVm.SetDisconnected();
        _panelVm = new PanelViewModel(connection, _history) { ModeSelector = SelectModeAsync };
        _panelVm.Devices.CalibrationRequested = OpenCalibration;
        _panelVm.CustomizeRequested = OpenCustomize;
        // The session automation changes modes through the same SelectModeAsync path as the menu,
        // so its failures also end up as a balloon.
        _session = new SessionAutomation(connection, SelectModeAsync);
        _session.HotkeysChanged += () => _panelVm.Automation.SetFailedHotkeys(_session.FailedHotkeys);

        // _menu is a field initializer, so it already exists when CreateIcon gives it to both
        // icons. BuildMenu later clears and refills that same instance, so neither icon needs to
        // be updated again.
        _icons = [CreateIcon(0, simulated), CreateIcon(1, simulated)];
        _icons[1].Visibility = Visibility.Collapsed;     // o segundo aparece só com a leitura dupla
        // Only icon 0 ever shows balloons (see ShowBalloon), so only its click needs handling.
        _icons[0].TrayBalloonTipClicked += (_, _) =>
        {
            if (_balloonOpensSettings) OpenPanel(SettingsTab);
        };
        BuildMenu(exit);

        // The handlers may run off the UI thread. BeginInvoke queues the work without blocking the
        // connection's thread.
        connection.StatusReceived += s => _ui.BeginInvoke(() => OnStatus(s));
        connection.ConfigReceived += c => _ui.BeginInvoke(() => OnConfig(c));
        connection.ConnectionChanged += up => _ui.BeginInvoke(() => OnConnection(up));
        // Each tick inverts _blinkPhase, so a blinking icon dims on every other tick, which is a
        // one-second cycle. Ticks on an icon that isn't blinking stop at the key comparison in
        // RefreshIcons.
        _iconTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal,
            (_, _) =>
            {
                _blinkPhase = !_blinkPhase;
                RefreshIcons();
            }, _ui);
        _iconTimer.Start();
        RefreshIcons();
    }

    public void ShowFlyout(bool stayOpen = false)
    {
        _flyout.StayOpen = stayOpen;
        _flyout.ShowFlyout();
    }

    /// <summary>Um ícone da bandeja com Id estável, para o Windows lembrar a posição em que o
    /// usuário o deixou.</summary>
    private TaskbarIcon CreateIcon(int slot, bool simulated)
    {
        var icon = new TaskbarIcon
        {
            Id = StableGuid(slot, simulated),
            ToolTipText = "FanTray",
            NoLeftClickDelay = true,
            ContextMenu = _menu,
            LeftClickCommand = new RelayCommand(_ => ToggleFlyout()),
        };
        // Creates the shell icon right away, since these icons don't belong to any window.
        icon.ForceCreate(enablesEfficiencyMode: false);
        return icon;
    }

    /// <summary>Id estável DESTE programa NESTA máquina: com GUID sorteado a cada execução, o
    /// Windows acumularia posições de todas. Chave sem versão: o id vale entre versões — o Windows
    /// relembra a posição de arraste pelo id.</summary>
    private static Guid StableGuid(int slot, bool simulated)
    {
        // The process path, the slot and the simulated flag, lowercased so that path casing
        // doesn't change the id. Slot 0 and slot 1 of the same executable give different keys and
        // so different ids, and a simulated run gets ids of its own. MD5 yields 16 bytes, exactly
        // what the Guid byte constructor needs.
        var key = $"{Environment.ProcessPath}|{slot}|{simulated}".ToLowerInvariant();
        return new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
    }

    private void BuildMenu(Action exit)
    {
        // Rebuilds the menu in place. This runs from the constructor, on every connection change
        // and config, and from OnStatus only when the offered update version changes.
        _menu.Items.Clear();
        var open = new MenuItem { Header = "Abrir painel", FontWeight = FontWeights.SemiBold };
        open.Click += (_, _) => OpenPanel();
        _menu.Items.Add(open);

        if (AvailableUpdate(_connection.LastStatus) is { } version)
        {
            var item = new MenuItem { Header = $"Atualizar para o FanTray {version}…" };
            item.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("HoneyBrush");
            item.Click += (_, _) => OpenPanel(SettingsTab);
            _menu.Items.Add(item);
        }
        // Remembers what the menu now offers, so OnStatus can compare against it and rebuild only
        // when it differs.
        _menuUpdateVersion = AvailableUpdate(_connection.LastStatus);

        _menu.Items.Add(new Separator());
        foreach (var mode in _connection.Config?.Modes ?? [])
        {
            // Tag holds the mode id. OnStatus finds mode items by a string Tag and refreshes their
            // check marks without rebuilding the menu.
            var item = new MenuItem { Header = mode.Name, IsCheckable = true, IsChecked = mode.Id == _connection.LastStatus?.Engine?.ActiveModeId, IsEnabled = _connected, Tag = mode.Id };
            item.Click += async (_, _) => await SelectModeAsync(mode.Id);
            _menu.Items.Add(item);
        }

        // The separator only appears when there is a config, which is when mode items may have
        // been added above it.
        if (_connection.Config is not null) _menu.Items.Add(new Separator());
        var exitItem = new MenuItem { Header = "Sair da interface" };
        exitItem.Click += (_, _) => exit();
        exitItem.ToolTip = "Fecha só a interface. O serviço continua controlando as fans.";
        _menu.Items.Add(exitItem);
    }

    private void ToggleFlyout()
    {
        if (_flyout.IsVisible) _flyout.HideFlyout();
        else if (!_flyout.RecentlyHidden) _flyout.ShowFlyout();
    }

    /// <summary>
    /// A tab of -1 leaves the current tab as it is. The window is created lazily, and its Closed
    /// handler clears the field, so the next call builds a fresh window.
    /// </summary>
    public void OpenPanel(int tab = -1)
    {
        _flyout.HideFlyout();
        if (_panel is null)
        {
            _panel = new PanelWindow { DataContext = _panelVm };
            _panel.Closed += (_, _) => _panel = null;
        }
        _panel.Show();
        // Show alone doesn't restore a minimized window, so the state is reset before activating
        // it.
        if (_panel.WindowState == WindowState.Minimized) _panel.WindowState = WindowState.Normal;
        _panel.Activate();
        // Sets the index on every TabControl directly under the DockPanel content. SettingsTab is
        // index 6.
        if (tab >= 0)
        {
            var host = _panel.Content as DockPanel;
            if (host is not null) foreach (var t in host.Children.OfType<TabControl>()) t.SelectedIndex = tab;
        }
    }

    /// <summary>Screenshot da aba selecionada do painel, renderizada a partir dos próprios
    /// elementos e salva como PNG em <paramref name="path"/>.</summary>
    public void SnapshotPanel(string path)
    {
        if (_panel?.Content is not DockPanel host) return;
        var tab = host.Children.OfType<TabControl>().FirstOrDefault();
        if (tab?.SelectedContent is not FrameworkElement selected) return;
        // When the tab content is a ScrollViewer, its inner element is captured so that the whole
        // scrollable content is rendered, not only the visible part.
        var target = selected is ScrollViewer scroll && scroll.Content is FrameworkElement content ? content : selected;

        double width = target.ActualWidth, height = target.ActualHeight;
        // Measuring with unlimited height gives the full content height. For example, content 1400
        // px tall inside a 600 px viewer yields a 1400 px tall bitmap.
        target.Measure(new Size(width, double.PositiveInfinity));
        height = target.DesiredSize.Height;
        var background = new Border { Background = (System.Windows.Media.Brush)_panel!.FindResource("BackgroundBrush") };
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)width, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        // The background is painted first because the bitmap starts transparent and the panel's
        // background would otherwise be missing from the PNG.
        using (var dc = visual.RenderOpen()) dc.DrawRectangle(background.Background, null, new Rect(0, 0, width, height));
        bitmap.Render(visual);
        target.Arrange(new Rect(0, 0, width, height));
        bitmap.Render(target);
        TrayIconRenderer.SavePng(bitmap, path);
        // The target was arranged at its full size for the capture, so the panel is re-measured to
        // lay it out normally again.
        _panel.InvalidateMeasure();
    }

    private void OpenCustomize()
    {
        var config = _connection.Config;
        // Returns silently while no config has arrived.
        if (config is null) return;
        var (shown, hidden) = _panelVm.AvailableCards();
        var vm = new CustomizeViewModel(config.Panel, shown, hidden, _panelVm.AllCardKeys());
        new CustomizeWindow(vm, _panelVm.SavePanelPreferencesAsync) { Owner = _panel }.ShowDialog();
    }

    private void OpenCalibration(string deviceId)
    {
        var name = _connection.Config?.FindDevice(deviceId)?.Name ?? deviceId;
        // True only when a last status exists and says it is not simulated. With no status yet,
        // the hardware counts as not real.
        var realHardware = _connection.LastStatus is { Simulated: false };
        var vm = new CalibrationViewModel(_connection, deviceId, name, realHardware,
            _connection.Config?.Safety.CalibrationMaxC ?? new SafetyLimits().CalibrationMaxC);
        var window = new CalibrationWindow { DataContext = vm, Owner = _panel };
        vm.Saved += window.Close;
        window.ShowDialog();
    }

    /// <summary>
    /// Only the listed exception types become a balloon. Any other exception propagates to the
    /// awaiting caller, which may be the flyout, the panel, the session automation or a menu item.
    /// </summary>
    private async Task SelectModeAsync(string modeId)
    {
        try { await _connection.SetModeAsync(modeId); }
        catch (Exception err) when (err is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        { ShowBalloon("FanTray", $"Não foi possível trocar o modo: {err.Message}"); }
    }

    private void OnConnection(bool connected)
    {
        _connected = connected;
        if (!connected) _flyoutVm.SetDisconnected();
        _panelVm.SetConnected(connected);
        // Rebuilt so that the mode items pick up the new enabled state from _connected.
        BuildMenu(((App)System.Windows.Application.Current).ExitInterface);
        RefreshIcons();
    }

    private void OnConfig(AppConfig config)
    {
        // Startup registration is applied only when not simulated, so a simulated run leaves it
        // untouched.
        if (!_simulated) StartupRegistration.Apply(config.StartAppWithWindows);
        _flyoutVm.SetConfig(config);
        _panelVm.SetConfig(config);
        _session.Apply(config);
        BuildMenu(((App)System.Windows.Application.Current).ExitInterface);
        RefreshIcons();
        // _pinHintPending starts true and is cleared only when the hint is shown, so it appears at
        // most once per run. Saving PinHintShown keeps it from appearing in later runs.
        if (_pinHintPending && !config.TrayIcon.PinHintShown)
        {
            _pinHintPending = false;
            ShowBalloon("FanTray está na bandeja", "Dica: para ver a temperatura sempre, arraste o ícone do FanTray para fora do menu \"^\" da barra de tarefas.");
            // The continuation reads t.Exception, so a failed save is observed and nothing is
            // reported.
            _ = _connection.UpdateConfigAsync(c => c.TrayIcon.PinHintShown = true)
                .ContinueWith(t => t.Exception, TaskScheduler.Default);
        }
    }

    private void OnStatus(ServiceStatus status)
    {
        // A status only arrives over a live connection, so it also marks the connection as up.
        _connected = true;
        var engine = status.Engine;
        // Usage is recorded only when the history accepted the engine sample, using that sample's
        // timestamp.
        if (engine is not null && _history.Add(engine) && status.Usage is { } usage)
            ViewModels.UsagePanel.Record(_history, usage, engine.Timestamp);
        _flyoutVm.Update(status, _connection.Config, _history);
        _panelVm.Update(status);
        Notify(status);
        NotifyUpdate(status.Update);
        // O menu reconstrói-se UMA vez, quando surge a atualização nova — nunca por avanço do
        // instalador (Baixando/Instalando a cada meio segundo reabririam o menu aberto).
        if (AvailableUpdate(status) != _menuUpdateVersion) BuildMenu(((App)System.Windows.Application.Current).ExitInterface);
        foreach (var item in _menu.Items.OfType<MenuItem>().Where(i => i.Tag is string))
        { item.IsChecked = (string)item.Tag == status.Engine?.ActiveModeId; item.IsEnabled = true; }
        RefreshIcons();
    }

    private void Notify(ServiceStatus status)
    {
        var prefs = _connection.Config?.Notifications ?? new NotificationPreferences();
        // Alert keys are "Code:SubjectId", and conflicts are keyed "conflict:" plus their text.
        // _notifier returns only the entries that should become balloons now.
        IEnumerable<NotifiableAlert> alerts = (status.Engine?.Alerts ?? [])
            .Select(a => new NotifiableAlert($"{a.Code}:{a.SubjectId}", a.Severity == AlertSeverity.Critical ? "FanTray — alerta crítico" : "FanTray — aviso", a.Message, a.Severity == AlertSeverity.Critical))
            .Concat(status.Conflicts.Select(c => new NotifiableAlert("conflict:" + c, "FanTray — programa em conflito", c, false)));
        foreach (var shown in _notifier.Update(alerts, DateTimeOffset.UtcNow, prefs, suppressExisting: true))
            ShowBalloon(shown.Title, shown.Message, shown.Critical ? H.NotifyIcon.Core.NotificationIcon.Error : H.NotifyIcon.Core.NotificationIcon.Warning);

        // Automação: balão quando a regra ativa troca o modo — nunca no primeiro status recebido.
        var automation = status.Automation;
        if (automation is null) return;
        // The snapshot is stored even when the balloons are turned off, so turning them back on
        // doesn't announce an old change.
        var snapshot = (automation.RuleModeId, automation.Reason);
        var previous = _lastAutomation;
        _lastAutomation = snapshot;
        // No balloon on the first status seen, when the rule's mode is unchanged, or when the
        // preference is off. For example, a rule mode going from a value to null with no pause
        // reason produces the "back to the chosen mode" balloon named after ManualModeId. With a
        // pause reason set, there is no balloon.
        if (previous is null || previous.Value.RuleModeId == snapshot.RuleModeId || !prefs.AutomationModeChanges) return;
        if (snapshot.RuleModeId is not null)
            ShowBalloon($"Modo {ModeName(snapshot.RuleModeId)}", $"Automação: {snapshot.Reason}.", H.NotifyIcon.Core.NotificationIcon.Info);
        else if (automation.PausedReason is null)
            ShowBalloon($"Modo {ModeName(automation.ManualModeId)}", "Automação: nenhuma regra ativa, de volta ao modo escolhido.", H.NotifyIcon.Core.NotificationIcon.Info);
    }

    private void ShowBalloon(string title, string message, H.NotifyIcon.Core.NotificationIcon icon = H.NotifyIcon.Core.NotificationIcon.None, bool opensSettings = false)
    {
        // Each balloon overwrites this flag, so a click follows whichever balloon was shown last.
        _balloonOpensSettings = opensSettings;
        _icons[0].ShowNotification(title, message, icon);
    }

    /// <summary>Versão oferecida no menu da bandeja na última reconstrução — o item continua no
    /// menu até instalar ou pular.</summary>
    private string? _menuUpdateVersion;

    /// <summary>
    /// An update counts as offered while it is Available, Downloading or Failed and has a version.
    /// During Installing or Idle this returns null, so the menu item goes away when installation
    /// starts.
    /// </summary>
    private static string? AvailableUpdate(ServiceStatus? status) => status?.Update is { Phase: UpdatePhase.Available or UpdatePhase.Downloading or UpdatePhase.Failed, AvailableVersion: { } v } ? v : null;

    /// <summary>Nova versão disponível: aviso por balão UMA vez, no clique o FanTray abre e a
    /// atualização segue só pelo painel. Em execução simulada, nada é avisado enquanto não houver
    /// atualização instalável ou em andamento.</summary>
    private void NotifyUpdate(FanTray.Core.Updates.UpdateStatus? update)
    {
        // && binds tighter than ||. A simulated run returns early only when the update can't be
        // installed and the phase is Idle.
        if (update is null || _simulated && !update.CanInstall && update.Phase == UpdatePhase.Idle) return;
        var prefs = _connection.Config?.Updates ?? new FanTray.Core.Updates.UpdatePreferences();
        // Primeira execução depois de uma atualização: boas-vindas única na bandeja.
        if (update.JustUpdatedFrom is { } from && !_notifiedJustUpdated)
        {
            // These flags last for the process, so each balloon appears once per run.
            _notifiedJustUpdated = true;
            ShowBalloon("FanTray atualizado", $"Versão {update.CurrentVersion} instalada (antes: {from}). Suas configurações e perfis foram mantidos.",
                H.NotifyIcon.Core.NotificationIcon.Info, opensSettings: true);
        }
        // Instalação iniciada: avisa por balão, uma vez.
        if (update.Phase == UpdatePhase.Installing && !_notifiedInstalling)
        {
            _notifiedInstalling = true;
            ShowBalloon("Atualizando o FanTray", $"Instalando a versão {update.AvailableVersion}. O FanTray reabre sozinho em instantes.", H.NotifyIcon.Core.NotificationIcon.Info);
        }
        if (update.Phase is not (UpdatePhase.Available or UpdatePhase.Failed)) return;
        // Repeats are suppressed per version: a newer version than the one already announced
        // triggers a new balloon.
        if (update.AvailableVersion is not { } available || available == _notifiedUpdate) return;
        // Com "instalar sozinho" não há balão. O menu da bandeja ganha o item mesmo assim, pelo
        // refresh no OnStatus.
        if (prefs.InstallAutomatically) return;
        // After checking for a repeat, UpdatePolicy.ShouldNotify also decides from the preferences
        // and the two versions. A version it rejects isn't stored, so it is checked again on later
        // statuses.
        if (!FanTray.Core.Updates.UpdatePolicy.ShouldNotify(prefs, update.CurrentVersion, available)) return;
        _notifiedUpdate = available;
        ShowBalloon($"FanTray {available} disponível",
            $"{(update.Critical ? "Correção importante. " : "")}Clique para ver as novidades e atualizar com um clique. Suas configurações são mantidas.",
            H.NotifyIcon.Core.NotificationIcon.Info, opensSettings: true);
    }

    private void RefreshIcons()
    {
        var config = _connection.Config;
        var status = _connection.LastStatus;
        var prefs = config?.TrayIcon ?? new TrayIconPreferences();
        // While disconnected the engine is treated as absent, so the icons show contents with no
        // readings even if a stale last status exists.
        var engine = _connected ? status?.Engine : null;
        // When no mode color is found, the fallback grey is used, for example with no config or no
        // active mode.
        var modeColor = config?.FindMode(engine?.ActiveModeId ?? "")?.Color ?? "#71717A";
        // The number of returned contents decides how many icons are visible: slots past that
        // count are collapsed.
        var contents = TrayIconLogic.Compute(prefs, engine, config?.Sensors ?? new SensorRoles(), modeColor, _connected && config is not null, DateTimeOffset.Now);
        var tooltip = TrayIconLogic.Tooltip(engine, config, _connected);
        var size = TrayIconRenderer.CurrentSize();
        for (var slot = 0; slot < _icons.Length; slot++)
        {
            var icon = _icons[slot];
            if (slot >= contents.Count)
            {
                icon.Visibility = Visibility.Collapsed;
                continue;
            }
            icon.Visibility = Visibility.Visible;
            // Both icons share one tooltip. It is assigned only when its text changes.
            if (icon.ToolTipText != tooltip) icon.ToolTipText = tooltip;
            var content = contents[slot];
            // Only contents marked Blink dim, and only in the phase where _blinkPhase is true.
            var dim = content.Blink && _blinkPhase;
            // O .ico e o handle GDI só mudam quando conteúdo, fase do pisca ou tamanho mudam —
            // sem isso o ícone seria recriado a cada tique do timer.
            var key = $"{content}|{dim}|{size}";
            if (key == _iconKeys[slot]) continue;
            var drawn = TrayIconRenderer.ToIcon(TrayIconRenderer.Render(content, size, dim));
            icon.UpdateIcon(drawn);
            _drawn[slot]?.Dispose();       // o ícone anterior já não está em uso pela bandeja
            _drawn[slot] = drawn;
            _iconKeys[slot] = key;
        }
    }

    public void Dispose()
    {
        // The timer stops first, so that no tick redraws into icons being disposed. The tray icons
        // are released before the drawn icons they were showing.
        _iconTimer.Stop();
        _session.Dispose();
        _flyout.Close();
        _panel?.Close();
        foreach (var icon in _icons) icon.Dispose();
        foreach (var icon in _drawn) icon?.Dispose();
    }

    /// <summary>
    /// Falls back to the id itself when the mode isn't found, and to an empty string when the id is
    /// null.
    /// </summary>
    private string ModeName(string? id) => _connection.Config?.FindMode(id ?? "")?.Name ?? id ?? "";

    private const int SettingsTab = 6;
    private readonly bool _simulated;
    private readonly ServiceConnection _connection;
    private readonly Dispatcher _ui;
    private readonly LiveHistory _history = new();
    private readonly AlertNotifier _notifier = new();
    private readonly FlyoutViewModel _flyoutVm;
    private readonly FlyoutWindow _flyout;
    private PanelWindow? _panel;
    private readonly PanelViewModel _panelVm;
    private readonly SessionAutomation _session;
    private readonly TaskbarIcon[] _icons;
    private readonly DispatcherTimer _iconTimer;
    private bool _connected;
    private bool _blinkPhase;
    private string? _notifiedUpdate;

    private readonly ContextMenu _menu = new();
    /// <summary>
    /// Null until the first status with automation info, which is how Notify skips the first
    /// status.
    /// </summary>
    private (string? RuleModeId, string? Reason)? _lastAutomation;
    private bool _notifiedJustUpdated, _notifiedInstalling, _balloonOpensSettings, _pinHintPending = true;
    /// <summary>
    /// Both arrays have one entry per icon slot, matching the two icons created in the constructor.
    /// </summary>
    private readonly string?[] _iconKeys = new string?[2];
    private readonly System.Drawing.Icon?[] _drawn = new System.Drawing.Icon?[2];
}
