namespace FanTray.Core.Engine;

/// <summary>An alert raised by the engine: what happened, how serious, and the device or group it concerns.</summary>
public sealed record Alert(
    AlertCode Code,
    AlertSeverity Severity,
    string Message,
    string? SubjectId = null);
