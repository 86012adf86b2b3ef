using System.IO;
using System.Text.Json.Nodes;
using FanTray.Core.Config;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.Services;

/// <summary>
/// Lado cliente do pipe do serviço: conecta sozinho e reconecta quando o serviço cai, assina o
/// evento de status e guarda a última config (<c>getConfig</c>, relida depois de cada mudança).
/// Os eventos chegam na thread do canal (I/O), nunca na da UI: quem assina faz o marshal.
/// </summary>
public sealed class ServiceConnection(string pipeName) : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private readonly CancellationTokenSource _cts = new();
    private IpcClient? _client;
    private Task? _loop;
    private bool? _up;

    public AppConfig? Config { get; private set; }
    public ServiceStatus? LastStatus { get; private set; }
    public bool IsConnected => _client?.IsConnected == true;

    public event Action<ServiceStatus>? StatusReceived;
    public event Action<AppConfig>? ConfigReceived;
    public event Action<bool>? ConnectionChanged;

    /// <summary>Começa a conectar (e a reconectar) em segundo plano.</summary>
    public void Start() => _loop = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await IpcClient.ConnectAsync(pipeName, RetryDelay, ct).ConfigureAwait(false);
                var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                client.Disconnected += () => lost.TrySetResult();
                client.EventReceived += OnEvent;
                _client = client;
                try
                {
                    await RefreshConfigAsync().ConfigureAwait(false);
                    Changed(true);
                    await client.SubscribeAsync(ct).ConfigureAwait(false);
                    if (!client.IsConnected) lost.TrySetResult();
                    await lost.Task.WaitAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    _client = null;
                    await client.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or IpcCommandException
                                           or UnauthorizedAccessException or ConfigException or System.Text.Json.JsonException)
            {
                // Serviço ausente, reiniciando ou ainda iniciando: tenta de novo.
            }
            Changed(false);
            try { await Task.Delay(RetryDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Changed(bool up)
    {
        if (_up == up) return;
        _up = up;
        ConnectionChanged?.Invoke(up);
    }

    private void OnEvent(string name, JsonNode? data)
    {
        if (name != IpcEvents.Status || IpcProtocol.FromNode<ServiceStatus>(data) is not { } status) return;
        LastStatus = status;
        StatusReceived?.Invoke(status);
    }

    /// <summary>Um comando do protocolo. <paramref name="args"/> é um <see cref="JsonNode"/> ou um
    /// registro de argumentos (<see cref="DeviceArgs"/>, <see cref="CurveArgs"/>…).</summary>
    public Task<JsonNode?> RequestAsync(string command, object? args = null)
    {
        var client = _client ?? throw new InvalidOperationException("O serviço FanTray não está conectado.");
        return client.RequestAsync(command, args as JsonNode ?? (args is null ? null : IpcProtocol.ToNode(args)));
    }

    public Task SetModeAsync(string modeId) => RequestAsync(IpcCommands.SetMode, new SetModeArgs(modeId));

    public async Task<IReadOnlyList<SensorInfo>> ListSensorsAsync()
        => IpcProtocol.FromNode<List<SensorInfo>>(await RequestAsync(IpcCommands.ListSensors)) ?? [];

    /// <summary>Relê a config do serviço e avisa quem assina.</summary>
    public async Task RefreshConfigAsync()
    {
        var config = await GetConfigAsync();
        Config = config;
        ConfigReceived?.Invoke(config);
    }

    /// <summary>
    /// Aplica <paramref name="change"/> sobre a config que o serviço tem agora e grava a config
    /// inteira (<c>saveConfig</c>); ao terminar, <see cref="Config"/> já é a gravada. Uma exceção
    /// dentro de <paramref name="change"/> cancela a gravação. Devolve os avisos da validação.
    /// </summary>
    public async Task<IReadOnlyList<string>> UpdateConfigAsync(Action<AppConfig> change)
    {
        var config = await GetConfigAsync();
        change(config);
        var saved = await RequestAsync(IpcCommands.SaveConfig, JsonNode.Parse(ConfigSerializer.Serialize(config)));
        await RefreshConfigAsync();
        return IpcProtocol.FromNode<SaveConfigResult>(saved)?.Warnings ?? [];
    }

    private async Task<AppConfig> GetConfigAsync()
    {
        var node = await RequestAsync(IpcCommands.GetConfig) ?? throw new InvalidOperationException("O serviço não devolveu a configuração.");
        return ConfigSerializer.Deserialize(node.ToJsonString()).Config;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _cts.Dispose();
    }
}
