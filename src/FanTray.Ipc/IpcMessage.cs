/*
 * Defines the line envelope used for requests, responses and events, and the argument records
 * carried in its Data field.
 */
using System.Text.Json.Nodes;

namespace FanTray.Ipc;

public sealed class IpcMessage
{
    public string Kind { get; set; } = IpcMessageKind.Request; // request | response | event
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// The client treats a response with Ok false as failed and throws, using Error or a generic
    /// text.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonNode? Data { get; set; }
}

public sealed record SetModeArgs(string ModeId);
public sealed record DeviceArgs(string DeviceId);
public sealed record CurveArgs(string ModeId, string GroupId);
public sealed record IdleArgs(double Seconds);
public sealed record HistoryArgs(int Minutes, int MaxPoints = 600);

/// <summary>Snapshot do modo automático, presente no status emitido pelo serviço.</summary>
public sealed record AutomationStatus(
    string ManualModeId, string? RuleModeId, string Reason, string? PausedReason, bool IdleKnown);
