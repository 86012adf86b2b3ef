using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using FanTray.Ipc;

namespace FanTray.App.Services;

/// <summary>
/// Com <c>--simulated</c>: garante um serviço simulado no pipe <see cref="IpcProtocol.SimulatedPipeName"/>.
/// Se nenhum responde, inicia o serviço com <c>--simulated</c> (e <c>--sim-unknown-board</c> quando
/// pedido) e espera o pipe responder. Falhas viram <see cref="Error"/>, nunca exceção.
///
/// Onde fica o serviço (uma regra só): <c>FanTray.Service.exe</c> ao lado do app, senão na pasta
/// irmã <c>..\Service</c> (o layout instalado, o mesmo que o UpdateManager usa); em cada pasta,
/// sem o .exe, <c>FanTray.Service.dll</c> rodado pelo <c>dotnet</c>.
///
/// O serviço iniciado continua rodando depois que a interface fecha, como o real ("Sair da
/// interface"): a próxima interface simulada o encontra respondendo.
/// </summary>
public sealed class SimulatedServiceLauncher(bool unknownBoard) : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);
    private Process? _process;

    public string? Error { get; private set; }

    public async Task EnsureRunningAsync()
    {
        if (await AnswersAsync(TimeSpan.FromMilliseconds(500))) return;

        var start = FindService();
        if (start is null)
        {
            Error = "Não encontrei o FanTray.Service para iniciar o serviço simulado (procurei ao lado do FanTray e na pasta Service).";
            return;
        }
        start.ArgumentList.Add("--simulated");
        if (unknownBoard) start.ArgumentList.Add("--sim-unknown-board");
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        try { _process = Process.Start(start); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Error = $"Não foi possível iniciar o serviço simulado: {ex.Message}";
            return;
        }

        var deadline = DateTime.UtcNow + StartTimeout;
        while (DateTime.UtcNow < deadline)
        {
            if (_process is null || _process.HasExited)
            {
                Error = $"O serviço simulado encerrou logo ao iniciar (código {_process?.ExitCode}).";
                return;
            }
            if (await AnswersAsync(TimeSpan.FromSeconds(1))) return;
            await Task.Delay(250);
        }
        Error = $"O serviço simulado não respondeu em {StartTimeout.TotalSeconds:F0} s.";
    }

    private static ProcessStartInfo? FindService()
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "..", "Service") })
        {
            var exe = Path.Combine(dir, "FanTray.Service.exe");
            if (File.Exists(exe)) return new ProcessStartInfo(Path.GetFullPath(exe));
            var dll = Path.Combine(dir, "FanTray.Service.dll");
            if (File.Exists(dll)) return new ProcessStartInfo("dotnet") { ArgumentList = { Path.GetFullPath(dll) } };
        }
        return null;
    }

    /// <summary>Um serviço já responde ao ping no pipe simulado?</summary>
    private static async Task<bool> AnswersAsync(TimeSpan timeout)
    {
        try
        {
            await using var client = await IpcClient.ConnectAsync(IpcProtocol.SimulatedPipeName, timeout);
            await client.RequestAsync(IpcCommands.Ping);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or IpcCommandException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose() => _process?.Dispose();
}
