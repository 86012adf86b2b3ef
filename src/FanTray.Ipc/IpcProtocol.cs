using System.Text.Json;
using System.Text.Json.Nodes;

namespace FanTray.Ipc;

/// <summary>
/// Protocolo de IPC: mensagens JSON delimitadas por linha sobre um named pipe
/// full-duplex. Mensagens não solicitadas (o status) usam Kind = "event".
/// O modo automático é mantido pelo processo de UI (perfil de inatividade) e entra
/// em vigor por setMode.
/// </summary>
public static class IpcProtocol
{
    public const string RealPipeName = "FanTray";
    public const string SimulatedPipeName = "FanTray.Simulated";

    /// <summary>Limite por mensagem: rejeita antes de buffer descontrolado.</summary>
    public const int MaxMessageChars = 1024 * 1024;

    public static string PipeName(bool simulated)
        => simulated ? SimulatedPipeName : RealPipeName;

    /// <summary>
    /// Envelope (<see cref="IpcMessage"/>): camelCase idiomático, sem indentação — uma mensagem
    /// por linha, delimitadas por '\n'. Payloads tipados são serializados com <see cref="Json"/>
    /// aninhado no envelope. O schema é a tabela comando -> args da especificação.
    /// </summary>
    private static JsonSerializerOptions CreateJson()
    {
        // Copies the config serializer options, so envelopes and configs share naming and
        // converters. WriteIndented must stay false: an indented message would span several lines
        // and break the newline framing.
        var options = new JsonSerializerOptions(FanTray.Core.Config.ConfigSerializer.Options)
        {
            WriteIndented = false,
        };
        // Read-only, so the shared static instance cannot be changed by any caller.
        options.MakeReadOnly(true);
        return options;
    }

    public static JsonSerializerOptions Json { get; } = CreateJson();

    public static JsonNode? ToNode<T>(T value) => JsonSerializer.SerializeToNode(value, Json);

    /// <summary>
    /// A null node yields default(T), so callers get null for reference types instead of an
    /// exception.
    /// </summary>
    public static T? FromNode<T>(JsonNode? node) => node is null ? default : node.Deserialize<T>(Json);
}
