/*
 * Edits fan curves for one mode and one group at a time inside a serialized clone of the app
 * config, with string, bool and enum properties that mirror the selected curve's fields for the
 * view. Setters parse the text and write it into the draft curve, then call Changed, which marks
 * the (mode, group) pair dirty, counts the edit, revalidates, refreshes the unsaved label and
 * recomputes the live preview from the connection's last status. SetConfig rebuilds the draft from
 * an incoming config and lays unsaved curves over it. The save paths send only the affected curves
 * to the service through UpdateConfigAsync inside RunAsync, then reload from the connection's
 * config on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FanTray.App.Services;
using FanTray.Core.Config;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>
/// Editor de curvas: um duty por modo e por grupo (escolher origens/combinação, pontos,
/// histerese, 0 RPM).
///
/// Ele edita uma cópia do config (<see cref="_draft"/>) e só conversa com o serviço na
/// hora de <b>Salvar</b>. As curvas editadas vão como um <b>patch</b>: o serviço aplica
/// sobre o config que <b>ele</b> tem — assim a GUI nunca grava por cima de um arquivo
/// antigo. Só o <b>preview</b> usa o rascunho. Depois de gravar a GUI recarrega o config
/// do serviço.
/// </summary>
public sealed partial class CurvesViewModel : ObservableObject
{
    private static readonly CultureInfo PtBr = Labels.PtBr;

    private readonly ServiceConnection _connection;
    /// <summary>
    /// Pairs of (mode id, group id) whose draft curve holds unsaved edits. Being a set, repeated
    /// edits of one pair keep a single entry. It drives Save and Discard, DirtyText, which curves
    /// SetConfig keeps over a reload, and which curves SaveAsync sends.
    /// </summary>
    private readonly HashSet<(string Mode, string Group)> _dirty = new();

    /// <summary>
    /// Null before the first SetConfig and after Discard when the connection has no config; then
    /// Curve and Group are null and most setters only store their text.
    /// </summary>
    private AppConfig? _draft;
    private string? _modeId;
    private string? _groupId;
    private IReadOnlyList<CurvePoint>? _points;
    private int _selectedIndex = -1;
    /// <summary>
    /// Text fields keep the raw input as typed, so an invalid entry stays visible in the view while
    /// the draft holds NaN or keeps its old value.
    /// </summary>
    private string _pointTemperature = "";
    private string _pointDuty = "";
    private bool _isFixed;
    private string _fixedDuty = "";
    private TemperatureCombination _combination;
    private string _rise = "";
    private string _fall = "";
    private string _deadband = "";
    private bool _allowZeroRpm;
    private string _zeroBelow = "";
    private bool _connected;
    private bool _busy;
    /// <summary>
    /// Incremented by every Changed; SaveAsync compares it before and after the service call to
    /// detect edits made while the save was in flight.
    /// </summary>
    private int _edits;
    private bool _sensorsLoaded;
    /// <summary>
    /// While set, setters and SourcesChanged only update their backing fields and leave the draft
    /// and _dirty untouched.
    /// </summary>
    private bool _loading;
    private bool _messageIsError;
    /// <summary>
    /// NaN means unknown; Update writes NaN whenever temperature, live duty or preview target
    /// cannot be computed.
    /// </summary>
    private double _currentTemperature = double.NaN;
    private double _currentDuty = double.NaN;
    private double _previewDuty = double.NaN;
    private bool _canZeroRpm;
    private bool _isPump;
    private double _minimumDuty;
    private string _liveText = "";
    private string _dirtyText = "";
    private string _groupNote = "";
    private string? _message;
    private Brush _lineBrush = Brushes.DodgerBlue;
    private IReadOnlyList<SensorInfo> _sensors = [];

    public CurvesViewModel(ServiceConnection connection)
    {
        _connection = connection;

        // HasErrors reflects only the Issues of the curve currently shown, so other dirty curves
        // are not checked here.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => _connected && !_busy && _dirty.Count > 0 && !HasErrors);
        // Needs a mode with id "custom" in the draft and a selected mode other than it.
        SaveAsCustomCommand = new RelayCommand(async _ => await SaveAsCustomAsync(),
            _ => _connected && !_busy && Curve is not null && !HasErrors && _modeId != "custom" && _draft?.FindMode("custom") is not null);
        RestoreDefaultCommand = new RelayCommand(async _ => await RestoreDefaultAsync(), _ => _connected && !_busy && Curve is not null);
        // Discard works offline, because it only resets local state.
        DiscardCommand = new RelayCommand(_ => Discard(), _ => _dirty.Count > 0);
    }

    public ObservableCollection<Option<string>> Modes { get; } = [];
    public ObservableCollection<Option<string>> Groups { get; } = [];
    public ObservableCollection<SourceOption> Sources { get; } = [];
    public ObservableCollection<string> Issues { get; } = [];

    public IReadOnlyList<Option<TemperatureCombination>> Combinations { get; } =
    [
        new Option<TemperatureCombination>(TemperatureCombination.Max, "Maior temperatura"),
        new Option<TemperatureCombination>(TemperatureCombination.Average, "Média"),
    ];

    public ICommand SaveCommand { get; }
    public ICommand SaveAsCustomCommand { get; }
    public ICommand RestoreDefaultCommand { get; }
    public ICommand DiscardCommand { get; }

    public string? SelectedModeId
    {
        get => _modeId;
        // Set returns true only when the value changed, so the curve is reloaded only for a real
        // change of selection.
        set { if (Set(ref _modeId, value)) LoadCurve(); }
    }

    public string? SelectedGroupId
    {
        get => _groupId;
        set { if (Set(ref _groupId, value)) LoadCurve(); }
    }

    public IReadOnlyList<CurvePoint>? Points
    {
        get => _points;
        set
        {
            // Set reports no change, a load is in progress, there is no curve, or the value is
            // null; in each case the draft stays as it is.
            if (!Set(ref _points, value) || _loading || Curve is not { } curve || value is null) return;
            // Copies into a new list, so the draft does not share the list instance handed in by
            // the view.
            curve.Points = [.. value];
            Changed();
            ShowSelectedPoint();
        }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set { if (Set(ref _selectedIndex, value)) ShowSelectedPoint(); }
    }

    public bool HasSelection => _points is not null && _selectedIndex >= 0 && _selectedIndex < _points.Count;

    public string PointTemperature
    {
        get => _pointTemperature;
        set { if (Set(ref _pointTemperature, value)) EditSelected(); }
    }

    public string PointDuty
    {
        get => _pointDuty;
        set { if (Set(ref _pointDuty, value)) EditSelected(); }
    }

    public bool IsFixed
    {
        get => _isFixed;
        set
        {
            if (!Set(ref _isFixed, value) || _loading || Curve is not { } curve) return;
            // Switching on uses the parsed FixedDuty text, or 100 when it does not parse. For
            // example, empty text gives 100 and "abc" also gives 100, but only empty text is
            // replaced by "100". Switching off stores null.
            curve.FixedDuty = value ? float.TryParse(FixedDuty, NumberStyles.Float, PtBr, out var f) ? f : 100f : null;
            // Writes the backing field and raises the notification directly, so the FixedDuty
            // setter does not run and call Changed a second time.
            if (value && string.IsNullOrEmpty(FixedDuty)) { _fixedDuty = "100"; Raise(nameof(FixedDuty)); }
            Changed();
        }
    }

    public string FixedDuty
    {
        get => _fixedDuty;
        set
        {
            // Text typed while the curve is not fixed is kept only as text; unparseable text
            // becomes NaN, which Validate reports.
            if (!Set(ref _fixedDuty, value) || _loading || Curve is not { } curve || !IsFixed) return;
            curve.FixedDuty = float.TryParse(value, NumberStyles.Float, PtBr, out var f) ? f : float.NaN;
            Changed();
        }
    }

    public TemperatureCombination Combination
    {
        get => _combination;
        set
        {
            if (!Set(ref _combination, value) || _loading || Curve is not { } curve) return;
            curve.Combination = value;
            Changed();
        }
    }

    public string RisePerSecond
    {
        get => _rise;
        set { if (Set(ref _rise, value)) EditHysteresis(); }
    }

    public string FallPerSecond
    {
        get => _fall;
        set { if (Set(ref _fall, value)) EditHysteresis(); }
    }

    public string DeadbandC
    {
        get => _deadband;
        set { if (Set(ref _deadband, value)) EditHysteresis(); }
    }

    public bool AllowZeroRpm
    {
        get => _allowZeroRpm;
        set
        {
            if (!Set(ref _allowZeroRpm, value) || _loading || Curve is not { } curve) return;
            curve.AllowZeroRpm = value;
            Changed();
        }
    }

    public string ZeroRpmBelowC
    {
        get => _zeroBelow;
        set
        {
            if (!Set(ref _zeroBelow, value) || _loading || Curve is not { } curve) return;
            // Invalid text becomes NaN; Validate flags it, and ZeroRpmBelowCValue falls back to 50
            // for the slider.
            curve.ZeroRpmBelowC = float.TryParse(value, NumberStyles.Float, PtBr, out var f) ? f : float.NaN;
            Changed();
        }
    }

    /// <summary>Vincula o slider "abaixo de" à curva (valor inválido = 50 °C).</summary>
    public double ZeroRpmBelowCValue => Curve is { } curve && float.IsFinite(curve.ZeroRpmBelowC) ? curve.ZeroRpmBelowC : 50d;

    public bool CanZeroRpm { get => _canZeroRpm; private set => Set(ref _canZeroRpm, value); }

    public bool IsPump { get => _isPump; private set => Set(ref _isPump, value); }

    public double MinimumDuty { get => _minimumDuty; private set => Set(ref _minimumDuty, value); }

    public double CurrentTemperature { get => _currentTemperature; private set => Set(ref _currentTemperature, value); }
    public double CurrentDuty { get => _currentDuty; private set => Set(ref _currentDuty, value); }
    public double PreviewDuty { get => _previewDuty; private set => Set(ref _previewDuty, value); }
    public Brush LineBrush { get => _lineBrush; private set => Set(ref _lineBrush, value); }
    public string LiveText { get => _liveText; private set => Set(ref _liveText, value); }
    public string DirtyText { get => _dirtyText; private set => Set(ref _dirtyText, value); }
    public string GroupNote { get => _groupNote; private set => Set(ref _groupNote, value); }
    public bool HasErrors => Issues.Count > 0;

    public bool HasCurve => Curve is not null;

    public string? Message { get => _message; private set => Set(ref _message, value); }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    /// <summary>
    /// Resolved from the draft on each access. It is null when there is no draft, the mode id is
    /// unknown (a null id is looked up as ""), no group is selected, or the mode has no curve for
    /// that group.
    /// </summary>
    private Curve? Curve => _draft?.FindMode(_modeId ?? "") is { } mode && _groupId is not null && mode.Curves.TryGetValue(_groupId, out var curve) ? curve : null;
    private Group? Group => _groupId is null ? null : _draft?.FindGroup(_groupId);

    public void SetConnected(bool connected)
    {
        _connected = connected;
        // Sensors load in the background on the first connection. _sensorsLoaded is set only on
        // success, so a failed load is tried again the next time this is called with true.
        if (connected && !_sensorsLoaded) _ = LoadSensorsAsync();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Carrega um config (vindo do serviço ou de uma operação própria)
    /// preservando a seleção e as edições não salvas.</summary>
    public void SetConfig(AppConfig config)
    {
        // Cloning means edits to the draft never touch the config object passed in.
        var fresh = Clone(config);
        if (_draft is not null)
        {
            // As curvas não salvas ficam por cima do config recebido.
            foreach (var key in _dirty)
            {
                // Skips keys whose mode is gone from the fresh config or has no local curve. The
                // local curve object itself, not a copy, replaces the fresh one.
                if (fresh.FindMode(key.Mode) is not { } mode || _draft.FindMode(key.Mode)?.Curves.GetValueOrDefault(key.Group) is not { } local) continue;
                mode.Curves[key.Group] = local;
            }
        }

        _draft = fresh;
        var keepMode = _modeId;
        var keepGroup = _groupId;
        Sync(Modes, fresh.Modes.Select(m => new Option<string>(m.Id, m.Name)));
        Sync(Groups, fresh.Groups.Select(g => new Option<string>(g.Id, g.Name)));
        // Drops dirty keys whose mode or group no longer exists, so they cannot be saved or
        // listed.
        _dirty.RemoveWhere(k => fresh.FindMode(k.Mode) is null || fresh.FindGroup(k.Group) is null);
        // Keeps the selection when it is still offered, or else falls back to the active mode and
        // the first group. The fields are assigned directly so the setters do not each reload the
        // curve; LoadCurve then runs once.
        _modeId = Modes.Any(m => m.Value == keepMode) ? keepMode : fresh.ActiveModeId;
        _groupId = Groups.Any(g => g.Value == keepGroup) ? keepGroup : Groups.FirstOrDefault()?.Value;
        Raise(nameof(SelectedModeId));
        Raise(nameof(SelectedGroupId));
        LoadCurve();
    }

    /// <summary>O preview aplica a curva editada à temperatura atual das origens.</summary>
    public void Update(ServiceStatus status)
    {
        // The preview needs engine data plus a resolved curve and group; otherwise the previous
        // values stay.
        if (status.Engine is not { } e || Curve is not { } curve || Group is not { } group) return;

        var sources = curve.Sources.Select(id => e.Temperatures.GetValueOrDefault(id)).ToList();
        // The curve's own sources are used only when it has at least one and every source has a
        // reading. For example, 60 and 70 give 65 with Average and 70 with Max. If any reading is
        // missing, the engine's temperature for the group is used instead.
        float? temperature = sources.Count > 0 && sources.All(v => v.HasValue)
            ? curve.Combination == TemperatureCombination.Average ? sources.Average(v => v!.Value) : sources.Max(v => v!.Value)
            : e.Groups.FirstOrDefault(g => g.GroupId == group.Id)?.Temperature;

        // The live fan duty is shown only when the mode being edited is the engine's active mode.
        var active = e.ActiveModeId == _modeId;
        float? duty = active && e.Groups.FirstOrDefault(g => g.GroupId == group.Id) is { } shown
            ? ShownDuty.Of(shown, e) : null;

        CurrentTemperature = temperature ?? double.NaN;
        CurrentDuty = duty ?? double.NaN;

        // No target is computed while the current curve has validation issues, so the preview
        // never plots an invalid curve.
        float? target = temperature is { } t && Issues.Count == 0
            ? CurveEditing.TargetDuty(curve, t, (float)MinimumDuty, IsPump) : null;
        // Pumps never go below the configured pump floor. For example, a target of 20 with
        // PumpMinDuty 40 gives 40.
        if (IsPump && target is { } value) target = Math.Max(value, _draft!.Safety.PumpMinDuty);
        PreviewDuty = target ?? double.NaN;

        var live = new List<string>();
        if (temperature is { } known) live.Add("Agora " + known.ToString("F0", PtBr) + " °C");
        if (target is { } goal) live.Add("esta curva daria " + goal.ToString("F0", PtBr) + " %");
        // The last part always explains the fans: the mode is not active, the live duty, or no
        // duty reported.
        live.Add(!active
            ? "este modo não está ativo"
            : duty is { } now ? "fans a " + now.ToString("F0", PtBr) + " % agora" : "fans com a BIOS/driver");
        LiveText = string.Join(" · ", live);
    }

    private void BuildSources(Curve curve)
    {
        Sources.Clear();
        // Only temperature sensors can be chosen as curve sources.
        var all = _sensors.Where(s => s.Kind == SensorKind.Temperature).ToList();

        foreach (var sensor in all)
            Sources.Add(new SourceOption(sensor.Id, SourceLabel(sensor.Source) + " · " + sensor.Name, curve.Sources.Contains(sensor.Id), SourcesChanged));
        // Um id guardado que o hardware não oferece agora continua visível e marcado:
        // o editor preserva as origens da curva carregada.
        foreach (var id in curve.Sources.Where(id => all.All(s => s.Id != id)))
            Sources.Add(new SourceOption(id, id, true, SourcesChanged));
    }

    private static string SourceLabel(SensorSource source) => source switch
    {
        SensorSource.Cpu => "CPU",
        SensorSource.Gpu => "GPU",
        SensorSource.Motherboard => "Placa-mãe",
        _ => "Outro",
    };

    // A marcação também muda dentro do BuildSources durante a carga da curva,
    // o que normalizaria a origem salva: o guarda é o _loading.
    private void SourcesChanged()
    {
        if (_loading || Curve is not { } curve) return;
        // The new list follows the order of Sources (known sensors first, then stored ids the
        // hardware lacks), not the curve's previous order.
        curve.Sources = Sources.Where(s => s.IsChecked).Select(s => s.Id).ToList();
        Changed();
    }

    private void ShowSelectedPoint()
    {
        if (HasSelection)
        {
            var point = _points![_selectedIndex];
            // Shown rounded to whole numbers; for example 42.6 is shown as "43", and editing the
            // field parses that rounded text back.
            _pointTemperature = point.TemperatureC.ToString("F0", PtBr);
            _pointDuty = point.Duty.ToString("F0", PtBr);
        }
        else _pointTemperature = _pointDuty = "";
        Raise(nameof(PointTemperature));
        Raise(nameof(PointDuty));
        Raise(nameof(HasSelection));
    }

    /// <summary>Campo em branco ou inválido vira NaN, que a validação aponta
    /// como erro — o vazio nunca é salvo.</summary>
    private void EditHysteresis()
    {
        float Parse(string s) => float.TryParse(s, NumberStyles.Float, PtBr, out var f) ? f : float.NaN;

        if (_loading || Curve is not { } curve) return;
        // All three values are rewritten from the current text, so a bad entry makes only its own
        // field NaN.
        curve.Hysteresis.RisePerSecond = Parse(_rise);
        curve.Hysteresis.FallPerSecond = Parse(_fall);
        curve.Hysteresis.DeadbandC = Parse(_deadband);
        Changed();
    }

    private void EditSelected()
    {
        if (_loading || !HasSelection) return;
        // Unparseable point text leaves the curve unchanged with no error, unlike the hysteresis
        // fields.
        if (!float.TryParse(_pointTemperature, NumberStyles.Float, PtBr, out var temperature)) return;
        if (!float.TryParse(_pointDuty, NumberStyles.Float, PtBr, out var duty)) return;

        // When the result equals the current points, nothing is marked dirty.
        var moved = CurveEditing.Move(_points!, _selectedIndex, temperature, duty);
        if (moved.SequenceEqual(_points!)) return;
        _points = moved;
        // The field is set and raised directly instead of going through the Points setter, whose
        // call to ShowSelectedPoint would reformat the text the user is still typing.
        Raise(nameof(Points));
        Curve!.Points = [.. moved];
        Changed();
    }

    private void Changed()
    {
        // Without a selected mode and group there is no key to mark, so the rest is skipped.
        if (_modeId is null || _groupId is null) return;
        _dirty.Add((_modeId, _groupId));
        _edits++;
        Raise(nameof(ZeroRpmBelowCValue));
        Message = null;
        // Validation runs before Update because Update reads Issues to decide whether to compute a
        // preview target.
        Validate();
        UpdateDirtyText();
        if (_connection.LastStatus is { } status) Update(status);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Lista só os erros: campos não aceitos e falhas da validação
    /// bloqueiam o Salvar e viram mensagem de texto, nunca popup de erro.</summary>
    private void Validate()
    {
        Issues.Clear();
        if (Curve is not { } curve || Group is not { } group || _draft is null) { Raise(nameof(HasErrors)); return; }
        // Parse failures are checked first in this else-if chain, so only one kind of problem is
        // listed and ConfigValidator runs only when every field is numeric.
        if (float.IsNaN(curve.Hysteresis.RisePerSecond) || float.IsNaN(curve.Hysteresis.FallPerSecond)
            || float.IsNaN(curve.Hysteresis.DeadbandC))
            Issues.Add("Histerese: use números (ex.: 10 ou 2,5).");
        else if (curve.FixedDuty is { } fixedValue && float.IsNaN(fixedValue))
            Issues.Add("Duty fixo: use um número de 0 a 100.");
        else if (float.IsNaN(curve.ZeroRpmBelowC))
            Issues.Add("Limite do 0 RPM: use um número.");
        else foreach (var issue in ConfigValidator.ValidateCurve(curve, group, _draft)
                     .Where(i => i.Severity == IssueSeverity.Error))
            Issues.Add(Capitalize(issue.Message));
        Raise(nameof(HasErrors));
    }

    private void UpdateDirtyText()
    {
        if (_dirty.Count == 0 || _draft is null) { DirtyText = ""; return; }
        // A mode or group with no name contributes an empty part through null concatenation; Order
        // sorts the labels alphabetically.
        var names = _dirty.Select(k => _draft.FindMode(k.Mode)?.Name + " / " + _draft.FindGroup(k.Group)?.Name).Order();
        DirtyText = "Não salvo: " + string.Join(", ", names);
    }

    private async Task SaveAsync()
    {
        if (_draft is null) return;
        // Keys and the edit count are captured before the await; later edits then show up as a
        // different _edits value.
        var keys = _dirty.ToList();
        var edits = _edits;
        // Cloned, so edits made during the save cannot change what is sent.
        var curves = keys.Select(k => (k, curve: _draft.FindMode(k.Mode)!.Curves[k.Group].Clone())).ToList();

        // O serviço aplica as curvas sobre o config dele. Assim a GUI nunca
        // regrava um arquivo antigo por cima de mudanças que só o serviço conhecia.
        await RunAsync(async () =>
        {
            await _connection.UpdateConfigAsync(config =>
            {
                // Modes the service's config lacks are skipped without error.
                foreach (var (key, curve) in curves)
                    if (config.FindMode(key.Mode) is { } mode) mode.Curves[key.Group] = curve;
            });
            // Edição feita durante o salvamento: o rascunho segue "não salvo" e o recarregamento não o sobrescreve.
            if (_edits == edits) foreach (var key in keys) _dirty.Remove(key);
            AfterSave("Curvas salvas. O serviço já está usando.");
        });
    }

    private async Task SaveAsCustomAsync()
    {
        if (Curve is not { } curve || _groupId is not { } group || _modeId is not { } mode) return;
        var copy = curve.Clone();
        var from = _draft!.FindMode(mode)!.Name;
        await RunAsync(async () =>
        {
            // Only the custom mode's curve for this group is replaced; the source mode is not
            // sent.
            await _connection.UpdateConfigAsync(config => { if (config.FindMode("custom") is { } custom) custom.Curves[group] = copy; });
            // Removing the source pair means the reload in AfterSave brings back the service's
            // version of that curve and drops its unsaved edits.
            _dirty.Remove((mode, group));
            _dirty.Remove(("custom", group));
            // The field is assigned directly; SetConfig keeps "custom" as long as the reloaded
            // config still has that mode.
            _modeId = "custom";
            Raise(nameof(SelectedModeId));
            AfterSave("Curva salva no modo Personalizado (o modo " + from + " não foi alterado).");
        });
    }

    /// <summary>Carrega o padrão de fábrica no rascunho (sem gravar): só vigora
    /// com o Salvar — e só a curva do modo e do grupo escolhidos.</summary>
    private async Task RestoreDefaultAsync()
    {
        if (_modeId is not { } mode || _groupId is not { } group) return;
        await RunAsync(async () =>
        {
            // A null reply becomes an InvalidOperationException, which RunAsync shows as a
            // message.
            var node = await _connection.RequestAsync(IpcCommands.GetDefaultCurve, new CurveArgs(mode, group))
                ?? throw new InvalidOperationException("O serviço não devolveu a curva padrão.");
            var curve = JsonSerializer.Deserialize<Curve>(node.ToJsonString(), ConfigSerializer.Options)
                ?? throw new InvalidOperationException("Curva padrão inválida.");
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The draft is changed on the UI thread because LoadCurve and Changed update bound
                // properties.
                _draft!.FindMode(mode)!.Curves[group] = curve;
                LoadCurve();
                // Marking the pair dirty is what lets Save send the restored default.
                Changed();
                Show("Padrão de fábrica carregado. Clique em Salvar para aplicar.", false);
            });
        });
    }

    private void Discard()
    {
        _dirty.Clear();
        // Clearing the draft first means SetConfig has no unsaved curves to lay over the service
        // config.
        _draft = null;
        if (_connection.Config is { } config) SetConfig(config);
        UpdateDirtyText();
        Show("Alterações descartadas.", false);
    }

    private void AfterSave(string message)
    {
        // Runs synchronously on the dispatcher, so the reload and the message finish before
        // RunAsync clears _busy.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_connection.Config is { } config) SetConfig(config);
            UpdateDirtyText();
            Show(message, false);
        });
    }

    /// <summary>Erro esperado vira mensagem de texto, nunca dialog — erro esperado
    /// não é bug.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Disables the busy-guarded commands for as long as the action runs.
        _busy = true;
        CommandManager.InvalidateRequerySuggested();
        // Only the listed exception types become an error message; any other exception passes on
        // to the caller, and the finally block still clears _busy.
        try { await action(); }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException or JsonException) { Show(ex.Message, true); }
        finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task LoadSensorsAsync()
    {
        try
        {
            var sensors = await _connection.ListSensorsAsync();
            // Sensors are stored on the UI thread. Sources are rebuilt with _loading set so the
            // checkmarks are not read as user edits; a failed load is ignored and stays retryable.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _sensors = sensors;
                _sensorsLoaded = true;
                if (Curve is { } curve)
                {
                    _loading = true;
                    try { BuildSources(curve); }
                    finally { _loading = false; }
                }
            });
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException) { }
    }

    private void Show(string message, bool error)
    {
        Message = message;
        MessageIsError = error;
    }

    /// <summary>
    /// Deep copy through a serialization round trip.
    /// </summary>
    private static AppConfig Clone(AppConfig config) => ConfigSerializer.Deserialize(ConfigSerializer.Serialize(config)).Config;

    /// <summary>
    /// Empty strings are returned unchanged; otherwise only the first character is upper-cased
    /// using the pt-BR culture.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], PtBr) + s[1..];

    private static void Sync(ObservableCollection<Option<string>> target, IEnumerable<Option<string>> items)
    {
        var list = items.ToList();
        // When the items are the same, the bound collection is not cleared and refilled on every
        // config reload.
        if (list.SequenceEqual(target)) return;
        target.Clear();
        foreach (var item in list) target.Add(item);
    }
}
