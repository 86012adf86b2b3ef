/*
 * The view model behind the tray panel. It takes live ServiceStatus pushes through Update, keeps
 * the temperature, usage, group and alert cards in step with the engine state, and passes status
 * and config on to six child tab view models. Layout comes from config through SetConfig and
 * SavePanelPreferencesAsync. Both go through ApplyLayout, which rebuilds the visible collections
 * only when the list of visible card keys changes. Card, detail and sensor-row view models are
 * cached by id, so rebuilt collections reuse the same instances. Advanced mode adds a two-second
 * dispatcher timer that pulls sensor readings through PollSensorsAsync, and a flag keeps those
 * polls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FanTray.App.Services;
using FanTray.Core.Engine;
using FanTray.Core.Model;
using FanTray.Core.Tray;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

public sealed class PanelViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private readonly LiveHistory _history;
    /// <summary>
    /// Group cards are created lazily by ApplyLayout and kept after being hidden, so Update
    /// refreshes only groups that have been visible at least once.
    /// </summary>
    private readonly Dictionary<string, GroupCardViewModel> _groupCards = new();
    private readonly Dictionary<string, GroupDetailViewModel> _groupDetails = new();
    private readonly Dictionary<string, DeviceDetailViewModel> _deviceDetails = new();
    private readonly Dictionary<string, SensorRowViewModel> _sensorRows = new();
    /// <summary>
    /// A fixed set of four cards keyed by PanelCards constants; ApplyLayout only chooses which of
    /// them appear in TemperatureCards.
    /// </summary>
    private readonly Dictionary<string, TemperatureCardViewModel> _temperatureCards;
    /// <summary>
    /// Ticks fire on the dispatcher that built the view model; PollSensorsAsync returns early
    /// unless Advanced is on, so ticks outside advanced mode do nothing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _sensorTimer;
    private bool _connected;
    private bool _advanced;
    /// <summary>
    /// True while a sensor request is in flight, so a timer tick and the immediate poll from the
    /// Advanced setter cannot run together.
    /// </summary>
    private bool _polling;
    private string _modeName = "";
    private string _statusText = "";
    private string _connectionText = "";
    private SolidColorBrush _modeBrush = Brushes.Gray;
    private bool _showAlerts = true;
    /// <summary>
    /// The engine's current mode: SelectModeAsync ignores requests for it and ModeChoices marks it
    /// as selected.
    /// </summary>
    private string? _activeModeId;
    /// <summary>
    /// The visible keys last applied, compared element by element so that an unchanged layout skips
    /// clearing and refilling the collections.
    /// </summary>
    private IReadOnlyList<string> _layoutKey = Array.Empty<string>();

    public PanelViewModel(ServiceConnection connection, LiveHistory history)
    {
        _connection = connection;
        _history = history;
        Devices = new DevicesViewModel(connection);
        Curves = new CurvesViewModel(connection);
        Airflow = new AirflowViewModel(connection);
        Automation = new AutomationViewModel(connection);
        Settings = new SettingsViewModel(connection);
        History = new HistoryViewModel(connection);

        _temperatureCards = new Dictionary<string, TemperatureCardViewModel>
        {
            [PanelCards.Cpu] = new("CPU"),
            [PanelCards.Gpu] = new("GPU"),
            [PanelCards.Liquid] = new("Líquido"),
            [PanelCards.Board] = new("Placa-mãe"),
        };
        // Enabled only after a config has arrived, since the dialog lists cards from it.
        CustomizeCommand = new RelayCommand(_ => CustomizeRequested?.Invoke(), _ => _connection.Config is not null);
        // Enabled only while connected, and CanExecute is re-queried in SetConnected.
        ToggleAdvancedCommand = new RelayCommand(async _ => await SetAdvancedAsync(!Advanced), _ => _connected);
        _sensorTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(2), System.Windows.Threading.DispatcherPriority.Background,
            async (_, _) => await PollSensorsAsync(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
    }

    public ObservableCollection<TemperatureCardViewModel> TemperatureCards { get; } = [];
    public UsagePanel Usage { get; } = new();
    public ObservableCollection<GroupCardViewModel> Groups { get; } = [];
    public ObservableCollection<AlertItem> Alerts { get; } = [];
    public ObservableCollection<GroupDetailViewModel> GroupDetails { get; } = [];
    public ObservableCollection<DeviceDetailViewModel> DeviceDetails { get; } = [];
    public ObservableCollection<SensorGroupViewModel> SensorGroups { get; } = [];
    public DevicesViewModel Devices { get; }
    public CurvesViewModel Curves { get; }
    public AirflowViewModel Airflow { get; }
    public AutomationViewModel Automation { get; }
    public SettingsViewModel Settings { get; }
    public HistoryViewModel History { get; }
    public ICommand CustomizeCommand { get; }
    public ICommand ToggleAdvancedCommand { get; }

    /// <summary>Abre a janela de personalizar (o TrayController, que conhece a instância).</summary>
    public Action? CustomizeRequested { get; set; }

    public string ModeName { get => _modeName; private set => Set(ref _modeName, value); }

    /// <summary>Troca de modo a partir do rodapé (via invoke do modo no serviço).</summary>
    public Func<string, Task>? ModeSelector { get; set; }

    /// <summary>
    /// Before the first config this returns an empty list; Selected is true only for the mode
    /// matching _activeModeId.
    /// </summary>
    public IReadOnlyList<(string Id, string Name, Brush Color, bool Selected)> ModeChoices() =>
        (_connection.Config?.Modes ?? new List<Mode>())
            .Select(m => (m.Id, m.Name, (Brush)BrushFor(m.Color), m.Id == _activeModeId))
            .ToList();

    public async Task SelectModeAsync(string modeId)
    {
        // Does nothing when no selector is wired or when the mode is already active.
        if (ModeSelector is null || modeId == _activeModeId) return;
        var mode = _connection.Config?.FindMode(modeId);
        // Shows the new name and colour before the service answers; the next Update overwrites
        // them with whatever mode the engine reports.
        if (mode is not null) { ModeName = mode.Name; ModeBrush = BrushFor(mode.Color); }
        await ModeSelector(modeId);
    }

    private static SolidColorBrush BrushFor(string? color)
    {
        // A null colour uses a default grey hex; a string the converter rejects with
        // FormatException falls back to plain gray.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color ?? "#71717A")); }
        catch (FormatException) { return new SolidColorBrush(Colors.Gray); }
    }
    public SolidColorBrush ModeBrush { get => _modeBrush; private set => Set(ref _modeBrush, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public string ConnectionText { get => _connectionText; private set => Set(ref _connectionText, value); }
    public bool Connected { get => _connected; private set => Set(ref _connected, value); }
    public bool ShowAlerts { get => _showAlerts; private set => Set(ref _showAlerts, value); }
    public bool HasGroups => Groups.Count > 0;

    public bool Advanced
    {
        get => _advanced;
        private set
        {
            // Set returns false for an unchanged value, so repeated config pushes with the same
            // flag neither restart the timer nor trigger extra polls.
            if (!Set(ref _advanced, value))
            {
                return;
            }
            if (value)
            {
                _sensorTimer.Start();
                // Polls once at once instead of waiting a full interval; the setter cannot await,
                // so the task is discarded.
                _ = PollSensorsAsync();
            }
            else
            {
                _sensorTimer.Stop();
            }
        }
    }

    /// <summary>Lista de cards com nomes, para o diálogo de personalizar.</summary>
    public (IReadOnlyList<(string Key, string Label)> Temperatures, IReadOnlyList<(string Key, string Label)> Groups) AvailableCards()
    {
        // Temperature labels come from the fixed cards; group keys are built from config group ids
        // and labelled with the group names, and there are none before a config exists.
        var temps = PanelCards.Temperatures.Select(k => (k, _temperatureCards[k].Label)).ToList();
        var groups = (_connection.Config?.Groups ?? new List<Group>())
            .Select(g => (PanelCards.Group(g.Id), g.Name)).ToList();
        return (temps, groups);
    }

    /// <summary>Todas as chaves conhecidas + alertas (inclusive as não visíveis).</summary>
    public IReadOnlyList<string> AllCardKeys()
    {
        var (temps, groups) = AvailableCards();
        var keys = new List<string>();
        keys.AddRange(temps.Select(t => t.Key));
        keys.AddRange(groups.Select(g => g.Key));
        // The alerts key is always added, after temperatures and groups; PanelLayout.Visible
        // filters and orders this full set.
        keys.Add(PanelCards.Alerts);
        return keys;
    }

    public void SetConnected(bool connected)
    {
        Connected = connected;
        ConnectionText = connected ? "" : "O serviço FanTray não está rodando. Tentando reconectar…";
        // Clearing the temperature cards on disconnect keeps stale readings off screen.
        if (!connected)
        {
            foreach (var tc in _temperatureCards.Values)
            {
                tc.Clear();
            }
        }
        Devices.SetConnected(connected);
        Curves.SetConnected(connected);
        Airflow.SetConnected(connected);
        Automation.SetConnected(connected);
        Settings.SetConnected(connected);
        History.SetConnected(connected);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Config nova (primeira, ou após aplicar): formulários e layout.</summary>
    public void SetConfig(AppConfig config)
    {
        Devices.SetConfig(config);
        Curves.SetConfig(config);
        Airflow.SetConfig(config);
        Automation.SetConfig(config);
        Settings.SetConfig(config);
        // Set before ApplyLayout, so a config saved with advanced on starts the sensor timer as
        // soon as it loads.
        Advanced = config.Panel.Advanced;
        ApplyLayout(config);
    }

    /// <summary>Grava o layout no serviço (updateConfig) e reaplica local de imediato.</summary>
    public async Task<string?> SavePanelPreferencesAsync(PanelPreferences prefs)
    {
        try
        {
            await _connection.UpdateConfigAsync(c =>
            {
                // Copies the lists, so later edits to prefs do not change the config.
                c.Panel.HiddenCards = [.. prefs.HiddenCards];
                c.Panel.CardOrder = [.. prefs.CardOrder];
            });
            // Reapplies the layout at once from the connection's current config rather than
            // waiting for the next status push. Null means success; otherwise the error message is
            // returned to the caller.
            var cfg = _connection.Config;
            if (cfg is not null)
            {
                ApplyLayout(cfg);
            }
            return null;
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            return ex.Message;
        }
    }

    private async Task SetAdvancedAsync(bool on)
    {
        // The UI flips first; if the update fails, the catch leaves it flipped.
        Advanced = on;
        try
        {
            await _connection.UpdateConfigAsync(c => c.Panel.Advanced = on);
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            // o toggle já foi aplicado na UI; a próxima config do serviço o realinha
        }
    }

    private void ApplyLayout(AppConfig config)
    {
        var visible = PanelLayout.Visible(AllCardKeys(), config.Panel);
        // Identical key lists return here. Hiding one group card shortens the list, so every
        // collection below is rebuilt.
        if (visible.SequenceEqual(_layoutKey))
        {
            return;
        }
        _layoutKey = visible;

        TemperatureCards.Clear();
        // Iterating over visible keeps the configured CardOrder as display order.
        foreach (var key in visible.Where(_temperatureCards.ContainsKey))
        {
            TemperatureCards.Add(_temperatureCards[key]);
        }
        Groups.Clear();
        foreach (var key in visible.Where(PanelCards.IsGroup))
        {
            var id = PanelCards.GroupId(key);
            if (!_groupCards.TryGetValue(id, out var card))
            {
                _groupCards[id] = card = new GroupCardViewModel(id);
            }
            Groups.Add(card);
        }
        // The alerts panel follows the same hide and show rule as the other cards.
        ShowAlerts = visible.Contains(PanelCards.Alerts);
        // HasGroups is computed from Groups, so its change must be raised by hand.
        Raise(nameof(HasGroups));
    }

    /// <summary>Estado vivo do serviço — hot path.</summary>
    public void Update(ServiceStatus status)
    {
        var config = _connection.Config;
        var state = status.Engine;
        // Any status push means the service is reachable, so the first one after a disconnect
        // restores the connected state.
        if (!Connected)
        {
            SetConnected(true);
        }

        // For example, a simulated run with control on and backend "X" reads "SIMULADO · controle
        // ativo · X".
        StatusText = (status.Simulated ? "SIMULADO · " : "")
                   + (status.ControlEnabled ? "controle ativo" : "somente leitura")
                   + " · " + status.Backend;

        // Without engine state or config, only the status text changes, and the child tabs are not
        // updated.
        if (state is null || config is null)
        {
            return;
        }

        var roles = config.Sensors;
        _temperatureCards[PanelCards.Cpu].Update(roles.CpuTemperatureId, state, _history, config.TrayIcon);
        _temperatureCards[PanelCards.Gpu].Update(roles.GpuTemperatureId, state, _history, config.TrayIcon);
        _temperatureCards[PanelCards.Liquid].Update(roles.LiquidTemperatureId, state, _history, config.TrayIcon);
        _temperatureCards[PanelCards.Board].Update(roles.MotherboardTemperatureId, state, _history, config.TrayIcon);
        Usage.Update(status.Usage, _history, state.Timestamp);

        var mode = config.FindMode(state.ActiveModeId);
        _activeModeId = state.ActiveModeId;
        ModeName = mode?.Name ?? state.ActiveModeId;
        ModeBrush = BrushFor(mode?.Color);
        // Runs on every push; the key comparison makes it cheap, and it still picks up groups
        // added in config.
        ApplyLayout(config);

        foreach (var gs in state.Groups)
        {
            // Groups without a cached card (never visible) are skipped.
            if (_groupCards.TryGetValue(gs.GroupId, out var card))
            {
                card.Update(gs, state, config);
            }
        }
        // Engine alerts come first, with the critical flag taken from severity; conflicts and
        // notices are never marked critical.
        var alerts = state.Alerts.Select(a => new AlertItem(a.Message, a.Severity == AlertSeverity.Critical))
            .Concat(status.Conflicts.Select(c => new AlertItem(c, false)))
            .Concat(status.Notices.Select(n => new AlertItem(n, false)))
            .ToList();
        // AlertItem equality decides this, and the collection is replaced only when SequenceEqual
        // finds a difference, which avoids needless churn in the UI.
        if (!alerts.SequenceEqual(Alerts))
        {
            Alerts.Clear();
            foreach (var a in alerts)
            {
                Alerts.Add(a);
            }
        }
        // Detail views are kept up to date only while the advanced view is on.
        if (Advanced)
        {
            UpdateAdvanced(state, config);
        }

        Devices.Update(status);
        Curves.Update(status);
        Airflow.Update(status);
        Automation.Update(status);
        Settings.Update(status);
        History.Tick();
    }

    private void UpdateAdvanced(EngineState state, AppConfig config)
    {
        // Sync ensures every group id is cached before the loop indexes _groupDetails directly.
        Sync(GroupDetails, _groupDetails, state.Groups.Select(g => g.GroupId), id => new GroupDetailViewModel(id));
        foreach (var detail in state.Groups)
        {
            _groupDetails[detail.GroupId].Update(detail, state, _history,
                _groupCards.GetValueOrDefault(detail.GroupId)?.OverrideText);
        }
        Sync(DeviceDetails, _deviceDetails, state.Devices.Select(d => d.DeviceId), id => new DeviceDetailViewModel(id));
        foreach (var device in state.Devices)
        {
            _deviceDetails[device.DeviceId].Update(device, config.FindDevice(device.DeviceId), config, state, _history);
        }
    }

    /// <summary>
    /// Creates missing cached items, then rebuilds target only when its order or members differ.
    /// For example, ids [a, b] with target [b, a] rebuild to [a, b]. The cache never shrinks, so
    /// items for vanished ids stay stored.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> target, Dictionary<string, T> cache,
        IEnumerable<string> ids, Func<string, T> create)
    {
        var ordered = ids.ToList();
        foreach (var id in ordered.Where(id => !cache.ContainsKey(id)))
        {
            cache[id] = create(id);
        }
        var desired = ordered.Select(id => cache[id]).ToList();
        if (desired.SequenceEqual(target))
        {
            return;
        }
        target.Clear();
        foreach (var item in desired)
        {
            target.Add(item);
        }
    }

    private async Task PollSensorsAsync()
    {
        // Sensores são pull, não no hot path — só sob a lupa
        if (!Advanced || !_connection.IsConnected || _polling)
        {
            return;
        }
        _polling = true;
        try
        {
            var node = await _connection.RequestAsync(IpcCommands.ReadSensors, null);
            var readings = IpcProtocol.FromNode<List<SensorReading>>(node) ?? [];
            // GroupBy keeps hardware names in order of first appearance, and that order is
            // compared against the existing titles.
            var grouped = readings.GroupBy(r => r.HardwareName).ToList();
            // Rebuilds when hardware titles differ in order, when the total row count differs, or
            // when the set of reading ids differs. Otherwise only values are refreshed.
            if (!grouped.Select(g => g.Key).SequenceEqual(SensorGroups.Select(g => g.Title))
                || grouped.Sum(g => g.Count()) != SensorGroups.Sum(g => g.Rows.Count)
                || !SensorGroups.SelectMany(g => g.Rows).Select(r => r.Id).ToHashSet().SetEquals(readings.Select(r => r.Id)))
            {
                SensorGroups.Clear();
                foreach (var hardware in grouped)
                {
                    var group = new SensorGroupViewModel(hardware.Key);
                    // Rows are sorted by kind, then by name using the current culture.
                    foreach (var reading in hardware.OrderBy(r => r.Kind).ThenBy(r => r.Name, StringComparer.CurrentCulture))
                    {
                        if (!_sensorRows.TryGetValue(reading.Id, out var row))
                        {
                            _sensorRows[reading.Id] = row = new SensorRowViewModel(reading.Id, reading.Name, reading.Kind);
                        }
                        group.Rows.Add(row);
                    }
                    SensorGroups.Add(group);
                }
            }
            foreach (var reading in readings)
            {
                // Every id is in _sensorRows here: either the rebuild just added it, or the id set
                // matched rows already cached.
                _sensorRows[reading.Id].Update(reading.Value, reading.Kind);
            }
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            // próximo ciclo tenta de novo
        }
        finally
        {
            // Cleared in finally, so a failed request does not block later polls.
            _polling = false;
        }
    }
}
