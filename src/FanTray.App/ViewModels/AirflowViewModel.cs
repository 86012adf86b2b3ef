/*
 * Edits the fan airflow setup on a draft copy of the app config. It sends only the airflow-related
 * parts back to the service when the user saves. SetConfig builds the draft and rebuilds every
 * bound list, and SelectedModeId picks which mode's airflow options the fields show. Every edit
 * goes through Changed, which marks the draft dirty, re-runs Validate and re-runs Analyze. Update
 * feeds live engine status into Analyze without touching the draft. The _loading flag is raised
 * while lists and text fields are rebuilt, so setters and row callbacks fired during a rebuild
 * neither write back nor mark the draft dirty.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using FanTray.App.Services;
using FanTray.App.Views;
using FanTray.Core.Airflow;
using FanTray.Core.Config;
using FanTray.Core.Engine;
using FanTray.Core.Model;
using FanTray.Ipc;
using static FanTray.App.ViewModels.Labels;

namespace FanTray.App.ViewModels;

/// <summary>
/// Airflow: how the case moves air, and what that does to every mode's fans.
///
/// The case layout is one per config. What differs per mode is the airflow options:
/// positive pressure and extra air for a hot GPU.
/// </summary>
public sealed class AirflowViewModel : ObservableObject
{
    /// <summary>
    /// Used by SaveAsync to push the edits, and by Save and Discard to read back the config the
    /// service now holds.
    /// </summary>
    private readonly ServiceConnection _connection;
    /// <summary>
    /// Marker value for "no radiator". The RadiatorDeviceId getter returns it when the draft has no
    /// radiator, and its setter turns it (or an empty value) into a null radiator.
    /// </summary>
    private const string NoRadiator = "none";

    /// <summary>
    /// One row per CaseSlot value, rebuilt by Build; each row calls PlaceSlots when its chosen fan
    /// changes.
    /// </summary>
    public ObservableCollection<SlotRow> Slots { get; } = new();
    public ObservableCollection<CaseFanRow> Fans { get; } = new();
    public ObservableCollection<FilterOption> Filters { get; } = new();
    /// <summary>
    /// Starts with an option whose id is empty, which a slot row uses to mean the slot holds no
    /// fan.
    /// </summary>
    public ObservableCollection<Option<string>> SlotChoices { get; } = new();
    public ObservableCollection<Option<string>> RadiatorChoices { get; } = new();
    /// <summary>
    /// One entry per draft mode; SelectedModeId holds the id of the mode whose Options the mode
    /// fields read and write.
    /// </summary>
    public ObservableCollection<Option<string>> Modes { get; } = new();
    public ObservableCollection<FlowRow> Flows { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<string> Issues { get; } = new();

    /// <summary>
    /// Fixed choice lists for the pickers; the labels are the shown text and the values are what
    /// the setters receive.
    /// </summary>
    public IReadOnlyList<Option<AirDirection>> Directions { get; } = new[]
    {
        new Option<AirDirection>(AirDirection.Intake, "Entrada (puxa ar para dentro)"),
        new Option<AirDirection>(AirDirection.Exhaust, "Saída (joga ar para fora)"),
    };

    public IReadOnlyList<Option<RadiatorPosition>> RadiatorPositions { get; } = new[]
    {
        new Option<RadiatorPosition>(RadiatorPosition.Front, "Frente"),
        new Option<RadiatorPosition>(RadiatorPosition.Top, "Topo"),
        new Option<RadiatorPosition>(RadiatorPosition.Rear, "Traseira"),
    };

    public IReadOnlyList<Option<RadiatorConfiguration>> RadiatorConfigurations { get; } = new[]
    {
        new Option<RadiatorConfiguration>(RadiatorConfiguration.Push, "Push (fans de um lado)"),
        new Option<RadiatorConfiguration>(RadiatorConfiguration.PushPull, "Push-pull (fans dos dois lados)"),
    };

    public IReadOnlyList<Option<GpuCoolerType>> GpuCoolers { get; } = new[]
    {
        new Option<GpuCoolerType>(GpuCoolerType.OpenAir, "Open-air (fans embaixo da placa)"),
        new Option<GpuCoolerType>(GpuCoolerType.Blower, "Blower (turbina, sopra para trás)"),
    };

    public AirflowViewModel(ServiceConnection connection)
    {
        _connection = connection;
        // Save is enabled only when connected, not already saving, dirty and free of issues.
        // SetConnected, Changed and SaveAsync call InvalidateRequerySuggested so this check is run
        // again.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => _connected && !_busy && _dirty && !HasErrors);
        // Discard is offered only when there are unsaved edits.
        DiscardCommand = new RelayCommand(_ => Discard(), _ => _dirty);
    }

    public ICommand SaveCommand { get; }
    public ICommand DiscardCommand { get; }

    // ---- radiator ---------------------------------------------------------

    public string? RadiatorDeviceId
    {
        // Falls back to NoRadiator with no draft or no radiator, so the picker shows the "no
        // radiator" choice.
        get => _draft?.Case.Radiator?.DeviceId ?? NoRadiator;
        set
        {
            // Comparing against the getter makes reselecting the current value a no-op, including
            // picking NoRadiator when there is already no radiator.
            if (_loading || _draft is null || value == RadiatorDeviceId) return;
            if (value == NoRadiator || string.IsNullOrEmpty(value)) _draft.Case.Radiator = null;
            else (_draft.Case.Radiator ??= new RadiatorInfo()).DeviceId = value;
            // All radiator properties are raised because HasRadiator and the getters' fallbacks
            // change when the radiator appears or goes away.
            RaiseRadiator();
            Changed();
        }
    }

    public bool HasRadiator => _draft?.Case.Radiator is not null;

    public RadiatorPosition RadiatorPosition
    {
        get => _draft?.Case.Radiator?.Position ?? RadiatorPosition.Front;
        set
        {
            // Without a radiator the setter returns at once, so position edits are dropped until a
            // radiator device is picked; the same guard is used by the configuration, tube and
            // pump setters.
            if (_loading || _draft?.Case.Radiator is not { } r || r.Position == value) return;
            r.Position = value;
            Raise(nameof(RadiatorPosition));
            // IsFrontRadiator is derived from the position, so it has to be raised with it.
            Raise(nameof(IsFrontRadiator));
            Changed();
        }
    }

    /// <summary>
    /// True when the radiator is in the front of the case.
    /// </summary>
    public bool IsFrontRadiator => _draft?.Case.Radiator?.Position == RadiatorPosition.Front;

    public RadiatorConfiguration RadiatorConfiguration
    {
        get => _draft?.Case.Radiator?.Configuration ?? RadiatorConfiguration.Push;
        set
        {
            if (_loading || _draft?.Case.Radiator is not { } r || r.Configuration == value) return;
            r.Configuration = value;
            Raise(nameof(RadiatorConfiguration));
            Changed();
        }
    }

    public bool TubesUp
    {
        get => _draft?.Case.Radiator?.TubesUp ?? false;
        set
        {
            if (_loading || _draft?.Case.Radiator is not { } r || r.TubesUp == value) return;
            r.TubesUp = value;
            Raise(nameof(TubesUp));
            Changed();
        }
    }

    // ---- pump placement ---------------------------------------------------

    public bool BelowPump
    {
        get => _draft?.Case.Radiator?.BelowPump ?? false;
        set
        {
            if (_loading || _draft?.Case.Radiator is not { } r || r.BelowPump == value) return;
            r.BelowPump = value;
            Raise(nameof(BelowPump));
            Changed();
        }
    }

    // ---- GPU cooler -------------------------------------------------------

    public GpuCoolerType GpuCooler
    {
        get => _draft?.Case.GpuCooler ?? GpuCoolerType.OpenAir;
        set
        {
            // Unlike the radiator setters, this needs only a draft, since the GPU cooler type
            // lives directly on the case.
            if (_loading || _draft is not { } d || d.Case.GpuCooler == value) return;
            d.Case.GpuCooler = value;
            Raise(nameof(GpuCooler));
            Changed();
        }
    }

    public string RadiatorLoss
    {
        get => _radiatorLoss;
        // Set stores the raw text even when it does not parse, and the draft receives Fraction of
        // it. For example "15" becomes 0.15, while text that does not parse becomes NaN, which
        // Validate then reports.
        set { if (Set(ref _radiatorLoss, value) && !_loading && _draft is { } d) { d.Case.RadiatorLossFraction = Fraction(value); Changed(); } }
    }

    public string FilterLoss
    {
        get => _filterLoss;
        set { if (Set(ref _filterLoss, value) && !_loading && _draft is { } d) { d.Case.DustFilterLossFraction = Fraction(value); Changed(); } }
    }

    // ---- mode options -----------------------------------------------------

    public string SelectedModeId
    {
        get => _modeId;
        // Switching modes only reloads the mode fields; it does not call Changed, so it never
        // marks the draft dirty.
        set { if (Set(ref _modeId, value)) LoadMode(); }
    }

    /// <summary>
    /// Resolved on every access, so it is null with no draft or an unknown mode id; then getters
    /// fall back to defaults and setters ignore input.
    /// </summary>
    private AirflowOptions? Options => _draft?.FindMode(_modeId ?? "")?.Airflow;

    public bool KeepPositivePressure
    {
        get => Options?.KeepPositivePressure ?? false;
        set { if (!_loading && Options is { } o && o.KeepPositivePressure != value) { o.KeepPositivePressure = value; Raise(nameof(KeepPositivePressure)); Changed(); } }
    }

    public string PositivePressureOffset
    {
        get => _offset;
        // Parsed with pt-BR rules, so "2,5" gives 2.5.
        set { if (Set(ref _offset, value) && !_loading && Options is { } o) { o.PositivePressureOffset = Number(value); Changed(); } }
    }

    public bool HelpGpu
    {
        get => Options?.HelpGpu ?? false;
        set { if (!_loading && Options is { } o && o.HelpGpu != value) { o.HelpGpu = value; Raise(nameof(HelpGpu)); Changed(); } }
    }

    public string HelpGpuAboveC
    {
        get => _gpuAbove;
        set { if (Set(ref _gpuAbove, value) && !_loading && Options is { } o) { o.HelpGpuAboveC = Number(value); Changed(); } }
    }

    public string HelpGpuBoost
    {
        get => _gpuBoost;
        set { if (Set(ref _gpuBoost, value) && !_loading && Options is { } o) { o.HelpGpuBoost = Number(value); Changed(); } }
    }

    // ---- result -----------------------------------------------------------

    public CaseDiagramData Diagram { get => _diagram; private set => Set(ref _diagram, value); }
    public PressureKind Pressure { get => _pressure; private set => Set(ref _pressure, value); }
    public string PressureText { get => _pressureText; private set => Set(ref _pressureText, value); }
    public string BalanceText { get => _balanceText; private set => Set(ref _balanceText, value); }
    public string EstimateText { get => _estimateText; private set => Set(ref _estimateText, value); }
    public string AdjustmentText { get => _adjustmentText; private set => Set(ref _adjustmentText, value); }

    /// <summary>
    /// HasWarnings is raised by Analyze, and HasErrors by Validate, after they refill their lists.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;
    public bool HasErrors => Issues.Count > 0;
    public bool IsDirty => _dirty;

    public string? Message { get => _message; private set => Set(ref _message, value); }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    // ---- feeding ----------------------------------------------------------

    public void SetConnected(bool connected)
    {
        // Re-runs command checks so SaveCommand reflects the new connection state.
        _connected = connected;
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetConfig(AppConfig config)
    {
        // A config arriving while there are unsaved edits is ignored so the user's draft is not
        // replaced; the first call always builds, since _draft starts null.
        if (_dirty && _draft is not null) return;
        // The draft is built from the serialized form of config, so edits go to the objects
        // Deserialize returns and not to the caller's config.
        _draft = ConfigSerializer.Deserialize(ConfigSerializer.Serialize(config)).Config;
        Build();
    }

    public void Update(ServiceStatus status)
    {
        // Only the live status changes, so this re-analyzes even while the draft is dirty.
        _status = status;
        Analyze();
    }

    // ---- building ---------------------------------------------------------

    private void Build()
    {
        if (_draft is not { } d) return;

        // Setting _loading makes PlaceSlots, Changed and the setters skip their work while lists
        // are refilled; finally clears it even if a step throws.
        _loading = true;
        try
        {
            var fans = AirflowFans(d).ToList();

            Sync(
                SlotChoices,
                new[] { new Option<string>("", "— vazio —") }
                    .Concat(fans.Select(f => new Option<string>(f.Id, f.Name))));

            Sync(
                RadiatorChoices,
                new[] { new Option<string>(NoRadiator, "Sem radiador (air cooler)") }
                    .Concat(fans.Select(f => new Option<string>(f.Id, f.Name))));

            Slots.Clear();
            foreach (var slot in Enum.GetValues<CaseSlot>())
            {
                // The first device whose Slots contain this slot, or empty when no device sits
                // there.
                var placed = d.Devices.FirstOrDefault(x => x.Slots.Contains(slot))?.Id ?? "";
                Slots.Add(new SlotRow(slot, placed, PlaceSlots));
            }

            Fans.Clear();
            // Rows get Changed so CFM and RPM edits take the same dirty, validate and analyze path
            // as every other edit.
            foreach (var fan in fans) Fans.Add(new CaseFanRow(fan, Changed));

            Filters.Clear();
            foreach (var face in Enum.GetValues<CaseFace>())
            {
                // Each checkbox rebuilds the whole DustFilters list from all checked faces instead
                // of adding or removing one face.
                Filters.Add(new FilterOption(face, d.Case.DustFilters.Contains(face), () =>
                {
                    d.Case.DustFilters = Filters.Where(x => x.IsChecked).Select(x => x.Face).ToList();
                    Changed();
                }));
            }

            // Backing fields are written directly so no setter runs; for example 0.15 shows as
            // "15".
            _radiatorLoss = Percent(d.Case.RadiatorLossFraction);
            _filterLoss = Percent(d.Case.DustFilterLossFraction);

            var keep = _modeId;
            Sync(Modes, d.Modes.Select(m => new Option<string>(m.Id, m.Name)));
            // The selected mode is kept if it still exists after the rebuild; otherwise the
            // draft's active mode is used.
            _modeId = Modes.Any(m => m.Value == keep) ? keep : d.ActiveModeId;
        }
        finally
        {
            _loading = false;
        }

        // Raised after _loading is cleared so bindings read final values. LoadMode runs before
        // Validate and Analyze, so the mode fields are filled before issues and the report are
        // worked out.
        Raise(nameof(SelectedModeId));
        Raise(nameof(RadiatorLoss));
        Raise(nameof(FilterLoss));
        Raise(nameof(GpuCooler));
        RaiseRadiator();
        LoadMode();
        Validate();
        Analyze();
    }

    /// <summary>
    /// Only fan devices take part in slot choices, radiator choices, rows and PlaceSlots.
    /// </summary>
    private static IEnumerable<Device> AirflowFans(AppConfig config) =>
        config.Devices.Where(x => x.Type == DeviceType.Fan);

    private void LoadMode()
    {
        _loading = true;
        try
        {
            var o = Options;
            // Formatted with "0.#" in pt-BR, so 2.5 shows as "2,5", and an empty string is used
            // when the mode has no options.
            _offset = o?.PositivePressureOffset.ToString("0.#", PtBr) ?? "";
            _gpuAbove = o?.HelpGpuAboveC.ToString("0.#", PtBr) ?? "";
            _gpuBoost = o?.HelpGpuBoost.ToString("0.#", PtBr) ?? "";
        }
        finally
        {
            _loading = false;
        }

        // The check boxes have no backing field and read straight from Options, so they are raised
        // alongside the text fields.
        foreach (var name in new[] { nameof(KeepPositivePressure), nameof(PositivePressureOffset), nameof(HelpGpu), nameof(HelpGpuAboveC), nameof(HelpGpuBoost) })
            Raise(name);
    }

    private void RaiseRadiator()
    {
        foreach (var name in new[]
            { nameof(RadiatorDeviceId), nameof(HasRadiator), nameof(RadiatorPosition), nameof(IsFrontRadiator), nameof(RadiatorConfiguration), nameof(TubesUp), nameof(BelowPump) })
            Raise(name);
    }

    /// <summary>
    /// Each fan's Slots list is rebuilt from every row naming its id, so a fan can hold several
    /// slots; devices that are not fans are left as they are.
    /// </summary>
    private void PlaceSlots()
    {
        if (_loading || _draft is null) return;

        foreach (var device in AirflowFans(_draft))
            device.Slots = Slots.Where(s => s.DeviceId == device.Id).Select(s => s.Slot).ToList();

        Changed();
    }

    private void Changed()
    {
        // No-op while Build or LoadMode is filling fields, which is what keeps a rebuild from
        // marking the draft dirty.
        if (_loading) return;

        _dirty = true;
        Raise(nameof(IsDirty));
        // An earlier save or discard message is cleared once the user edits again.
        Message = null;
        Validate();
        Analyze();
        CommandManager.InvalidateRequerySuggested();
    }

    private void Validate()
    {
        // Cleared before the draft check, so with no draft the list stays empty and Save is not
        // blocked by old issues.
        Issues.Clear();

        if (_draft is not { } d) return;

        foreach (var mode in d.Modes)
            foreach (var issue in ConfigValidator.ValidateAirflow(mode.Airflow))
                Issues.Add($"Modo {mode.Name}: {issue}");

        // The allowed range is 0 to 0.9, which is 0 to 90 % as typed; "95" gives 0.95 and is
        // reported.
        if (d.Case.RadiatorLossFraction is < 0 or > 0.9f || float.IsNaN(d.Case.RadiatorLossFraction))
            Issues.Add("Perda do radiador: use um número de 0 a 90 %.");
        if (d.Case.DustFilterLossFraction is < 0 or > 0.9f || float.IsNaN(d.Case.DustFilterLossFraction))
            Issues.Add("Perda do filtro: use um número de 0 a 90 %.");

        foreach (var row in Fans.Where(f => !f.IsValid))
            Issues.Add($"{row.Name}: CFM e RPM máximos devem ser números positivos (ou vazios).");

        Raise(nameof(HasErrors));
    }

    private void Analyze()
    {
        if (_draft is not { } d) return;

        // Engine is null until a status arrives; then both lookups return null and the analyzer
        // gets no live values.
        var engine = _status?.Engine;

        // Both lookups match live engine devices to draft devices by id.
        float? Rpm(Device device) =>
            engine?.Devices.FirstOrDefault(x => x.DeviceId == device.Id)?.Rpm;

        float? Duty(Device device) =>
            engine?.Devices.FirstOrDefault(x => x.DeviceId == device.Id) is { } s && engine is not null
                ? ShownDuty.Of(s, engine)
                : null;

        var report = AirflowAnalyzer.Analyze(d, Rpm, Duty);
        Pressure = report.Pressure;
        PressureText = AirflowLabels.Pressure(report.Pressure);

        // Until a fan is placed in a slot, show guidance rather than empty numbers.
        BalanceText = report.Fans.Count == 0
            ? "Nenhuma fan posicionada no gabinete: escolha as posições abaixo."
            : $"{Signed(report.BalancePercent)} %  ·  entrada {report.IntakeCfm.ToString("F0", PtBr)} CFM  ·  saída {report.ExhaustCfm.ToString("F0", PtBr)} CFM";

        // Shown only when the report marks at least one fan value as estimated.
        EstimateText = report.AnyEstimated
            ? "Valores estimados: sem CFM do fabricante, o FanTray usa 120 mm ≈ 50 CFM e 140 mm ≈ 70 CFM; sem RPM máxima, usa a velocidade pedida. Fans ligadas na fonte contam como 100 %."
            : "";

        // Sync leaves Flows untouched when the new rows equal the old ones.
        Sync(Flows, report.Fans.Select(f =>
            new FlowRow(
                f.Name,
                $"{AirflowLabels.Face(f.Face)} · {(f.Direction == AirDirection.Intake ? "entrada" : "saída")} · {(f.SpeedFraction * 100).ToString("F0", PtBr)} % da velocidade",
                $"{(f.Estimated ? "≈ " : "")}{f.Cfm.ToString("F0", PtBr)} CFM",
                f.Direction == AirDirection.Intake)));

        Sync(Warnings, report.Warnings.Select(w => w.Message));
        Raise(nameof(HasWarnings));

        // Only the groups whose airflow boost is actually in effect right now.
        var boosted = engine?.Groups.Where(g => g.AirflowBoost > 0.5f)
            .Select(g => $"{g.Name} +{g.AirflowBoost.ToString("F0", PtBr)} %")
            .ToList() ?? [];
        AdjustmentText = boosted.Count > 0
            ? $"Ajuste automático agora: {string.Join(", ", boosted)}"
            : "";

        // Short names in the diagram: the full ones run past the box's edge.
        static string Short(string name)
        {
            // "Fan X - frontal" becomes "Fan X"; requiring cut > 0 keeps a name that starts with a
            // separator from being cut to nothing.
            var cut = name.IndexOfAny(['–', '-', '(']);
            return (cut > 0 ? name[..cut] : name).Trim();
        }

        // Each slot is keyed to the fan in it; PlaceSlots gives every slot at most one fan, which
        // the dictionary keys need. A fan missing from the report is drawn at speed 0, and the
        // radiator position is shown only when a radiator device is set.
        Diagram = new CaseDiagramData(
            d.Devices.Where(x => x.Type == DeviceType.Fan)
                .SelectMany(x => x.Slots.Select(s => (s, x)))
                .ToDictionary(
                    p => p.s,
                    p => new CaseDiagramSlot(
                        Short(p.x.Name),
                        p.x.Direction,
                        report.Fans.FirstOrDefault(f => f.DeviceId == p.x.Id)?.SpeedFraction ?? 0)),
            d.Case.Radiator?.DeviceId is null ? null : d.Case.Radiator.Position,
            d.Case.DustFilters.ToList());
    }

    // ---- persistence ------------------------------------------------------

    private async Task SaveAsync()
    {
        if (_draft is not { } draft) return;

        // _busy disables Save while the request is pending.
        _busy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Only airflow data is copied into the service's config: the case, each known device's
            // slots, direction, CFM and RPM, and a clone of each known mode's airflow options.
            // Devices or modes that are not in the draft are skipped.
            await _connection.UpdateConfigAsync(config =>
            {
                config.Case = draft.Case;
                foreach (var device in config.Devices)
                {
                    if (draft.FindDevice(device.Id) is not { } d) continue;
                    device.Slots = d.Slots;
                    device.Direction = d.Direction;
                    device.CfmMax = d.CfmMax;
                    device.RpmMax = d.RpmMax;
                }
                foreach (var mode in config.Modes)
                    if (draft.FindMode(mode.Id) is { } m) mode.Airflow = m.Airflow.Clone();
            });

            // Cleared before SetConfig so its dirty guard lets the saved config rebuild the draft.
            // The rebuild runs on the dispatcher because the collections are bound to the UI.
            _dirty = false;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_connection.Config is { } saved) SetConfig(saved);
                Raise(nameof(IsDirty));
                Show("Airflow salvo. O serviço já está usando.", false);
            });
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException or System.Text.Json.JsonException)
        {
            Show(ex.Message, true);
        }
        finally
        {
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void Discard()
    {
        // Cleared first for the same reason as after a save: otherwise SetConfig would keep the
        // edited draft.
        _dirty = false;
        Raise(nameof(IsDirty));
        if (_connection.Config is { } saved) SetConfig(saved);
        Show("Alterações descartadas.", false);
    }

    private void Show(string message, bool isError)
    {
        Message = message;
        MessageIsError = isError;
    }

    // ---- formatting -------------------------------------------------------

    private static readonly CultureInfo PtBr = Labels.PtBr;

    /// <summary>
    /// Positive values get a "+" and negatives keep their own "-", so 12.4 shows as "+12".
    /// </summary>
    private static string Signed(float v) => (v > 0 ? "+" : "") + v.ToString("F0", PtBr);
    private static string Percent(float fraction) => (fraction * 100).ToString("0.#", PtBr);

    /// <summary>
    /// float.NaN when the text does not parse, so Validate can report it explicitly:
    /// every comparison with NaN is false and a range check alone would never fire.
    /// </summary>
    private static float Number(string text) =>
        float.TryParse(text, NumberStyles.Float, PtBr, out var n) ? n : float.NaN;

    /// <summary>
    /// "15" gives 0.15; text that does not parse stays NaN.
    /// </summary>
    private static float Fraction(string text) => Number(text) / 100f;

    private static void Sync<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        var list = items.ToList();
        // SequenceEqual uses default equality, and when it matches the bound collection is not
        // reset.
        if (target.SequenceEqual(list)) return;
        target.Clear();
        foreach (var item in list) target.Add(item);
    }

    // ---- state ------------------------------------------------------------

    private AppConfig? _draft;
    private ServiceStatus? _status;
    private bool _dirty, _busy, _connected, _loading, _messageIsError;

    private string? _modeId, _message;

    /// <summary>
    /// These hold text exactly as typed, so invalid entries stay visible while Validate reports
    /// them.
    /// </summary>
    private string _gpuAbove = "", _gpuBoost = "";
    private string _radiatorLoss = "", _filterLoss = "";

    private string _pressureText = "", _balanceText = "", _estimateText = "", _adjustmentText = "";

    private PressureKind _pressure = PressureKind.Balanced;
    private CaseDiagramData? _diagram;
    private string _offset = "";
}
