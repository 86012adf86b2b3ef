using System.Text.Json.Nodes;

namespace FanTray.Ipc;

/// <summary>Trata os comandos recebidos pelo <see cref="IpcServer"/>.</summary>
public interface IIpcHandler
{
    /// <summary>
    /// Receives a command name from IpcCommands with its optional data payload.
    /// </summary>
    Task<JsonNode?> HandleAsync(string command, JsonNode? data, CancellationToken ct);
}
