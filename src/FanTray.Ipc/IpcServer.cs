/*
 * Accepts UI connections on a named pipe and serves each connection in its own task, reading
 * newline-delimited JSON requests and writing one response per request with the same id. RunAsync
 * creates a fresh pipe instance after every accepted connection. Each accepted connection is
 * registered in a shared set so that BroadcastAsync can push events to those that sent
 * "subscribe". That command is answered by the server itself, while every other command goes to
 * the IIpcHandler. A connection leaves the set through DropAsync, either when its serve loop ends
 * or when a write fails.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FanTray.Ipc;

/// <summary>
/// Pipe nomeado com a UI. Várias UIs podem estar conectadas ao mesmo
/// tempo; cada uma é atendida em sua própria tarefa.
/// </summary>
public sealed class IpcServer
{
    /// <summary>
    /// Máximo de instâncias simultâneas do pipe.
    /// </summary>
    private const int MaxConnections = 16;

    /// <summary>
    /// Used as a concurrent set; the byte value is always 0 and only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    private readonly IIpcHandler _handler;
    private readonly Action<string>? _log;

    public IpcServer(string pipeName, IIpcHandler handler, Action<string>? log = null)
    {
        _handler = handler;
        _log = log;
        PipeName = pipeName;
    }

    public string PipeName { get; }

    public int ConnectionCount => _connections.Count;

    public async Task RunAsync(CancellationToken ct)
    {
        // Only the very first creation asks for FirstPipeInstance, so only then does an access
        // error mean that another process already owns the name.
        bool first = true;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe(first);
            }
            catch (UnauthorizedAccessException) when (first)
            {
                throw new InvalidOperationException(
                    $"Já existe um serviço FanTray usando o pipe \"{PipeName}\".");
            }
            catch (IOException) when (!first)
            {
                // A later IOException, for example when all MaxConnections instances are busy, is
                // retried every 200 ms until an instance frees up.
                await Task.Delay(200, ct).ConfigureAwait(false);
                continue;
            }

            first = false;
            try
            {
                // On cancellation the unconnected instance is disposed and the accept loop ends.
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException)
            {
                // A UI fechou antes de a conexão se completar: descarta e espera a próxima.
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            var connection = new Connection(pipe);
            // The connection is registered before serving starts, so a broadcast can reach it
            // right away.
            _connections[connection] = 0;
            // CancellationToken.None makes sure ServeAsync always runs, so its finally block drops
            // the connection even if ct is already cancelled.
            _ = Task.Run(() => ServeAsync(connection, ct), CancellationToken.None);

            // A conexão passa a ser dona do pipe daqui para baixo.
            pipe = null!;
        }

        // Connections still registered at shutdown are closed here; their serve loops then end on
        // the broken pipe.
        foreach (var c in _connections.Keys)
            await c.DisposeAsync().ConfigureAwait(false);
        _connections.Clear();
    }

    /// <summary>
    /// Mensagem espontânea (sem id). A serialização é feita uma vez só
    /// para todos os destinatários.
    /// </summary>
    public async Task BroadcastAsync(string eventName, JsonNode? data)
    {
        // Events keep the default Id, and the line is built once for every subscriber.
        string line = JsonSerializer.Serialize(new IpcMessage
        {
            Kind = IpcMessageKind.Event,
            Name = eventName,
            Ok = true,
            Data = data
        }, IpcProtocol.Json);

        // Keys is a snapshot, so connections added or dropped mid-loop do not disturb it; writes
        // go one at a time, so a slow client delays the ones after it.
        foreach (var c in _connections.Keys.Where(c => c.Subscribed))
        {
            if (!await c.TryWriteAsync(line).ConfigureAwait(false))
                await DropAsync(c).ConfigureAwait(false);
        }
    }

    private NamedPipeServerStream CreatePipe(bool first)
    {
        var options = PipeOptions.Asynchronous;
        if (first) options |= PipeOptions.FirstPipeInstance;

        // Fora do Windows não há ACL de pipe: um pipe simples.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, MaxConnections, PipeTransmissionMode.Byte, options);

        // The rules below apply only on Windows; elsewhere the pipe above is created without an
        // ACL.
        var security = new PipeSecurity();

        // SYSTEM e Administrators têm controle total.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));

        // O usuário do próprio processo.
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!, // não-nulo num processo local
            PipeAccessRights.FullControl, AccessControlType.Allow));

        // Interactively logged-on users may read and write but do not get full control.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        // Sem isso qualquer cliente na rede acessa via \\maquina\pipe\...
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));

        // The three zeros are the in and out buffer sizes and the extra access rights.
        return NamedPipeServerStreamAcl.Create(
            PipeName, PipeDirection.InOut, MaxConnections,
            PipeTransmissionMode.Byte, options,
            0, 0, security, HandleInheritability.None, 0);
    }

    /// <summary>
    /// Requests on one connection are handled strictly in order, so a slow handler call delays only
    /// this client's next request.
    /// </summary>
    private async Task ServeAsync(Connection c, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line = await c.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null) break; // UI fechou
                if (string.IsNullOrWhiteSpace(line)) continue;

                IpcMessage? request;
                try { request = JsonSerializer.Deserialize<IpcMessage>(line, IpcProtocol.Json); }
                // JSON malformado conta como mensagem inválida.
                catch (JsonException) { request = null; }

                // When the line could not be parsed there is no id, and the error response goes
                // out with id 0.
                if (request == null || request.Kind != IpcMessageKind.Request || string.IsNullOrEmpty(request.Name))
                {
                    await RespondAsync(c, request?.Id ?? 0, error: "Mensagem inválida.").ConfigureAwait(false);
                    continue;
                }

                // A assinatura é tratada pelo próprio servidor.
                if (request.Name == IpcCommands.Subscribe)
                {
                    // A subscription lasts for the rest of the connection; nothing in the server
                    // ever clears it.
                    c.Subscribed = true;
                    await RespondAsync(c, request.Id).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    // Cancellation is not caught here, so it leaves the loop through the outer
                    // catch and the connection is dropped.
                    var data = await _handler.HandleAsync(request.Name, request.Data, ct).ConfigureAwait(false);
                    await RespondAsync(c, request.Id, data: data).ConfigureAwait(false);
                }
                catch (IpcCommandException ex)
                {
                    // The message of an IpcCommandException reaches the client as is, while any
                    // other failure is logged and hidden behind a generic text.
                    await RespondAsync(c, request.Id, error: ex.Message).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log?.Invoke($"Erro ao tratar \"{request.Name}\": {ex}");
                    await RespondAsync(c, request.Id, error: "Erro interno no serviço.").ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or InvalidDataException)
        {
            // Cliente sumiu no meio do quadro, ou a mensagem estourou o limite.
        }
        finally
        {
            await DropAsync(c).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ok is derived from error: passing error "Mensagem inválida." yields ok false with that
    /// error, while a plain call yields ok true.
    /// </summary>
    private static Task<bool> RespondAsync(Connection c, int id, JsonNode? data = null, string? error = null)
        => c.TryWriteAsync(JsonSerializer.Serialize(new IpcMessage
        {
            Kind = IpcMessageKind.Response,
            Id = id,
            Ok = error == null,
            Error = error,
            Data = data
        }, IpcProtocol.Json));

    private async Task DropAsync(Connection c)
    {
        // TryRemove succeeds for only one caller, so a broadcast and a serve loop dropping the
        // same connection dispose it once between them.
        if (_connections.TryRemove(c, out _))
            await c.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Uma ligação com a UI.
    ///
    /// Só a escrita tem trava: uma UI presa no <c>ReadLineAsync</c>
    /// esperando o próximo comando não pode bloquear o broadcast.
    /// </summary>
    private sealed class Connection : IAsyncDisposable
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly LineReader _reader;
        private readonly StreamWriter _writer;
        /// <summary>
        /// Responses from the serve loop and events from BroadcastAsync share this lock, so their
        /// lines never interleave on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// The serve task writes this field and broadcasting threads read it, hence volatile.
        /// </summary>
        public volatile bool Subscribed;

        public Connection(NamedPipeServerStream pipe)
        {
            _pipe = pipe;
            _reader = new LineReader(_pipe);
            // The writer emits no BOM, flushes each line at once, and ends lines with "\n" to
            // match the delimiter that LineReader splits on.
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false))
            {
                AutoFlush = true,
                NewLine = "\n"
            };
        }

        public ValueTask<string?> ReadLineAsync(CancellationToken ct) => _reader.ReadLineAsync(ct);

        public async Task<bool> TryWriteAsync(string line)
        {
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Pipe já desconectado: nada a escrever.
                if (!_pipe.IsConnected) return false;
                await _writer.WriteLineAsync(line).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                return false;
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Disconnect can throw on a pipe that is already broken; the failure is ignored so the
            // stream is still disposed.
            try { if (_pipe.IsConnected) _pipe.Disconnect(); }
            catch (Exception) { /* já desconectado */ }
            await _pipe.DisposeAsync().ConfigureAwait(false);
        }
    }
}
