/*
 * Backs a WPF settings screen that edits tray-icon, color-threshold, safety, startup and
 * sensor-assignment settings as text and choices, then sends them to a background service over the
 * IPC connection. Config from the service comes in through SetConfig and is written into the
 * editable fields by Load, which sets _loading so those writes do not count as user edits. Any
 * later user edit goes through Changed, which marks the page dirty and enables Save. SaveAsync
 * validates through TryBuild, which returns a closure that writes the parsed values into a config,
 * sends it, then reloads what the service stored. Service calls run inside RunAsync, which holds
 * _busy to disable commands and turns failures into the on-screen Message, while Ui moves work
 * back to the dispatcher thread after awaits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using FanTray.App.Services;
using FanTray.Core.Config;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>Configurações do aplicativo: ícone da bandeja, alertas, inicialização, suporte.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    /// <summary>
    /// Set only by SetConnected; commands that talk to the service check it in their CanExecute.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// True while RunAsync is running an action, which disables Save, diagnostics export and import
    /// until it finishes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by Changed after a user edit and cleared by Load; while it is true, SetConfig does not
    /// overwrite the fields being edited.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while fields are filled by code, so the property setters' calls to Changed return early
    /// instead of marking the page dirty.
    /// </summary>
    private bool _loading;
    private bool _messageIsError;

    private TrayIconStyle _iconStyle;
    private TrayIconSource _iconSource;
    private bool _twoIcons;
    private bool _startWithWindows;
    private string _message = "";
    /// <summary>
    /// Thresholds are kept exactly as typed and are only parsed and range-checked in TryBuild.
    /// </summary>
    private string _warm = "", _hot = "", _critical = "";
    private string _cpuEmergency = "", _gpuEmergency = "", _pumpMin = "", _highTemp = "";
    /// <summary>
    /// Sensor ids for each role; an empty string means no sensor is assigned and matches the
    /// "Nenhum" option.
    /// </summary>
    private string _cpuSensor = "", _gpuSensor = "", _hotSpotSensor = "", _liquidSensor = "", _boardSensor = "";

    /// <summary>
    /// Starts with the empty-id entry so a sensor choice can be cleared; LoadSensorsAsync rebuilds
    /// the list and always re-adds this entry first.
    /// </summary>
    public ObservableCollection<Option<string>> TemperatureOptions { get; } =
    [
        new("", "Nenhum"),
    ];

    public IReadOnlyList<Option<TrayIconStyle>> IconStyles { get; } =
    [
        new(TrayIconStyle.Temperature, "Temperatura (número)"),
        new(TrayIconStyle.ModeColor, "Cor do modo ativo"),
    ];

    public IReadOnlyList<Option<TrayIconSource>> IconSources { get; } =
    [
        new(TrayIconSource.Cpu, "CPU"),
        new(TrayIconSource.Gpu, "GPU"),
        new(TrayIconSource.Liquid, "Líquido"),
        new(TrayIconSource.AlternateCpuGpu, "Alternar CPU / GPU (a cada 3 s)"),
    ];

    /// <summary>
    /// Reservado para multi-idioma. Hoje o app é em português.
    /// </summary>
    public IReadOnlyList<Option<string>> Languages { get; } =
    [
        new("pt-BR", "Português (Brasil)"),
    ];

    public string VersionText { get; private set; } = "";

    public string Language { get; set; } = "pt-BR";

    /// <summary>
    /// Used for both formatting and parsing, so numbers are shown and read with a comma as the
    /// decimal separator.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public SettingsViewModel(ServiceConnection connection)
    {
        _connection = connection;
        Updates = new UpdatesViewModel(connection);
        // Save is enabled only when connected, not busy and holding unsaved edits.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => _connected && !_busy && _dirty);
        // Discard reloads the last config received from the service, dropping the edits; if no
        // config has arrived yet, nothing happens.
        DiscardCommand = new RelayCommand(_ =>
        {
            var config = _connection.Config;
            if (config is not null) Load(config);
        }, _ => _dirty);
        ExportDiagnosticsCommand = new RelayCommand(async _ => await ExportDiagnosticsAsync(), _ => _connected && !_busy);
        // Exporting a profile writes a local file from the cached config, so it needs a config but
        // not a live connection.
        ExportProfileCommand = new RelayCommand(_ => ExportProfile(), _ => _connection.Config is not null);
        ImportProfileCommand = new RelayCommand(async _ => await ImportProfileAsync(), _ => _connected && !_busy);
        OpenSupportCommand = new RelayCommand(_ => Open("https://quarato.com.br"));
        OpenLogsCommand = new RelayCommand(_ => Open(LogsFolder));
        RefreshSensorsCommand = new RelayCommand(async _ => await LoadSensorsAsync(), _ => _connected);
    }

    public ICommand RefreshSensorsCommand { get; }

    /// <summary>
    /// A null coming from a binding is stored as an empty string, so TryBuild and the option list
    /// always see a string.
    /// </summary>
    public string CpuSensor { get => _cpuSensor; set { if (Set(ref _cpuSensor, value ?? "")) Changed(); } }
    public string GpuSensor { get => _gpuSensor; set { if (Set(ref _gpuSensor, value ?? "")) Changed(); } }
    public string HotSpotSensor { get => _hotSpotSensor; set { if (Set(ref _hotSpotSensor, value ?? "")) Changed(); } }
    public string LiquidSensor { get => _liquidSensor; set { if (Set(ref _liquidSensor, value ?? "")) Changed(); } }
    public string BoardSensor { get => _boardSensor; set { if (Set(ref _boardSensor, value ?? "")) Changed(); } }

    /// <summary>
    /// Asks the service for current readings and rebuilds the sensor choices from the temperature
    /// readings only, keeping the current selections and dirty state as they were.
    /// </summary>
    private async System.Threading.Tasks.Task LoadSensorsAsync()
    {
        try
        {
            var node = await _connection.RequestAsync(IpcCommands.ReadSensors);
            var readings = IpcProtocol.FromNode<List<SensorReading>>(node) ?? [];
            await Ui(() =>
            {
                // Clearing the collection may make bound selectors push other values into the
                // sensor properties, so the selections are saved first and written back to the
                // fields directly, and _dirty is restored afterwards, so a refresh alone never
                // changes or dirties the page.
                var (wasLoading, wasDirty) = (_loading, _dirty);
                _loading = true;
                var (cpu, gpu, hot, liquid, board) = (CpuSensor, GpuSensor, HotSpotSensor, LiquidSensor, BoardSensor);
                TemperatureOptions.Clear();
                TemperatureOptions.Add(new Option<string>("", "Nenhum"));
                foreach (var reading in readings.Where(r => r.Kind == SensorKind.Temperature))
                {
                    // For example, a reading named Package on hardware Processor with value 54.6
                    // gets the label "Package — Processor  (55 °C agora)", since the "0" format
                    // rounds; a reading with no value gets no suffix.
                    TemperatureOptions.Add(new Option<string>(
                        reading.Id,
                        reading.Name + " — " + reading.HardwareName +
                            (reading.Value is { } v ? "  (" + v.ToString("0", PtBr) + " °C agora)" : "")));
                }
                (_cpuSensor, _gpuSensor, _hotSpotSensor, _liquidSensor, _boardSensor) =
                    (cpu, gpu, hot, liquid, board);
                // Raised after the fields are restored so the bindings match the kept ids against
                // the new options.
                foreach (var p in new[] { nameof(CpuSensor), nameof(GpuSensor), nameof(HotSpotSensor), nameof(LiquidSensor), nameof(BoardSensor) })
                    Raise(p);
                (_loading, _dirty) = (wasLoading, wasDirty);
            });
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or System.IO.IOException or TimeoutException or System.Text.Json.JsonException)
        {
        }
    }

    public UpdatesViewModel Updates { get; }
    public ICommand SaveCommand { get; }
    public ICommand DiscardCommand { get; }
    public ICommand ExportDiagnosticsCommand { get; }
    public ICommand ExportProfileCommand { get; }
    public ICommand ImportProfileCommand { get; }
    public ICommand OpenSupportCommand { get; }
    public ICommand OpenLogsCommand { get; }

    public string SupportCompany => "QuaraTo";
    public string SupportSite => "quarato.com.br";
    /// <summary>
    /// Resolves to a FanTray\logs folder under the machine-wide application data folder, which is
    /// the folder opened by OpenLogsCommand.
    /// </summary>
    public static string LogsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FanTray", "logs");

    public TrayIconStyle IconStyle
    {
        get => _iconStyle;
        // IsTemperatureIcon is derived from the style, so its change is raised here as well.
        set { if (Set(ref _iconStyle, value)) { Changed(); Raise(nameof(IsTemperatureIcon)); } }
    }

    /// <summary>Mostra os itens que só fazem sentido no ícone de temperatura.</summary>
    public bool IsTemperatureIcon => _iconStyle == TrayIconStyle.Temperature;

    public TrayIconSource IconSource { get => _iconSource; set { if (Set(ref _iconSource, value)) Changed(); } }
    public bool TwoIcons { get => _twoIcons; set { if (Set(ref _twoIcons, value)) Changed(); } }

    public string WarmC { get => _warm; set { if (Set(ref _warm, value)) Changed(); } }
    public string HotC { get => _hot; set { if (Set(ref _hot, value)) Changed(); } }
    public string CriticalC { get => _critical; set { if (Set(ref _critical, value)) Changed(); } }
    public string CpuEmergencyC { get => _cpuEmergency; set { if (Set(ref _cpuEmergency, value)) Changed(); } }
    public string GpuEmergencyC { get => _gpuEmergency; set { if (Set(ref _gpuEmergency, value)) Changed(); } }
    public string PumpMinDuty { get => _pumpMin; set { if (Set(ref _pumpMin, value)) Changed(); } }
    public string HighTemperatureC { get => _highTemp; set { if (Set(ref _highTemp, value)) Changed(); } }

    public bool StartWithWindows { get => _startWithWindows; set { if (Set(ref _startWithWindows, value)) Changed(); } }

    public string Message { get => _message; private set => Set(ref _message, value); }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    /// <summary>
    /// On connect it starts a sensor refresh without waiting for it, and in every case it tells WPF
    /// to re-evaluate the commands' CanExecute.
    /// </summary>
    public void SetConnected(bool connected)
    {
        _connected = connected;
        if (connected) _ = LoadSensorsAsync();
        Updates.SetConnected(connected);
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetConfig(AppConfig? config)
    {
        Updates.SetConfig(config);
        // The Updates view model always gets the new config, but the fields are replaced only when
        // there are no unsaved edits; otherwise the edits remain until Save or Discard.
        if (!_dirty) Load(config);
    }

    public void Update(ServiceStatus status)
    {
        var uiVersion = typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3);
        var text = "Interface " + uiVersion + " · serviço " + status.ServiceVersion;
        if (text != VersionText) { VersionText = text; Raise(nameof(VersionText)); }
        Updates.Update(status.Update);
    }

    private void Load(AppConfig? c)
    {
        // The "0.#" format keeps at most one decimal and drops a zero fraction: 75f becomes "75"
        // and 82.5f becomes "82,5".
        static string F(float v) => v.ToString("0.#", PtBr);
        // From here until _loading is cleared, the property setters still notify the view but do
        // not mark the page dirty.
        _loading = true;
        IconStyle = c.TrayIcon.Style;
        IconSource = c.TrayIcon.Source;
        TwoIcons = c.TrayIcon.TwoIcons;
        WarmC = F(c.TrayIcon.WarmC);
        HotC = F(c.TrayIcon.HotC);
        CriticalC = F(c.TrayIcon.CriticalC);
        CpuEmergencyC = F(c.Safety.CpuEmergencyC);
        GpuEmergencyC = F(c.Safety.GpuEmergencyC);
        PumpMinDuty = F(c.Safety.PumpMinDuty);
        HighTemperatureC = F(c.Safety.HighTemperatureC);
        StartWithWindows = c.StartAppWithWindows;
        CpuSensor = c.Sensors.CpuTemperatureId ?? "";
        GpuSensor = c.Sensors.GpuTemperatureId ?? "";
        HotSpotSensor = c.Sensors.GpuHotSpotId ?? "";
        LiquidSensor = c.Sensors.LiquidTemperatureId ?? "";
        BoardSensor = c.Sensors.MotherboardTemperatureId ?? "";
        _loading = false;
        _dirty = false;
        CommandManager.InvalidateRequerySuggested();
    }

    private void Changed()
    {
        // Writes made by Load and LoadSensorsAsync arrive with _loading set and are ignored here.
        if (_loading) return;
        _dirty = true;
        // An old success or error message is cleared as soon as the user edits something.
        Message = "";
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Valida o que foi digitado; devolve o que está errado ou a configuração pronta.</summary>
    public List<string> TryBuild(out Action<AppConfig>? apply)
    {
        var problems = new List<string>();
        // Dots are replaced with commas before parsing with the pt-BR culture, so "82.5" and
        // "82,5" both give 82.5; text that cannot be parsed or falls outside min..max adds a
        // message and returns 0.
        float Read(string text, string label, float min, float max)
        {
            if (!float.TryParse(text.Replace('.', ','), NumberStyles.Float, PtBr, out var v) || v < min || v > max)
            {
                problems.Add($"{label}: use um número entre {min:0} e {max:0}.");
                return 0;
            }
            return v;
        }

        var warm = Read(WarmC, "Amarelo a partir de", 30f, 100f);
        var hot = Read(HotC, "Laranja a partir de", 30f, 105f);
        var critical = Read(CriticalC, "Vermelho a partir de", 30f, 110f);
        // The order check runs only when all three values parsed, since a failed one returns 0;
        // for example 60, 75, 90 passes, while 80, 75, 90 adds the ordering message.
        if (problems.Count == 0 && !(warm < hot && hot < critical))
            problems.Add("As faixas de cor precisam subir: amarelo < laranja < vermelho.");

        var cpu = Read(CpuEmergencyC, "Emergência da CPU", 60f, 100f);
        var gpu = Read(GpuEmergencyC, "Emergência da GPU", 60f, 100f);
        var pump = Read(PumpMinDuty, "Mínimo da bomba", 30f, 100f);
        var high = Read(HighTemperatureC, "Temperatura alta", 40f, 95f);

        // Values are copied into locals so the closure applies the values as they were at
        // validation time, not whatever the fields hold when it later runs.
        var style = IconStyle;
        var source = IconSource;
        var two = TwoIcons;
        var start = StartWithWindows;
        var roles = new (SensorRole Role, string Sensor)[]
        {
            (SensorRole.Cpu, CpuSensor),
            (SensorRole.Gpu, GpuSensor),
            (SensorRole.GpuHotSpot, HotSpotSensor),
            (SensorRole.Liquid, LiquidSensor),
            (SensorRole.Motherboard, BoardSensor),
        };
        // apply is null exactly when there is at least one problem, and callers use that null as
        // the failure signal.
        apply = problems.Count > 0 ? null : c =>
        {
            c.TrayIcon.Style = style;
            c.TrayIcon.Source = source;
            c.TrayIcon.TwoIcons = two;
            c.TrayIcon.WarmC = warm;
            c.TrayIcon.HotC = hot;
            c.TrayIcon.CriticalC = critical;
            c.Safety.CpuEmergencyC = cpu;
            c.Safety.GpuEmergencyC = gpu;
            c.Safety.PumpMinDuty = pump;
            c.Safety.HighTemperatureC = high;
            c.StartAppWithWindows = start;
            // Reservado para multi-idioma; hoje é sempre pt-BR.
            c.Language = "pt-BR";
            // Every role is passed on, including those with an empty id.
            foreach (var (role, sensor) in roles) SensorRoleEditing.Set(c, role, sensor);
        };
        return problems;
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // If validation fails, the problems are shown one per line and nothing is sent.
        var problems = TryBuild(out var apply);
        if (apply is null) { Show(string.Join("\n", problems), error: true); return; }

        await RunAsync(async () =>
        {
            await _connection.UpdateConfigAsync(apply);
            // Cleared before switching to the UI thread, so a config pushed by SetConfig in the
            // meantime is loaded rather than ignored.
            _dirty = false;
            await Ui(() =>
            {
                // O serviço normaliza a configuração antes de guardar; o que fica nele é a referência daqui em diante.
                if (_connection.Config is { } saved) Load(saved);
                // This runs after Load, because Load does not touch the message.
                Show("Configurações salvas.", error: false);
            });
        });
    }

    /// <summary>Monta o relatório no serviço e o guarda onde o usuário escolher, para mandá-lo ao suporte.</summary>
    private async System.Threading.Tasks.Task ExportDiagnosticsAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Salvar relatório de diagnóstico",
            FileName = $"FanTray-diagnostico-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Texto (*.txt)|*.txt"
        };
        // If the user cancels the dialog, nothing is requested from the service.
        if (dialog.ShowDialog() != true) return;

        await RunAsync(async () =>
        {
            var node = await _connection.RequestAsync(IpcCommands.GetDiagnostics);
            // If there is no result, the report is an empty string and the file still gets the
            // status section and the trailing support line.
            var report = IpcProtocol.FromNode<DiagnosticsResult>(node)?.Report ?? "";
            var status = _connection.LastStatus;
            // The status section is added only once a status has been received; the raw literal's
            // indentation is trimmed to the closing quotes, and the leading blank lines separate
            // it from the report.
            var extra = status is null ? "" : $"""


                == Estado ==
                Modo: {status.Engine?.ActiveModeId}
                Controle: {(status.ControlEnabled ? "ativo" : "somente leitura")}
                Alertas: {string.Join(" | ", status.Engine?.Alerts.Select(a => a.Message) ?? [])}
                Conflitos: {string.Join(" | ", status.Conflicts)}

                """;
            try
            {
                await File.WriteAllTextAsync(dialog.FileName,
                    report + extra + "\nSuporte: QuaraTo — quarato.com.br\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await Ui(() => Show("Não foi possível salvar o arquivo: " + ex.Message, error: true));
                return;
            }
            await Ui(() => Show($"Relatório salvo em {dialog.FileName}. Envie para o suporte se precisar de ajuda.", error: false));
        });
    }

    private void ExportProfile()
    {
        var config = _connection.Config;
        // Without a config there is nothing to serialize, so the dialog is never shown.
        if (config is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar perfil do FanTray",
            FileName = $"FanTray-perfil-{DateTime.Now:yyyyMMdd}.json",
            Filter = "Perfil do FanTray (*.json)|*.json"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The cached config is serialized and written synchronously, so this runs without
            // RunAsync and without the busy flag.
            File.WriteAllText(dialog.FileName, FanTray.Core.Config.ConfigSerializer.Serialize(config));
            Show($"Perfil exportado para {dialog.FileName}.", error: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Show("Não foi possível salvar o arquivo: " + ex.Message, error: true);
        }
    }

    private async System.Threading.Tasks.Task ImportProfileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Importar perfil do FanTray", Filter = "Perfil do FanTray (*.json)|*.json" };
        if (dialog.ShowDialog() != true) return;

        FanTray.Core.Model.AppConfig imported;
        try
        {
            // Read or parse failures are all shown as an invalid profile, and no request reaches
            // the service.
            var text = await File.ReadAllTextAsync(dialog.FileName);
            (imported, _) = FanTray.Core.Config.ConfigSerializer.Deserialize(text);
        }
        catch (Exception ex) when (ex is FanTray.Core.Config.ConfigException or IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Show("Arquivo de perfil inválido: " + ex.Message, error: true);
            return;
        }

        // Only issues of Error severity block the import; other issues are not shown.
        var problems = FanTray.Core.Config.ConfigValidator.Validate(imported)
            .Where(i => i.Severity == FanTray.Core.Config.IssueSeverity.Error)
            .Select(i => "• " + i.Message)
            .ToList();
        if (problems.Count > 0)
        {
            Show("Este perfil tem problemas e não foi importado:\n" + string.Join("\n", problems), error: true);
            return;
        }

        // The import replaces the whole configuration, so it goes ahead only when the user answers
        // Yes.
        if (MessageBox.Show(
                "Importar este perfil substitui toda a configuração atual (dispositivos, curvas, modos e automações). Continuar?",
                "FanTray", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await RunAsync(async () =>
        {
            // The imported config is serialized again and parsed into a JSON node for the
            // SaveConfig request.
            var node = JsonNode.Parse(FanTray.Core.Config.ConfigSerializer.Serialize(imported));
            await _connection.RequestAsync(IpcCommands.SaveConfig, node);
            // Refreshing first makes _connection.Config hold what the service stored before Load
            // reads it.
            await _connection.RefreshConfigAsync();
            _dirty = false;
            await Ui(() =>
            {
                if (_connection.Config is { } saved) Load(saved);
                Show("Perfil importado. O serviço já está usando.", error: false);
            });
        });
    }

    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task> action)
    {
        _busy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await action();
        }
        catch (FanTray.Ipc.IpcCommandException ex)
        {
            // Errors reported by the service keep their own message text.
            await Ui(() => Show(ex.Message, error: true));
        }
        catch (Exception ex) when (ex is TimeoutException or System.IO.IOException or System.Text.Json.JsonException)
        {
            // Timeouts, pipe I/O errors and malformed replies all produce the same "service
            // unavailable" message.
            await Ui(() => Show("Serviço indisponível no momento. Tente de novo em instantes.", error: true));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Reported as a non-error message.
            await Ui(() => Show("Atualização cancelada.", error: false));
        }
        finally
        {
            // Runs whether the action succeeded or failed, so the commands always become available
            // again.
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void Show(string text, bool error)
    {
        Message = text;
        MessageIsError = error;
    }

    /// <summary>
    /// InvokeAsync queues the action on the UI dispatcher, and the returned Task completes once it
    /// has run, so awaiting it keeps later steps in order.
    /// </summary>
    private static System.Threading.Tasks.Task Ui(System.Action action) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(action).Task;

    private static void Open(string target)
    {
        // Shell execution hands the target to its default handler, such as a browser for a link or
        // a file window for a folder, and a failure to start is ignored.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
