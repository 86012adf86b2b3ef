using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FanTray.App.Services;
using FanTray.Core.Automation;
using FanTray.Core.Model;
using FanTray.Core.Monitoring;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// One editable row. Every edit calls back to the page through <c>changed</c>, so the screen knows it
/// has something to save.
public abstract class RuleRow(Action changed) : ObservableObject
{
    protected void Edit<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Set reports a change only when the value differs, so assigning the same text does not
        // mark the page dirty.
        if (Set(ref field, value, name)) changed();
    }
}

/// One row of the hotkeys table: a mode and the key that activates it. Blank means "no hotkey for it".
public sealed class HotkeyRow(string modeId, string modeName, string text, Action changed) : RuleRow(changed)
{
    private string _text = text;
    private string _problem = "";

    public string ModeId { get; } = modeId;
    public string ModeName { get; } = modeName;

    public string Text
    {
        get => _text;
        set => Edit(ref _text, value ?? "");
    }

    /// Why this hotkey cannot be registered, or empty when it can. Shown on the row, so the fix is next
    /// to the problem rather than in a banner at the top of the page.
    public string Problem
    {
        get => _problem;
        // Uses Set rather than Edit on purpose. Validate assigns this on every pass, and marking
        // the page dirty here would call Validate again from inside itself.
        set => Set(ref _problem, value);
    }
}

/// One row of process rules: the program to react to, and the mode to switch to.
public sealed class ProcessRuleRow(string pattern, string modeId, Action changed) : RuleRow(changed)
{
    private string _pattern = pattern;
    private string _modeId = modeId;

    public string Pattern
    {
        get => _pattern;
        set => Edit(ref _pattern, value ?? "");
    }

    public string ModeId
    {
        get => _modeId;
        set => Edit(ref _modeId, value ?? "");
    }
}

/// A weekday as a toggle on a schedule row.
public sealed class DayOption : ObservableObject
{
    private readonly Action _changed;
    private bool _isChecked;

    public DayOption(DayOfWeek day, bool isChecked, Action changed)
    {
        _changed = changed;
        _isChecked = isChecked;
        Day = day;
        Label = PtBrDay(day);
        FullName = CultureInfo.GetCultureInfo("pt-BR").DateTimeFormat.GetDayName(day);
    }

    public DayOfWeek Day { get; }

    /// One letter, for the toggle (Domingo is D, Segunda S, Terça T, Quarta Q, Quinta Q, Sexta S, Sábado S).
    public string Label { get; }

    /// The full name of the day.
    public string FullName { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (Set(ref _isChecked, value)) _changed();
        }
    }

    /// <summary>
    /// Letters repeat (two Q, three S), so Label cannot identify a day. Use Day or FullName for
    /// that.
    /// </summary>
    private static string PtBrDay(DayOfWeek d) => d switch
    {
        DayOfWeek.Sunday => "D",
        DayOfWeek.Monday => "S",
        DayOfWeek.Tuesday => "T",
        DayOfWeek.Wednesday or DayOfWeek.Thursday => "Q",
        DayOfWeek.Friday or DayOfWeek.Saturday => "S",
        _ => "S"
    };
}

/// One row of the schedule: a start–end range, the days it applies to, and the mode it switches to.
public sealed class ScheduleRuleRow : RuleRow
{
    private string _start;
    private string _end;
    private string _modeId;

    public ScheduleRuleRow(ScheduleRule rule, Action changed) : base(changed)
    {
        // Written back as two-digit 24-hour text, which TryTime reads again, e.g. 07:00.
        _start = rule.Start.ToString("HH:mm");
        _end = rule.End.ToString("HH:mm");
        _modeId = rule.ModeId;
        Days = new ObservableCollection<DayOption>(
            new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                    DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
                .Select(d => new DayOption(d, rule.Days.Count == 0 || rule.Days.Contains(d), changed)));
    }

    public string Start
    {
        get => _start;
        set => Edit(ref _start, value ?? "");
    }

    public string End
    {
        get => _end;
        set => Edit(ref _end, value ?? "");
    }

    public string ModeId
    {
        get => _modeId;
        set => Edit(ref _modeId, value ?? "");
    }

    /// The days this rule applies to. A rule stored without days shows all seven checked.
    public ObservableCollection<DayOption> Days { get; }

    /// Parses a clock time the way a person writes one: 8:30, 08:30, 8.
    internal static bool TryTime(string text, out TimeOnly time) =>
        TimeOnly.TryParseExact(text.Trim(), new[] { "H:mm", "HH:mm", "H", "HH" },
            CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out time);

    /// This row as the rule the engine runs, or <c>null</c> while a time is unreadable — the caller
    /// surfaces that, rather than sending the service a time it cannot honour.
    internal ScheduleRule? ToRule()
    {
        if (!TryTime(Start, out var start) || !TryTime(End, out var end)) return null;
        var days = Days.Where(d => d.IsChecked).Select(d => d.Day).ToList();

        // Seven checked is stored as an empty day list, which means every day.
        return new ScheduleRule(start, end, days.Count == 7 ? new List<DayOfWeek>() : days, ModeId);
    }
}

/// Automation: switching modes on its own, because of an hour, a program or idleness, plus the hotkeys.
public sealed class AutomationViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private AppConfig? _config;
    private bool _dirty;
    private bool _busy;
    private bool _connected;
    private bool _loading;
    private bool _messageIsError;
    private bool _idleEnabled;
    private bool _notifyCritical;
    private bool _notifyWarnings;
    private bool _notifyAutomation;
    private string? _message;
    private string _idleMinutes = "";
    private string _idleModeId = "";
    private string _statusText = "";
    private string _statusDetail = "";

    public AutomationViewModel(ServiceConnection connection)
    {
        _connection = connection;
        // HasErrors being false is what makes BuildDraft's int.Parse and ToRule safe. Save cannot
        // run while the minutes are invalid or a time is unreadable.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(),
            _ => _connected && !_busy && _dirty && !HasErrors);
        DiscardCommand = new RelayCommand(_ => Discard(), _ => _dirty);
        AddProcessRuleCommand = new RelayCommand(_ => AddProcessRule());
        AddScheduleRuleCommand = new RelayCommand(_ => AddScheduleRule());
        RemoveRuleCommand = new RelayCommand(p => RemoveRule(p));
        RefreshProgramsCommand = new RelayCommand(_ => RefreshPrograms());
    }

    public ObservableCollection<HotkeyRow> Hotkeys { get; } = new();
    public ObservableCollection<ProcessRuleRow> ProcessRules { get; } = new();
    public ObservableCollection<ScheduleRuleRow> ScheduleRules { get; } = new();
    public ObservableCollection<Option<string>> Modes { get; } = new();
    public ObservableCollection<string> RunningPrograms { get; } = new();

    /// What cannot be saved, and why — saving waits for these to be fixed.
    public ObservableCollection<string> Issues { get; } = new();

    private IReadOnlyList<string> _failedHotkeys = Array.Empty<string>();

    public ICommand SaveCommand { get; }
    public ICommand DiscardCommand { get; }
    public ICommand AddProcessRuleCommand { get; }
    public ICommand AddScheduleRuleCommand { get; }
    public ICommand RemoveRuleCommand { get; }
    public ICommand RefreshProgramsCommand { get; }

    public bool IdleEnabled
    {
        get => _idleEnabled;
        set { if (Set(ref _idleEnabled, value)) Changed(); }
    }

    public string IdleMinutes
    {
        get => _idleMinutes;
        set { if (Set(ref _idleMinutes, value)) Changed(); }
    }

    public string IdleModeId
    {
        get => _idleModeId;
        set { if (Set(ref _idleModeId, value ?? "")) Changed(); }
    }

    public bool NotifyCritical
    {
        get => _notifyCritical;
        set { if (Set(ref _notifyCritical, value)) Changed(); }
    }

    public bool NotifyWarnings
    {
        get => _notifyWarnings;
        set { if (Set(ref _notifyWarnings, value)) Changed(); }
    }

    public bool NotifyAutomation
    {
        get => _notifyAutomation;
        set { if (Set(ref _notifyAutomation, value)) Changed(); }
    }

    /// What the service is actually doing right now.
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public string StatusDetail
    {
        get => _statusDetail;
        private set => Set(ref _statusDetail, value);
    }

    public bool HasErrors => Issues.Count > 0;
    public bool IsDirty => _dirty;

    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    public void SetConnected(bool connected)
    {
        _connected = connected;
        // CanExecute reads plain fields, so WPF has to be told to query the commands again.
        CommandManager.InvalidateRequerySuggested();
    }

    /// Shows the configuration read from the service, unless the user is editing — a fresh status poll
    /// must not wipe out what he typed a moment ago.
    public void SetConfig(AppConfig config)
    {
        _config = config;
        // The config is stored even while editing, so ModeName and the idle note in Update use the
        // newest one. Only the editable rows are held back.
        if (_dirty) return;
        Load(config);
    }

    /// Marks the hotkeys some other program has already taken.
    public void SetFailedHotkeys(IReadOnlyList<string> failed)
    {
        _failedHotkeys = failed;
        Validate();
    }

    /// Shows what the service is doing with automation right now.
    public void Update(ServiceStatus status)
    {
        var automation = status.Automation;
        if (automation is null)
        {
            // An older service that does not report this at all.
            StatusText = status.Engine is { } engine ? $"Modo {ModeName(engine.ActiveModeId)}." : "";
            StatusDetail = "";
            return;
        }

        if (automation.RuleModeId is { } ruleMode)
        {
            StatusText = $"Modo {ModeName(ruleMode)} por automação: {automation.Reason}.";
            StatusDetail = $"Seu modo é {ModeName(automation.ManualModeId)}; ele volta quando a regra terminar. " +
                           "Escolher um modo agora pausa a regra até ela terminar.";
        }
        else
        {
            StatusText = $"Modo {ModeName(automation.ManualModeId)}, escolhido por você.";
            StatusDetail = automation.PausedReason is { } paused
                ? $"Regra pausada: {paused}."
                : "Nenhuma regra ativa agora.";
        }

        // This checks the saved idle setting, not the one being edited.
        if ((_config?.Automations.Idle.Enabled ?? false) && !automation.IdleKnown)
            StatusDetail += " A regra de ociosidade precisa da interface aberta " +
                            "(é ela que informa o tempo sem uso).";
    }

    private void Load(AppConfig config)
    {
        // Fields are assigned directly and rows get Changed as their callback. The flag makes any
        // Changed call during loading a no-op, so a fresh load never counts as an edit.
        _loading = true;
        try
        {
            Sync(Modes, config.Modes.Select(m => new Option<string>(m.Id, m.Name)));
            var automations = config.Automations;

            Hotkeys.Clear();
            foreach (var mode in config.Modes)
                Hotkeys.Add(new HotkeyRow(mode.Id, mode.Name,
                    automations.Hotkeys.GetValueOrDefault(mode.Id) ?? "", Changed));

            RefreshPrograms();

            ProcessRules.Clear();
            foreach (var rule in automations.ProcessRules)
                ProcessRules.Add(new ProcessRuleRow(rule.ProcessPattern, rule.ModeId, Changed));
            ScheduleRules.Clear();
            foreach (var rule in automations.ScheduleRules)
                ScheduleRules.Add(new ScheduleRuleRow(rule, Changed));

            _idleEnabled = automations.Idle.Enabled;
            _idleMinutes = automations.Idle.Minutes.ToString(CultureInfo.InvariantCulture);
            _idleModeId = automations.Idle.ModeId;

            _notifyCritical = config.Notifications.Critical;
            _notifyWarnings = config.Notifications.Warnings;
            _notifyAutomation = config.Notifications.AutomationModeChanges;
        }
        finally
        {
            _loading = false;
        }

        // These were set through their fields, bypassing the setters, so the bindings are told
        // here.
        foreach (var name in new[] { nameof(IdleEnabled), nameof(IdleMinutes), nameof(IdleModeId),
                                     nameof(NotifyCritical), nameof(NotifyWarnings), nameof(NotifyAutomation) })
            Raise(name);
        // Cleared before Validate, because the "another program uses it" check only runs when
        // nothing is dirty.
        _dirty = false;
        Raise(nameof(IsDirty));
        Validate();
    }

    private void Changed()
    {
        if (_loading) return;
        _dirty = true;
        Raise(nameof(IsDirty));
        Message = null;
        Validate();
        CommandManager.InvalidateRequerySuggested();
    }

    // What cannot be saved, named so the page can show it.
    private void Validate()
    {
        Issues.Clear();
        // Keyed by the parsed hotkey's canonical text, so two spellings of the same combination
        // collide. The value is the mode name of the first row that used it. Only the later rows
        // get the "already used" problem.
        var seen = new Dictionary<string, string>();
        foreach (var row in Hotkeys)
        {
            row.Problem = "";
            if (string.IsNullOrWhiteSpace(row.Text)) continue;

            // `parsed` is only read after TryParse succeeded, because of the short-circuit.
            if (!Hotkey.TryParse(row.Text, out var parsed) ||
                !SessionAutomation.TryVirtualKey(parsed!.Key, out _))
                row.Problem = "Atalho inválido: use Ctrl, Alt, Shift ou Win + uma tecla.";
            else if (seen.TryGetValue(parsed!.ToString(), out var other))
                row.Problem = $"Já usado no modo {other}.";
            else
            {
                // The failed list comes from the service's last registration attempt. That is why
                // the check above only runs while there are no edits: once the user changes
                // something, the list may no longer match what is typed.
                seen[parsed.ToString()] = row.ModeName;

                // A hotkey the system already gave to some other program cannot be registered by ours.
                if (!_dirty && _failedHotkeys.Contains(parsed.ToString()))
                    row.Problem = "Outro programa já usa este atalho: escolha outro.";
            }

            // Only problems that block saving go into Issues. A hotkey taken by another program is
            // shown on its row but still lets the page save. The test depends on the message text,
            // so rewording that message to start differently would make it block saving.
            if (row.Problem.Length > 0 && !row.Problem.StartsWith("Outro", StringComparison.Ordinal))
                Issues.Add($"{row.ModeName}: {row.Problem}");
        }

        foreach (var row in ProcessRules.Where(r => string.IsNullOrWhiteSpace(r.Pattern)))
            Issues.Add("Regra de programa sem o nome do programa.");

        foreach (var row in ScheduleRules)
        {
            if (!ScheduleRuleRow.TryTime(row.Start, out _) || !ScheduleRuleRow.TryTime(row.End, out _))
                Issues.Add($"Horário \"{row.Start}–{row.End}\": use horas como 22:00.");
            if (row.Days.All(d => !d.IsChecked))
                Issues.Add($"Horário {row.Start}–{row.End}: marque ao menos um dia.");
        }

        // 1440 minutes is one day.
        if (!int.TryParse(IdleMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            minutes is < 1 or > 1440)
            Issues.Add("Ociosidade: use de 1 a 1440 minutos.");
        Raise(nameof(HasErrors));
    }

    private Automations BuildDraft()
    {
        var draft = new Automations
        {
            Hotkeys = Hotkeys.Where(h => !string.IsNullOrWhiteSpace(h.Text) && Hotkey.TryParse(h.Text, out _))
                .ToDictionary(h => h.ModeId,
                    h => { Hotkey.TryParse(h.Text, out var hk); return hk!.ToString(); }),
            ProcessRules = ProcessRules.Select(r => new ProcessRule(r.Pattern.Trim(), r.ModeId)).ToList(),
            ScheduleRules = ScheduleRules.Select(r => r.ToRule()).OfType<ScheduleRule>().ToList(),
            Idle = new IdleRule
            {
                Enabled = IdleEnabled,
                Minutes = int.Parse(IdleMinutes, CultureInfo.InvariantCulture),
                ModeId = IdleModeId
            }
        };

        // Blank hotkeys are kept as empty entries, so the service clears them.
        foreach (var row in Hotkeys.Where(h => string.IsNullOrWhiteSpace(h.Text)))
            draft.Hotkeys[row.ModeId] = "";
        return draft;
    }

    private async Task SaveAsync()
    {
        // The draft and preferences are captured before awaiting, so edits made during the save
        // are not part of what is sent.
        var draft = BuildDraft();
        var prefs = new NotificationPreferences
        {
            Critical = NotifyCritical,
            Warnings = NotifyWarnings,
            AutomationModeChanges = NotifyAutomation
        };

        _busy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _connection.UpdateConfigAsync(config =>
            {
                config.Automations = draft;
                config.Notifications = prefs;
            });
            // Cleared once the service accepts the change, so later SetConfig calls are no longer
            // held back. Load below clears it again.
            _dirty = false;

            // Reload what the service actually accepted.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Load replaces bound ObservableCollections, so it runs through the dispatcher.
                if (_connection.Config is { } saved) Load(saved);
                Show("Automação salva. O serviço já está usando.", isError: false);
            });
        }
        catch (Exception e) when (e is IpcCommandException or InvalidOperationException
            or System.IO.IOException or TimeoutException or System.Text.Json.JsonException)
        {
            // On failure the page stays dirty, keeping the user's edits for another try.
            Show(e.Message, isError: true);
        }
        finally
        {
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void Discard()
    {
        _dirty = false;
        // With no config from the connection, the rows are left as they are but no longer count as
        // edits.
        if (_connection.Config is { } config) Load(config);
        Show("Alterações descartadas.", isError: false);
    }

    private void AddProcessRule()
    {
        // The new row starts with an empty pattern, so Validate immediately lists it as an issue
        // until a program is named.
        ProcessRules.Add(new ProcessRuleRow("", "turbo", Changed));
        RefreshPrograms();
        Changed();
    }

    private void AddScheduleRule()
    {
        ScheduleRules.Add(new ScheduleRuleRow(
            new ScheduleRule(new TimeOnly(22, 0), new TimeOnly(7, 0), new List<DayOfWeek>(), "silent"),
            Changed));
        Changed();
    }

    private void RemoveRule(object? row)
    {
        switch (row)
        {
            case ProcessRuleRow process: ProcessRules.Remove(process); break;
            case ScheduleRuleRow schedule: ScheduleRules.Remove(schedule); break;
            // Anything that is not a rule row is ignored and does not mark the page dirty.
            default: return;
        }
        Changed();
    }

    private void RefreshPrograms()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            // Only processes with a main window are listed. A process that exits mid-loop throws
            // here and is skipped. Each Process object is disposed either way.
            try { if (process.MainWindowHandle != IntPtr.Zero) names.Add(process.ProcessName + ".exe"); }
            catch (InvalidOperationException) { }
            finally { process.Dispose(); }
        }
        // Names are de-duplicated and sorted ignoring case, so several instances of one program
        // appear once.
        Sync(RunningPrograms, names.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
    }

    private void Show(string message, bool isError)
    {
        Message = message;
        MessageIsError = isError;
    }

    private static void Sync<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        var list = items.ToList();
        // Nothing is touched when the contents already match by Equals. This keeps bound lists and
        // selections from being reset on every refresh.
        if (target.SequenceEqual(list)) return;
        target.Clear();
        foreach (var item in list) target.Add(item);
    }

    /// <summary>
    /// An unknown id is shown as itself, and a missing one as a dash.
    /// </summary>
    private string ModeName(string? id) => _config?.FindMode(id ?? "")?.Name ?? id ?? "—";
}
