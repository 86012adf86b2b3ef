namespace FanTray.Core.Updates;

/// <summary>
/// The marker the helper leaves when it replaces the binaries and asks the logon task for one
/// confirming run. The field names are part of its contract with the helper program — they travel
/// together, so this marker and the installer's writer change in lockstep.
/// </summary>
public sealed record PendingUpdate(
    string FromVersion,
    string ToVersion,
    DateTimeOffset StartedAt,
    /// <summary>The interactive sessions whose dashboards applied the update and may recover a failure.</summary>
    IReadOnlyList<int> UiSessions);

/// <summary>
/// The service-side verdict on a <see cref="PendingUpdate"/>. Pure so both outcomes are testable
/// without a filesystem or the service host.
/// </summary>
public static class PendingUpdateRules
{
    /// <summary>How long the "just updated" confirmation stays visible (contract §Update status).</summary>
    public static readonly TimeSpan JustUpdatedVisibleFor = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A confirming run at an older version than the marker's target means the helper restored the
    /// previous build after a failed start.
    /// </summary>
    public static PendingUpdateOutcome Evaluate(PendingUpdate pending, string runningVersion) =>
        UpdateVersion.TryParse(runningVersion, out var running) &&
        UpdateVersion.TryParse(pending.ToVersion, out var target) &&
        running >= target
            ? PendingUpdateOutcome.Succeeded
            : PendingUpdateOutcome.Failed;
}
