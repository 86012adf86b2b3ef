/*
 * Lets a process talk to a service over a named pipe, one JSON message per line in each direction.
 * Each request gets an incrementing id and is registered as pending before it is written. A
 * background read loop matches each response to its pending request by id and raises event
 * messages to subscribers. When the loop ends, every pending request fails with IOException and
 * Disconnected fires. Instances come only from ConnectAsync, and DisposeAsync stops the loop.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace FanTray.Ipc;

/// <summary>Cliente mínimo do protocolo; usado nos testes e por outros processos.</summary>
public sealed class IpcClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly LineReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Maps request id to the caller's waiting task; RequestAsync adds and removes entries, the
    /// read loop completes them.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<IpcMessage>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _readLoop;
    private int _nextId;

    public event Action<string, JsonNode?>? EventReceived;

    /// <summary>Disparado quando o pipe cai (serviço encerrado ou reiniciado).</summary>
    public event Action? Disconnected;

    /// <summary>True enquanto a conexão ainda está viva.</summary>
    public bool IsConnected => _pipe.IsConnected && !_readLoop.IsCompleted;

    private IpcClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        _reader = new LineReader(pipe, IpcProtocol.MaxMessageChars);
        // Writes without a BOM and ends lines with '\n' to match the line delimiter; AutoFlush
        // sends each request at once.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        _readLoop = Task.Run(ReadLoopAsync);
    }

    public static async Task<IpcClient> ConnectAsync(string pipeName, TimeSpan timeout, CancellationToken ct = default)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeout, ct).ConfigureAwait(false);
            return new IpcClient(pipe);
        }
        catch
        {
            // A failed or cancelled connect disposes the pipe before rethrowing, so no handle is
            // left open.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<JsonNode?> RequestAsync(
        string command, JsonNode? data = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Async continuations keep the caller's code from running inline on the read loop, which
        // would stall reading.
        var tcs = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a response that arrives at once still finds its entry.
        _pending[id] = tcs;
        try
        {
            var line = System.Text.Json.JsonSerializer.Serialize(
                new IpcMessage { Kind = IpcMessageKind.Request, Id = id, Name = command, Data = data },
                IpcProtocol.Json);
            // Serializes writers so concurrent requests never interleave bytes within a line.
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _writer.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            // A null timeout means 10 s; on expiry WaitAsync throws TimeoutException.
            var response = await tcs.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            if (!response.Ok) throw new IpcCommandException(response.Error ?? "Erro desconhecido.");
            return response.Data;
        }
        finally
        {
            // Removing the entry on every outcome means a late response finds no entry and is
            // dropped by the read loop.
            _pending.TryRemove(id, out _);
        }
    }

    public async Task<T?> RequestAsync<T>(
        string command, JsonNode? data = null, TimeSpan? timeout = null, CancellationToken ct = default)
        => IpcProtocol.FromNode<T>(await RequestAsync(command, data, timeout, ct).ConfigureAwait(false));

    public Task<ServiceStatus?> GetStatusAsync(CancellationToken ct = default)
        => RequestAsync<ServiceStatus>(IpcCommands.GetStatus, null, default, ct);

    public Task<ServiceStatus?> SetModeAsync(string modeId, CancellationToken ct = default)
        => RequestAsync<ServiceStatus>(IpcCommands.SetMode, IpcProtocol.ToNode(new SetModeArgs(modeId)), default, ct);

    public Task SubscribeAsync(CancellationToken ct = default)
        => RequestAsync(IpcCommands.Subscribe, null, default, ct);

    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var line = await _reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                // A null line means end of stream: the service closed the connection.
                if (line is null) break; // EOF: serviço encerrou a conexão.

                IpcMessage? message;
                try
                {
                    message = System.Text.Json.JsonSerializer.Deserialize<IpcMessage>(line, IpcProtocol.Json);
                }
                catch (System.Text.Json.JsonException)
                {
                    // A malformed line is skipped and the connection stays open.
                    continue;
                }
                if (message is null) continue;

                // Responses with unknown ids, events without a name and any other Kind are
                // ignored.
                if (message.Kind == IpcMessageKind.Response
                    && _pending.TryGetValue(message.Id, out var tcs))
                    tcs.TrySetResult(message);
                else if (message.Kind == IpcMessageKind.Event && message.Name is { } evt)
                    EventReceived?.Invoke(evt, message.Data);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException
                                       or InvalidDataException)
        {
            // Conexão encerrada (serviço saiu ou buffer do pipe virou entulho).
        }
        finally
        {
            // Desperta qualquer chamada em voo: sem isso, RequestAsync esperaria até o
            // timeout de 10 s depois de o serviço cair.
            foreach (var tcs in _pending.Values)
                tcs.TrySetException(new IOException("Conexão com o serviço FanTray perdida."));
            // Also fires after DisposeAsync, because the loop ends through this finally block as
            // well.
            Disconnected?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first and then closing the pipe unblocks a pending read so the loop can exit.
        _cts.Cancel();
        await _pipe.DisposeAsync().ConfigureAwait(false);
        try
        {
            // Waiting for the loop ensures pending calls have been failed before the token source
            // is disposed.
            await _readLoop.ConfigureAwait(false);
        }
        catch
        {
            // O leitor morre com a exceção do pipe fechado.
        }
        _cts.Dispose();
    }
}
