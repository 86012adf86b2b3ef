namespace FanTray.Service;

/// <summary>Serve IPC via named pipe para a GUI; encerra se o próprio pipe não subir.</summary>
public sealed class IpcHostedService(ControlLoop loop, ServiceOptions options, ILogger<IpcHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var server = new Ipc.IpcServer(Ipc.IpcProtocol.PipeName(options.Simulated), loop, m => logger.LogWarning("{Message}", m));
        // Sem cliente conectado não há a quem transmitir o status.
        void OnStatus(Ipc.ServiceStatus status)
        {
            if (server.ConnectionCount == 0) return;
            // The broadcast task is not awaited, so publishing status does not wait for pipe
            // clients.
            server.BroadcastAsync(Ipc.IpcEvents.Status, Ipc.IpcProtocol.ToNode(status));
        }
        loop.StatusPublished += OnStatus;
        try
        {
            logger.LogInformation("IPC escutando em \\\\.\\pipe\\{Pipe}.", server.PipeName);
            await server.RunAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Sem o pipe a GUI fica em "serviço não encontrado". Falhar alto evita o processo
            // parecer saudável para o supervisor.
            logger.LogCritical("{Message} Encerrando.", ex.Message);
            // Código de saída diferente de zero sinaliza a falha a quem iniciou o processo.
            Environment.ExitCode = 2;
            // Rethrown after setting ExitCode = 2. Program then swallows it through its ExitCode
            // filter and returns 2.
            throw;
        }
        finally
        {
            // Unsubscribed on every exit path, so the loop never publishes through a server that
            // has stopped.
            loop.StatusPublished -= OnStatus;
        }
    }
}
