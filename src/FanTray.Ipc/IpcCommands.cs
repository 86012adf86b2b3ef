using System.Text.Json;
using System.Text.Json.Nodes;

namespace FanTray.Ipc;

/// <summary>
/// Nomes dos comandos do pipe. JSON em UTF-8 com quebra de
/// linha como delimitador. Convenções:
/// <list type="bullet">
/// <item>Mensagens sempre com <c>Kind</c>: <c>request</c>, <c>response</c> ou <c>event</c>.</item>
/// <item>Toda resposta tem <c>ok</c>; quando falso, <c>error</c> vem preenchido.</item>
/// </list>
/// </summary>
public static class IpcCommands
{
    /// <summary>Teste de ida e volta, sem efeito.</summary>
    public const string Ping = "ping";
    /// <summary>
    /// These strings are the wire protocol; renaming one breaks clients that still send the old
    /// value.
    /// </summary>
    public const string GetStatus = "getStatus";
    public const string SetMode = "setMode";
    public const string GetConfig = "getConfig";
    public const string SaveConfig = "saveConfig";

    /// <summary>Passa a receber <see cref="IpcMessageKind.Event"/>.</summary>
    public const string Subscribe = "subscribe";

    // Diagnóstico e leitura dos sensores.
    public const string GetDiagnostics = "getDiagnostics";
    public const string ListSensors = "listSensors";
    public const string ReadSensors = "readSensors";

    // Procedimentos longos.
    public const string StartCalibration = "startCalibration";
    public const string Identify = "identify";
    /// <summary>
    /// Belongs to the long-procedure group with StartCalibration and Identify.
    /// </summary>
    public const string CancelProcedure = "cancelProcedure";

    public const string GetDefaultCurve = "getDefaultCurve";

    public const string ReportIdle = "reportIdle";

    public const string GetHistory = "getHistory";

    public const string CheckUpdate = "checkUpdate";

    public const string InstallUpdate = "installUpdate";
}

/// <summary>Mensagens espontâneas do serviço (sem <c>id</c>).</summary>
public static class IpcEvents
{
    /// <summary>
    /// Event names form a separate set from the command names.
    /// </summary>
    public const string Status = "status";
}

/// <summary>
/// Allowed values for a message's Kind; events carry no id.
/// </summary>
public static class IpcMessageKind
{
    public const string Request = "request";
    public const string Response = "response";
    public const string Event = "event";
}
