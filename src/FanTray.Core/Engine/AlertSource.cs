namespace FanTray.Core.Engine;

/// <summary>Recommendations from the engine in addition to a profile (FR-018/019).</summary>
public sealed record Alert(
    AlertCode Code,
    AlertSeverity Severity,
    string Message,
    string? SubjectId = null);
