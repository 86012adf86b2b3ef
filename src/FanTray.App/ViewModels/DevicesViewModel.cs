using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using FanTray.App.Services;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>
/// Device list + per-device editor. The left column lists devices; the right column edits the selected one.
/// Saving applies the change through the service.
/// </summary>
public sealed class DevicesViewModel : ObservableObject
{
    /// <summary>
    /// The observable list of device rows shown in the left column.
    /// </summary>
    public ObservableCollection<DeviceRowViewModel> Rows { get; } = [];

    /// <summary>
    /// Selectable fan controls for the editor, after a leading "none" entry.
    /// </summary>
    public ObservableCollection<Option<string>> ControlOptions { get; } = [];

    /// <summary>
    /// Selectable RPM sensors for the editor, after a leading "none" entry.
    /// </summary>
    public ObservableCollection<Option<string>> RpmOptions { get; } = [];

    /// <inheritdoc cref="Labels.DeviceTypes"/>
    public IReadOnlyList<Option<DeviceType>> TypeOptions => Labels.DeviceTypes;

    /// <inheritdoc cref="Labels.HeaderModes"/>
    public IReadOnlyList<Option<HeaderMode>> HeaderModeOptions => Labels.HeaderModes;

    /// <inheritdoc cref="Labels.Sizes"/>
    public IReadOnlyList<int> SizeOptions => Labels.Sizes;

    /// <summary>
    /// The roles a pending fan can be assigned.
    /// </summary>
    public IReadOnlyList<Option<FanRole>> RoleOptions { get; } =
        [.. FanTray.Core.Model.FanRoles.All.Select(r => new Option<FanRole>(r.Role, r.Label))];

    private readonly ServiceConnection _connection;
    private DeviceRowViewModel? _selected;
    private DeviceEditorViewModel? _editor;
    private string? _message;
    private bool _messageIsError;
    private bool _connected;
    private bool _busy;
    private string? _identifyingId;
    private bool _sensorsLoaded;
    private string _liveText = "";
    private string _pendingTitle = "";
    private string _identifyHint = "";
    private string _controlText = "";
    private bool _canChooseControl = true;

    /// <summary>
    /// Creates the view-model and wires its commands to the service connection.
    /// </summary>
    public DevicesViewModel(ServiceConnection connection)
    {
        _connection = connection;
        // Saving needs a connection, no operation in progress, and unsaved edits.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(),
            _ => _connected && !_busy && (Editor?.IsDirty ?? false));
        DiscardCommand = new RelayCommand(_ => ReloadEditor(),
            _ => Editor?.IsDirty ?? false);
        // Needs a saved control. It is allowed when the engine drives the device, or when the
        // device is pending and its control is writable (&& binds before ||).
        IdentifyCommand = new RelayCommand(async _ => await IdentifyAsync(),
            _ => _connected && !_busy && Editor?.OriginalControlId is not null
                 && (_selectedDriven || Editor.NeedsIdentification && _selectedWritable));
        // canExecute checks that the parameter is a FanRole before execute casts it.
        AssignRoleCommand = new RelayCommand(async p => await AssignRoleAsync((FanRole)p),
            p => _connected && !_busy && p is FanRole && (Editor?.NeedsIdentification ?? false));
        // Calibration also requires that the engine currently drives the device.
        CalibrateCommand = new RelayCommand(_ => Calibrate(),
            _ => _connected && !_busy && CanCalibrate && _selectedDriven);
    }

    /// <summary>
    /// The ICommand command that saves the edited device's changes.
    /// </summary>
    public ICommand SaveCommand { get; }
    /// <summary>
    /// The ICommand command that discards unsaved edits and reloads the editor.
    /// </summary>
    public ICommand DiscardCommand { get; }
    /// <summary>
    /// The ICommand command that runs a short full-speed identification run on the edited device.
    /// </summary>
    public ICommand IdentifyCommand { get; }

    /// <summary>
    /// The ICommand command that launches the calibration window for the edited device.
    /// </summary>
    public ICommand CalibrateCommand { get; }

    /// <summary>
    /// The ICommand command that assigns the pending FanRole to the edited device.
    /// </summary>
    public ICommand AssignRoleCommand { get; }

    /// <summary>
    /// Banner shown while a pending fan is being identified ("Fan não identificada (3 de 8)").
    /// </summary>
    public string PendingTitle
    {
        get => _pendingTitle;
        private set => Set(ref _pendingTitle, value);
    }

    /// <summary>
    /// One-line instruction under <see cref="PendingTitle"/>, naming the likeliest header.
    /// </summary>
    public string IdentifyHint
    {
        get => _identifyHint;
        private set => Set(ref _identifyHint, value);
    }

    /// <summary>
    /// Whether any device still needs identification — drives the banner.
    /// </summary>
    public bool HasPending => Rows.Any(r => r.Pending);

    /// <summary>
    /// Raised when the UI should open the live calibration window for the given device id.
    /// </summary>
    public Action<string>? CalibrationRequested { get; set; }

    /// <summary>
    /// The currently selected row in the device list; changing it reloads the editor for that device.
    /// </summary>
    public DeviceRowViewModel? Selected
    {
        get => _selected;
        set { if (Set(ref _selected, value)) ReloadEditor(); }
    }

    /// <summary>
    /// The editor view-model bound to the selected device's detail panel; null when no row is selected.
    /// </summary>
    public DeviceEditorViewModel? Editor
    {
        get => _editor;
        private set => Set(ref _editor, value);
    }

    /// <summary>
    /// Status or error message shown in the device panel's feedback toolbar.
    /// </summary>
    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    /// <summary>
    /// Whether <see cref="Message"/> describes an error (styled in red) rather than a neutral message.
    /// </summary>
    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    /// <summary>
    /// The "Agora: X rpm · Y%" line for the selected device, from the last status frame.
    /// </summary>
    public string LiveText
    {
        get => _liveText;
        private set => Set(ref _liveText, value);
    }

    /// <summary>
    /// What the control is driving right now, or "" offline.
    /// </summary>
    public string ControlText
    {
        get => _controlText;
        private set => Set(ref _controlText, value);
    }

    /// <summary>
    /// Whether the writable-control picker makes sense for the edited device.
    /// </summary>
    public bool CanChooseControl
    {
        get => _canChooseControl;
        private set => Set(ref _canChooseControl, value);
    }

    /// <summary>
    /// Whether the edited device has both a control and an RPM sensor saved, no unsaved edits and is controlled.
    /// </summary>
    private bool CanCalibrate
    {
        get
        {
            var editor = Editor;
            // Uses the original ids, so an unsaved picker change doesn't count. Pumps and devices
            // that are not controlled are excluded.
            return editor is not null && editor.OriginalControlId is not null && editor.OriginalRpmSensorId is not null
                   && editor.Type != DeviceType.Pump && !editor.IsDirty && editor.Controlled;
        }
    }

    /// <summary>
    /// Whether the selected device is driven by the engine.
    /// </summary>
    private bool _selectedDriven = true;

    /// <summary>
    /// Whether the selected device has a writable fan control — the only ones
    /// identification can actually drive at full speed.
    /// </summary>
    private bool _selectedWritable = true;

    /// <summary>
    /// Records the connection state; loads the sensor pickers on the first connection.
    /// </summary>
    public void SetConnected(bool connected)
    {
        _connected = connected;
        // Fire-and-forget. A failed load leaves _sensorsLoaded false, so the next connect tries
        // again.
        if (connected && !_sensorsLoaded) _ = LoadSensorsAsync();
        // _connected and _busy are plain fields, so the commands must be asked to re-check
        // CanExecute.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Rebuilds the device rows from the config, keeping the selection where possible.
    /// </summary>
    public void SetConfig(AppConfig config)
    {
        // Rows are rebuilt as new objects, so the selection is restored by id. Without a match it
        // goes to the first pending row, then the first row.
        var selectedId = Selected?.Id;
        Rows.Clear();
        foreach (var device in config.Devices)
        {
            var row = new DeviceRowViewModel(device.Id);
            row.Load(device);
            Rows.Add(row);
        }
        // The backing field is set directly to skip the setter's ReloadEditor; the notification is
        // raised manually.
        _selected = Rows.FirstOrDefault(r => r.Id == selectedId)
                    ?? Rows.FirstOrDefault(r => r.Pending) ?? Rows.FirstOrDefault();
        Raise(nameof(Selected));
        Raise(nameof(HasPending));

        // Unsaved edits of the still-selected device survive a reload.
        if (Editor is not { IsDirty: true } || Editor.Id != _selected?.Id) ReloadEditor();
    }

    /// <summary>
    /// Handles one status frame; merges the live "Agora" line into every row so the list repaints itself.
    /// </summary>
    public void Update(ServiceStatus status)
    {
        // A frame without engine state has nothing to show yet.
        if (status.Engine is not { } engine) return;

        foreach (var row in Rows)
        {
            // A row with no engine entry gets empty live text.
            var live = engine.Devices.FirstOrDefault(x => x.DeviceId == row.Id);
            // RPM and duty are joined with " · ", and missing parts are dropped, so a row may show
            // both, one, or nothing.
            row.LiveText = live is null ? ""
                : string.Join(" · ", new[] { live.Rpm is { } rpm ? $"{rpm.ToString("F0", Labels.PtBr)} rpm" : null,
                    ShownDuty.Of(live, engine) is { } d ? Labels.Pct(d) : null }.OfType<string>());
        }
        // The "Agora:" line appears only when the selected row has live data.
        LiveText = Rows.FirstOrDefault(r => r.Id == Selected?.Id)?.LiveText is { Length: > 0 } selectedLive
            ? $"Agora: {selectedLive}" : "";

        var editedStatus = engine.Devices.FirstOrDefault(x => x.DeviceId == Editor?.Id);
        var device = Editor is null ? null : _connection.Config?.FindDevice(Editor.Id);
        ControlText = editedStatus is null || device is null ? "" : Labels.Control(editedStatus.Control, device.Type);
        // With no status for the edited device, Control is null. That null leaves the picker
        // enabled and the control counted writable, but not driven.
        CanChooseControl = editedStatus?.Control is not (DeviceControl.OffOnly or DeviceControl.FixedHighOnly);
        _selectedDriven = editedStatus?.Control == DeviceControl.FanTray;
        _selectedWritable = editedStatus?.Control is not (DeviceControl.OffOnly or DeviceControl.FixedHighOnly
            or DeviceControl.NoFanHardware);
        // The hint is shown only for a pending device that appears in this frame.
        IdentifyHint = Editor?.NeedsIdentification == true && editedStatus is not null
            ? FanTray.Core.Model.FanRoles.Hint(editedStatus.Rpm) ?? "" : "";

        // A finished identification procedure: reflect it and free the buttons.
        if (status.Procedure is { Kind: ProcedureKind.Identify } proc
            && proc.DeviceId == _identifyingId
            && _busy)
        {
            // Progress messages are shown while the run goes on; the error styling applies only
            // when the procedure reports an error.
            Show(proc.Finished ? proc.Error ?? $"Pronto. Achou a \"{proc.DeviceName}\"?" : proc.Message, proc.Error is not null);
            // Until the run finishes, _busy stays set and the buttons stay disabled.
            if (!proc.Finished) return;
            (_busy, _identifyingId) = (false, null);
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Loads all sensors from the service and populates the control and RPM sensor pickers.
    /// </summary>
    private async Task LoadSensorsAsync()
    {
        // IPC, invalid-operation and IO failures are swallowed here, leaving the pickers as they
        // were.
        try
        {
            var sensors = await _connection.ListSensorsAsync();
            // The bound collections are filled on the UI dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Fill(ControlOptions, "Nenhum (ligado direto na fonte)",
                    sensors.Where(s => s.Kind == SensorKind.Control));
                Fill(RpmOptions, "Nenhum (sem fio de RPM)",
                    sensors.Where(s => s.Kind == SensorKind.Fan));
                _sensorsLoaded = true;
                // The editor is rebuilt so the combos match the now-filled options; this drops any
                // unsaved edits.
                ReloadEditor();
            });
        }
        catch (Exception e) when (e is IpcCommandException or InvalidOperationException or IOException) { }
    }

    /// <summary>
    /// Clears a picker and fills it with a leading "none" entry followed by one entry per sensor.
    /// </summary>
    private static void Fill(ObservableCollection<Option<string>> target, string none,
        IEnumerable<SensorInfo> sensors)
    {
        target.Clear();
        // The "" id is the "none" entry, which ControlChoice and RpmChoice map to null.
        target.Add(new Option<string>("", none));
        foreach (var s in sensors) target.Add(new Option<string>(s.Id, $"{s.Name} — {s.HardwareName}"));
    }

    /// <summary>
    /// Rebuilds the editor from the currently selected device; discards unsaved edits.
    /// </summary>
    private void ReloadEditor()
    {
        // Editor is null when nothing is selected, no config is loaded, or the device is missing
        // from it.
        var device = Selected is null ? null : _connection.Config?.FindDevice(Selected.Id);
        Editor = device is null ? null : new DeviceEditorViewModel(device);
        Message = null;

        // The pending queue, top to bottom — count and position for the "1 de 3" banner.
        var pending = Rows.Where(r => r.Pending).ToList();
        // The index is -1 when the selected row isn't pending, which leaves the banner empty. With
        // pending A, B, C and B selected, it shows "(2 de 3)".
        var index = pending.FindIndex(r => r.Id == Selected?.Id);
        PendingTitle = index < 0 ? "" : $"Fan não identificada ({index + 1} de {pending.Count})";
        IdentifyHint = "";
    }

    /// <summary>
    /// Assigns a role to the fan being identified in one config edit, then opens the next pending fan.
    /// </summary>
    private async Task AssignRoleAsync(FanRole role)
    {
        if (Editor is not { } editor) return;
        // _busy disables the commands until the finally block clears it.
        _busy = true;
        try
        {
            string? error = null;
            await _connection.UpdateConfigAsync(config =>
            {
                // A rejected assignment is thrown as InvalidOperationException, one of the types
                // the catch below shows as an error.
                error = FanTray.Core.Model.FanRoles.Assign(config, editor.Id, role);
                if (error is not null) throw new InvalidOperationException(error);
            });

            // The saved config says which device comes next.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The next pending device is read from the saved config, skipping the one just
                // assigned.
                var next = _connection.Config!.Devices.FirstOrDefault(d => d.NeedsIdentification && d.Id != editor.Id);
                var done = _connection.Config.FindDevice(editor.Id)?.Name ?? editor.Name;
                // Cleared so SetConfig doesn't restore the just-assigned device by id.
                _selected = null;
                SetConfig(_connection.Config!);
                // When nothing is left pending, the selection stays on the device just assigned.
                Selected = next is null ? Rows.FirstOrDefault(r => r.Id == editor.Id)
                    : Rows.FirstOrDefault(r => r.Id == next.Id);
                Show(next is null
                    ? $"Pronto: \"{done}\" salvo. Todas as fans foram identificadas — o FanTray já controla as que você escolheu."
                    : $"\"{done}\" salvo. Agora a próxima.", false);
            });
        }
        catch (Exception e) when (e is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            Show(e.Message, true);
        }
        finally
        {
            _busy = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Applies the editor's form to the device in the config; notes when a calibration was discarded due to a hardware change.
    /// </summary>
    private async Task SaveAsync()
    {
        if (Editor is not { } editor) return;
        string? error = null;
        _busy = true;
        try
        {
            // Read before saving, because the editor rebuilt afterwards compares against the new
            // ids and would report no change.
            var hardwareChanged = editor.HardwareChanged;
            var warnings = await _connection.UpdateConfigAsync(config =>
            {
                var device = config.FindDevice(editor.Id);
                // A device missing from the config is left alone without an error.
                if (device is not null) error = editor.ApplyTo(device);
                if (error is not null) throw new InvalidOperationException(error);
            });
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                SetConfig(_connection.Config!);   // re-load, re-baseline
                ReloadEditor();                   // SetConfig keeps this device's dirty editor
                Show("Salvo." + (hardwareChanged ? " A calibração antiga foi apagada porque o header mudou." : "")
                     + (warnings.Count > 0 ? " Avisos: " + string.Join(" ", warnings) : ""), false);
            });
        }
        catch (Exception e) when (e is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            Show(e.Message, true);
        }
        finally
        {
            _busy = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Runs a full-speed identification on the edited device via the service.
    /// </summary>
    private async Task IdentifyAsync()
    {
        if (Editor is not { } editor) return;
        _busy = true;
        // Lets Update match procedure frames to this run.
        _identifyingId = editor.Id;
        Show(editor.NeedsIdentification
            ? "Girando esta fan a 100 % por 6 s — olhe dentro do gabinete qual acelerou…"
            : $"\"{editor.Name}\" a 100 % por 3 s, as demais a 30 %…", false);
        try
        {
            // On success _busy stays set; Update clears it when a finished Identify frame for this
            // device arrives.
            await _connection.RequestAsync(IpcCommands.Identify, new DeviceArgs(editor.Id));
        }
        catch (Exception e) when (e is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            _busy = false;
            Show(e.Message, true);
        }
    }

    /// <summary>
    /// Raises <see cref="CalibrationRequested"/> with the edited device's id, if any.
    /// </summary>
    private void Calibrate()
    {
        if (Editor is { } editor) CalibrationRequested?.Invoke(editor.Id);
    }

    /// <summary>
    /// Sets the feedback message and its error styling.
    /// </summary>
    private void Show(string message, bool error)
    {
        Message = message;
        MessageIsError = error;
    }
}

/// <summary>
/// One of the flyout's mode buttons. <see cref="IsActive"/> is update-only:
/// it reflects <c>EngineState.ActiveModeId</c>.
/// </summary>
public sealed class ModeItem : ObservableObject
{
    private bool _isActive;

    /// <summary>
    /// Constructs a mode item; Accent and ActiveBackground brushes are derived from color and frozen.
    /// </summary>
    public ModeItem(string id, string name, string glyph, System.Windows.Media.Color color)
    {
        Id = id;
        Name = name;
        Glyph = glyph;
        // Frozen brushes can be shared across threads and bound without change tracking.
        Accent = Freeze(new System.Windows.Media.SolidColorBrush(color));
        // Alpha 64 of 255 gives roughly 25 % opacity over the same RGB.
        ActiveBackground = Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(64, color.R, color.G, color.B)));
    }

    /// <summary>
    /// The mode key this item maps to.
    /// </summary>
    public string Id { get; }
    /// <summary>
    /// The human-readable display name shown on the card.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// A short text glyph rendered above the mode name.
    /// </summary>
    public string Glyph { get; }
    /// <summary>
    /// The accent brush. Frozen; safe to bind.
    /// </summary>
    public System.Windows.Media.SolidColorBrush Accent { get; }
    /// <summary>
    /// A translucent tint of the accent, used as the card background when this is the active mode. Frozen.
    /// </summary>
    public System.Windows.Media.SolidColorBrush ActiveBackground { get; }

    /// <summary>
    /// Matched against <c>EngineState.ActiveModeId</c>; drives the active styling.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    /// <summary>
    /// Freezes a brush and returns it.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Freeze(System.Windows.Media.SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }
}

/// <summary>
/// One configuration-problem row; <see cref="Critical"/> marks the severe ones.
/// </summary>
public sealed record AlertItem(string Message, bool Critical);
