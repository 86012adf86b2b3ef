using System.IO;
using System.Windows;
using System.Windows.Input;
using FanTray.App.Services;
using FanTray.Core.Engine;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>
/// Controle da janela de calibração de uma ventoinha.
///
/// O andamento chega por <see cref="ServiceConnection.StatusReceived"/>, o mesmo
/// sinal do painel, em vez de um poll próprio: é um único relógio para a UI inteira.
/// </summary>
public sealed class CalibrationViewModel : ObservableObject, IDisposable
{
    private readonly ServiceConnection _connection;

    private CalibrationStage _stage;
    private int _percent;
    private bool _failed;

    // Uma calibração só é "minha" depois que eu a iniciei nesta janela, e só é
    // encerrada quando vejo o serviço reportá-la em andamento e depois livre.
    // Sem essa âncora, uma calibração ainda não começada - ou a de outro -
    // pintaria uma tela de resultado que este ViewModel nunca pediu.
    private bool _started;
    private bool _sawRunning;

    /// <summary>Pontos da curva medida, prontos para o gráfico. Nulo antes do 2º ponto.</summary>
    private IReadOnlyList<Point>? _points;

    private string _message = "";
    private string _current = "";
    private string _result = "";

    /// <param name="deviceId">O ventoinha calibrada.</param>
    /// <param name="deviceName">O nome amigável, para a UI.</param>
    /// <param name="realHardware">Falso em modo simulação.</param>
    /// <param name="maxTemperatureC">O teto de segurança, mostrado no aviso.</param>
    public CalibrationViewModel(
        ServiceConnection connection, string deviceId, string deviceName,
        bool realHardware, float maxTemperatureC)
    {
        _connection = connection;
        DeviceId = deviceId;
        DeviceName = deviceName;
        RealHardware = realHardware;
        // F0 rounds the ceiling for display, for example 89.6 shows as "90".
        SafetyText = $"Segurança: a calibração é cancelada sozinha se a CPU ou a GPU chegar a {maxTemperatureC:F0} °C, se houver " +
                     "emergência ou falha na bomba. As outras fans continuam seguindo as curvas e a bomba nunca é alterada. " +
                     "Você pode cancelar a qualquer momento.";

        // Starting is allowed only from Intro, so a window starts at most one calibration.
        StartCommand = new RelayCommand(async _ => await StartAsync(),
            _ => Stage == CalibrationStage.Intro && _connection.IsConnected);
        CancelCommand = new RelayCommand(async _ => await CancelAsync(), _ => Stage == CalibrationStage.Running);

        // The connection holds this handler until Dispose, so the window must dispose this object.
        connection.StatusReceived += OnStatus;
    }

    public string DeviceId { get; }
    public string DeviceName { get; }
    public bool RealHardware { get; }
    public string SafetyText { get; }

    public ICommand StartCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>A curva nova foi gravada: a janela pode fechar.</summary>
    public event Action? Saved;

    public CalibrationStage Stage
    {
        get => _stage;
        private set
        {
            if (!Set(ref _stage, value)) return;
            Raise(nameof(IsIntro)); Raise(nameof(IsRunning)); Raise(nameof(IsDone));
        }
    }

    public int Percent { get => _percent; private set => Set(ref _percent, value); }
    public string Message { get => _message; private set => Set(ref _message, value); }
    public string CurrentText { get => _current; private set => Set(ref _current, value); }
    public string ResultText { get => _result; private set => Set(ref _result, value); }
    public bool Failed { get => _failed; private set => Set(ref _failed, value); }

    public IReadOnlyList<Point>? Points { get => _points; private set => Set(ref _points, value); }

    public bool IsIntro => Stage == CalibrationStage.Intro;
    public bool IsRunning => Stage == CalibrationStage.Running;
    public bool IsDone => Stage == CalibrationStage.Done;

    // ---- controle ----------------------------------------------------

    private async Task StartAsync()
    {
        Stage = CalibrationStage.Running;
        Message = "Iniciando…";
        // Set before the request so that status events arriving while it is awaited already count.
        // Stage is set to Running first, so Apply does not drop them.
        _started = true;
        try
        {
            // A resposta traz o status: se já mostra esta calibração em andamento,
            // o término que vier pelo evento passa a valer.
            var status = IpcProtocol.FromNode<ServiceStatus>(await _connection.RequestAsync(
                IpcCommands.StartCalibration, new DeviceArgs(DeviceId)))?.Procedure;
            // Only an unfinished procedure for this device arms the end. A finished one in the
            // reply would be an earlier result and must not close this window.
            if (status is { Finished: false } && status.DeviceId == DeviceId) _sawRunning = true;
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            // Se o serviço recusa, a mensagem da recusa vai para a tela de resultado.
            Finish(false, ex.Message);
        }
    }

    private async Task CancelAsync()
    {
        try { await _connection.RequestAsync(IpcCommands.CancelProcedure, null); }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            // O desfecho ainda chega pelo evento; isto aqui é a falha de transporte.
            Message = ex.Message;
        }
    }

    /// <summary>O usuário saiu da janela no meio: a calibração vive no serviço,
    /// então é cancelada para não seguir rodando sem a tela.</summary>
    public void CancelIfRunning()
    {
        // Fire and forget is acceptable here: CancelAsync catches its own transport errors.
        if (Stage == CalibrationStage.Running) _ = CancelAsync();
    }

    private void OnStatus(ServiceStatus status)
    {
        var p = status.Procedure;
        // Só a calibração desta janela; um término só conta depois de vê-la em andamento.
        if (!_started || p is null || p.Kind != ProcedureKind.Calibration || p.DeviceId != DeviceId) return;
        // A Finished status before any unfinished one is ignored, so a leftover result from an
        // earlier run never reaches the result screen.
        if (!p.Finished) _sawRunning = true;
        else if (!_sawRunning) return;
        // O evento chega na thread do canal (I/O). A UI é da thread dela.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Apply(p));
    }

    private void Apply(ProcedureStatus p)
    {
        // Depois de "Pronto/Cancelado/Falhou" o serviço zera; pode ter chegado um
        // evento atrasado. Não mexa numa tela que já terminou.
        if (Stage != CalibrationStage.Running) return;

        Percent = p.Percent;
        Message = p.Message;
        CurrentText = p.CurrentDuty is { } d
            ? $"Agora: {Labels.Pct(d)}{(p.CurrentRpm is { } r ? " · " + r.ToString("F0", Labels.PtBr) + " rpm" : "")}"
            : "";

        // O gráfico escala pelo maior RPM medido nesta calibração.
        var points = p.Points.OrderBy(x => x.Duty).ToList();
        // The floor of 1 keeps the division from being zero when every reading is 0 rpm. Example:
        // a maximum of 1200 rpm puts a 600 rpm point at 0.5, and duty 40 becomes x = 0.4.
        var top = points.Count > 0 ? Math.Max(1f, points.Max(x => x.Rpm)) : 1f;
        // A line needs two points, so one point yields null, just like none.
        Points = points.Count >= 2
            ? points.Select(x => new Point(x.Duty / 100.0, x.Rpm / top)).ToList()
            : null;

        if (p.Finished) Finish(p.Succeeded, p.Message);
    }

    private void Finish(bool ok, string message)
    {
        // Primeiro congela a tela: a mensagem de resultado é o que importa agora.
        Stage = CalibrationStage.Done;
        Failed = !ok;
        Message = "";
        ResultText = ok ? message + " Valores salvos na configuração." : message;
        // On failure the bar keeps the last percent, showing where it stopped.
        Percent = ok ? 100 : Percent;
        CurrentText = "";
        // Both commands' CanExecute depend on Stage, which WPF does not watch, so re-query now.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();

        // Recarrega a configuração com os valores novos e só então avisa a janela.
        if (ok) _ = _connection.RefreshConfigAsync()
            .ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                () => Saved?.Invoke()),
                TaskScheduler.Default);
    }

    public void Dispose()
    {
        _connection.StatusReceived -= OnStatus;
    }
}

/// <summary>Fontes que a curva pode ler, como caixas de marcar. Cada marcação
/// avisa o dono.</summary>
public sealed class SourceOption : ObservableObject
{
    private readonly Action _changed;
    private bool _isChecked;

    public SourceOption(string id, string label, bool isChecked, Action changed)
    {
        _changed = changed;
        _isChecked = isChecked;
        Id = id;
        Label = label;
    }

    public string Id { get; }
    public string Label { get; }

    public bool IsChecked
    {
        get => _isChecked;
        // Set returns false for the same value, so the owner is told only on a real change.
        set { if (Set(ref _isChecked, value)) _changed(); }
    }
}
