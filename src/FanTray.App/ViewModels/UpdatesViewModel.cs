/*
 * Mirrors the service's update state in the updates window. Update takes the latest UpdateStatus,
 * derives the headline, detail, notes and phase flags from it, and raises their change
 * notifications. The commands send IPC requests through ServiceConnection and pass any parsed
 * reply back into Update on the UI dispatcher; failures go to Error. The two preference toggles
 * write the config through the connection, except while SetConfig is loading values from the
 * service. A command is only enabled when the connection is up, no request is in flight and the
 * phase allows it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using FanTray.App.Services;
using FanTray.Core.Model;
using FanTray.Core.Updates;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>
/// Tudo da janela "Atualizações" da interface: o estado vindo do serviço, os botões e as
/// preferências. Ele não faz o download nem instala nada, só pede ao serviço e mostra o andamento.
/// </summary>
public sealed class UpdatesViewModel : ObservableObject
{
    public const string SiteUrl = "https://site.example";
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly ServiceConnection _connection;
    /// <summary>
    /// This is the last status applied. Update compares each new one with == and returns early when
    /// they are equal.
    /// </summary>
    private UpdateStatus? _status;
    private bool _connected;
    /// <summary>
    /// This is true while a SendAsync request is pending. It disables Check and Install but not
    /// Skip.
    /// </summary>
    private bool _busy;
    private bool _checkAuto = true;
    private bool _installAuto;
    /// <summary>
    /// This is raised only inside SetConfig, so that copying the service's values into the toggles
    /// does not save them straight back.
    /// </summary>
    private bool _loading;

    private string _headline = "Atualizações";
    private string _detail = "";
    private string _error = "";

    public IReadOnlyList<string> Notes { get; private set; } = [];

    public UpdatesViewModel(ServiceConnection connection)
    {
        _connection = connection;

        // Check is disabled in any Working phase. Install needs the Available or ReadyToInstall
        // phase. Skip ignores _busy, so it stays available during a check or install request.
        CheckCommand = new RelayCommand(async _ => await SendAsync(IpcCommands.CheckUpdate), _ => _connected && !_busy && !Working);
        InstallCommand = new RelayCommand(async _ => await SendAsync(IpcCommands.InstallUpdate), _ => _connected && !_busy && CanInstall);
        SkipCommand = new RelayCommand(async _ => await SkipAsync(), _ => _connected && CanInstall && !Working);
        OpenSiteCommand = new RelayCommand(_ => Open(SiteUrl + "/#novidades"));
    }

    public ICommand CheckCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand SkipCommand { get; }
    public ICommand OpenSiteCommand { get; }

    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    public string Detail
    {
        get => _detail;
        private set => Set(ref _detail, value);
    }

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public bool HasNotes => Notes.Count > 0;
    /// <summary>
    /// The setter raises no notification, so Update raises Progress itself.
    /// </summary>
    public double Progress { get; private set; }
    /// <summary>
    /// While Installing the bar is shown and indeterminate; while Downloading it is shown and
    /// follows Progress. Checking is indeterminate but the bar is hidden.
    /// </summary>
    public bool ShowProgress => _status?.Phase is UpdatePhase.Downloading or UpdatePhase.Installing;
    public bool IsIndeterminate => _status?.Phase is UpdatePhase.Checking or UpdatePhase.Installing;
    public bool Available => _status?.Phase is UpdatePhase.Available or UpdatePhase.Downloading or UpdatePhase.ReadyToInstall or UpdatePhase.Installing;
    public bool CanInstall => _status?.Phase is UpdatePhase.Available or UpdatePhase.ReadyToInstall;
    public bool Working => _status?.Phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Installing;

    /// <summary>
    /// ReadyToInstall is tested first, so a known size only appears in the label for the other
    /// phases.
    /// </summary>
    public string InstallLabel => _status switch
    {
        { Phase: UpdatePhase.ReadyToInstall } => "Instalar agora",
        { Size: > 0 } s => $"Atualizar agora ({UpdatePolicy.FormatSize(s.Size)})",
        _ => "Atualizar agora",
    };

    public bool CheckAutomatically
    {
        get => _checkAuto;
        set
        {
            // A save starts only when Set reports a change and no load is running. It is not
            // awaited, because SavePreferenceAsync reports its own errors through Error.
            if (Set(ref _checkAuto, value) && !_loading)
                _ = SavePreferenceAsync(c => c.Updates.CheckAutomatically = value);
        }
    }

    public bool InstallAutomatically
    {
        get => _installAuto;
        set
        {
            if (Set(ref _installAuto, value) && !_loading)
                _ = SavePreferenceAsync(c => c.Updates.InstallAutomatically = value);
        }
    }

    public void SetConnected(bool connected)
    {
        _connected = connected;
        // This asks WPF to re-evaluate each command's CanExecute against the new connection state.
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetConfig(AppConfig config)
    {
        // _loading stays raised across both assignments so neither setter writes back to the
        // service.
        _loading = true;
        CheckAutomatically = config.Updates.CheckAutomatically;
        InstallAutomatically = config.Updates.InstallAutomatically;
        _loading = false;
    }

    /// <summary>Recebe o estado deste PC, vindo no push do serviço ou de uma verificação manual.</summary>
    public void Update(UpdateStatus? status)
    {
        if (status == _status) return;
        _status = status;

        // With a null status only the headline and detail are reset. Notes and Progress keep their
        // previous values.
        if (status is null)
        {
            Headline = "Atualizações";
            Detail = "O serviço não informou o estado das atualizações.";
            return;
        }

        // When Downloading with a Progress of 0.42, the headline ends in "42 %". A missing
        // Progress counts as 0.
        Headline = status.Phase switch
        {
            UpdatePhase.Checking => "Procurando atualizações…",
            UpdatePhase.Available or UpdatePhase.ReadyToInstall
                => $"FanTray {status.AvailableVersion} disponível" + (status.Critical ? " — correção importante" : ""),
            UpdatePhase.Downloading => $"Baixando o FanTray {status.AvailableVersion}… {(status.Progress ?? 0) * 100:0} %",
            UpdatePhase.Installing => $"Instalando o FanTray {status.AvailableVersion}…",
            UpdatePhase.UpToDate when status.JustUpdatedFrom is not null => "Atualizado para a versão " + status.CurrentVersion,
            UpdatePhase.UpToDate => "Você está com a versão mais recente",
            UpdatePhase.Failed => "A atualização não deu certo",
            _ => "FanTray " + status.CurrentVersion,
        };

        var details = "Versão instalada: " + status.CurrentVersion;
        // Available reads _status, which was already replaced above, so the release date only
        // appears in the Available through Installing phases.
        if (status.Released is { } released && Available)
            details += " · nova versão de " + released.ToLocalTime().ToString("dd/MM/yyyy");
        if (status.LastChecked is { } checkedAt)
            details += " · verificado às " + checkedAt.ToLocalTime().ToString("HH:mm", PtBr);
        // The service message is shown in every phase except UpToDate. Just after an update it is
        // shown with a note that settings and profiles were kept.
        if (!string.IsNullOrEmpty(status.Message) && status.Phase != UpdatePhase.UpToDate)
            details += "\n" + status.Message;
        else if (status.JustUpdatedFrom is not null && status.Message is not null)
            details += "\n" + status.Message + " Suas configurações e perfis foram mantidos.";
        Detail = details;

        Notes = Available ? status.Notes ?? [] : [];
        Progress = (status.Progress ?? 0) * 100;

        // These properties are computed, or have a setter that raises nothing, so each one is
        // raised here after _status changes.
        foreach (var property in new[]
        {
            nameof(Notes), nameof(HasNotes), nameof(Progress), nameof(ShowProgress), nameof(IsIndeterminate),
            nameof(Available), nameof(CanInstall), nameof(Working), nameof(InstallLabel),
        })
            Raise(property);
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SendAsync(string command)
    {
        // These steps run before the first await, on the thread that ran the command, so the
        // buttons disable before the request goes out.
        _busy = true;
        Error = "";
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var node = await _connection.RequestAsync(command);
            // A reply that does not parse into an UpdateStatus is ignored and leaves the view
            // unchanged.
            var status = UpdateStatus.TryFromNode(node);
            if (status is not null)
                await Ui(() => Update(status));
        }
        catch (Exception ex)
        {
            await Ui(() => Error = ex.Message);
        }
        finally
        {
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Guarda a versão recusada para que ela não seja mais avisada.</summary>
    private Task SkipAsync()
    {
        // If no version is available, nothing is saved. Otherwise SkippedVersion is stored and the
        // confirmation is shown in the Error text.
        var version = _status?.AvailableVersion;
        return version is null
            ? Task.CompletedTask
            : SavePreferenceAsync(c => c.Updates.SkippedVersion = version, $"A versão {version} não será mais avisada. Você ainda pode instalá-la aqui.");
    }

    private async Task SavePreferenceAsync(Action<AppConfig> change, string? done = null)
    {
        try
        {
            await _connection.UpdateConfigAsync(change);
            // The done message goes into Error only after the config update completes without
            // throwing.
            if (done is not null)
                await Ui(() => Error = done);
        }
        catch (Exception ex)
        {
            await Ui(() => Error = "Não foi possível salvar: " + ex.Message);
        }
    }

    /// <summary>
    /// The action runs on the application's dispatcher. The returned task completes after it has
    /// run, so callers may be on any thread.
    /// </summary>
    private static Task Ui(Action action) => System.Windows.Application.Current.Dispatcher.InvokeAsync(action).Task;

    private static void Open(string target)
    {
        // Shell execute hands the address to the system's default handler. If that fails with one
        // of these two exceptions, nothing is shown to the user.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
