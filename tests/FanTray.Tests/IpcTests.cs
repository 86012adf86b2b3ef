/*
 * Runs a real IpcServer on a named pipe unique to the test instance. Tests talk to it through
 * IpcClient, or through a raw NamedPipeClientStream when they need to send malformed lines.
 * InitializeAsync starts the server loop on the thread pool; DisposeAsync cancels it and waits at
 * most 10 s. The tests check request and answer, how handler errors travel back, events reaching
 * only subscribers, and an oversized line dropping only its own connection.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using FanTray.Ipc;

namespace FanTray.Tests;

public class IpcTests : IAsyncLifetime
{
    /// <summary>Responde ao ping com o número recebido; "boom" falha por dentro; o resto é desconhecido.</summary>
    private sealed class TestHandler : IIpcHandler
    {
        /// <summary>
        /// The throwing arms throw synchronously from HandleAsync instead of returning a faulted
        /// task. The error test expects either kind of failure to come back as an error response.
        /// </summary>
        public Task<JsonNode?> HandleAsync(string command, JsonNode? data, CancellationToken ct) => command switch
        {
            IpcCommands.Ping => Task.FromResult<JsonNode?>(new JsonObject { ["pong"] = data?["n"]?.GetValue<int>() }),
            "boom" => throw new InvalidOperationException("falhou"),
            _ => throw new IpcCommandException($"Comando desconhecido: {command}"),
        };
    }

    /// <summary>
    /// A new GUID for each instance keeps tests from sharing a pipe name.
    /// </summary>
    private readonly string _pipe = "fantray-test-" + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _cts = new();
    private IpcServer _server = null!;
    private Task _run = Task.CompletedTask;

    public Task InitializeAsync()
    {
        _server = new IpcServer(_pipe, new TestHandler());
        // Task.Run lets InitializeAsync return at once; clients wait for the pipe through
        // ConnectAsync's 10 s timeout.
        _run = Task.Run(() => _server.RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _cts.Cancel();
        // WaitAsync bounds the wait: a server that ignores cancellation fails with a
        // TimeoutException instead of hanging the run.
        await _run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private Task<IpcClient> Connect() => IpcClient.ConnectAsync(_pipe, TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Request_is_answered_by_the_handler()
    {
        await using var client = await Connect();

        var answer = await client.RequestAsync(IpcCommands.Ping, new JsonObject { ["n"] = 7 });

        Assert.Equal(7, answer?["pong"]?.GetValue<int>());
    }

    [Fact]
    public async Task Unknown_command_and_handler_failure_come_back_as_errors()
    {
        await using var client = await Connect();

        var unknown = await Assert.ThrowsAsync<IpcCommandException>(() => client.RequestAsync("naoExiste"));
        // The IpcCommandException message reaches the client unchanged.
        Assert.Equal("Comando desconhecido: naoExiste", unknown.Message);
        var internalError = await Assert.ThrowsAsync<IpcCommandException>(() => client.RequestAsync("boom"));
        // Any other exception comes back as this generic text, so internal details stay on the
        // server.
        Assert.Equal("Erro interno no serviço.", internalError.Message);

        // A conexão segue de pé depois dos dois erros.
        Assert.NotNull(await client.RequestAsync(IpcCommands.Ping));
    }

    [Fact]
    public async Task Malformed_line_is_answered_with_an_error()
    {
        await using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        using var reader = new StreamReader(pipe);
        // With AutoFlush and NewLine "\n", each message is one LF-terminated line sent at once,
        // and the test reads one reply line per written line.
        await using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };

        // The second line is valid JSON but has kind "response", not a request; it must get the
        // same "Mensagem inválida." answer as the non-JSON text.
        foreach (var line in new[] { "isto não é json", """{"kind":"response","id":3,"name":"ping"}""" })
        {
            await writer.WriteLineAsync(line);
            var answer = JsonNode.Parse((await reader.ReadLineAsync())!)!;

            Assert.Equal("response", answer["kind"]?.GetValue<string>());
            Assert.False(answer["ok"]?.GetValue<bool>());
            Assert.Equal("Mensagem inválida.", answer["error"]?.GetValue<string>());
        }
    }

    [Fact]
    public async Task Event_reaches_only_the_subscribed_client()
    {
        await using var subscribed = await Connect();
        await using var other = await Connect();
        // RunContinuationsAsynchronously stops TrySetResult, called inside the event handler, from
        // running the awaiting test code on the thread that raised the event.
        var received = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribed.EventReceived += (name, data) => { if (name == IpcEvents.Status) received.TrySetResult(data); };
        int otherEvents = 0;
        other.EventReceived += (_, _) => Interlocked.Increment(ref otherEvents);

        await subscribed.SubscribeAsync();
        await other.RequestAsync(IpcCommands.Ping); // as duas conexões já estão no servidor
        // The broadcast is sent straight from the server, bypassing any handler; only the
        // subscribed client should see it.
        await _server.BroadcastAsync(IpcEvents.Status, new JsonObject { ["mode"] = "silencioso" });

        var data = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("silencioso", data?["mode"]?.GetValue<string>());
        // Um evento enviado antes desta resposta já teria chegado.
        await other.RequestAsync(IpcCommands.Ping);
        Assert.Equal(0, otherEvents);
    }

    [Fact]
    public async Task Line_over_the_limit_drops_that_client_only()
    {
        await using (var client = await Connect())
        {
            // A payload of MaxMessageChars alone goes over the limit once it is wrapped in the
            // request envelope.
            var huge = JsonValue.Create(new string('x', IpcProtocol.MaxMessageChars));
            // The test expects the client to see an IOException when its connection is dropped.
            await Assert.ThrowsAnyAsync<IOException>(() => client.RequestAsync(IpcCommands.Ping, huge));
        }

        // A new connection still gets answers, so only the offending client was dropped and the
        // server loop kept running.
        await using var next = await Connect();
        Assert.NotNull(await next.RequestAsync(IpcCommands.Ping));
    }
}
