using FanTray.Core.Model;

namespace FanTray.Core.Automation;

/// <summary>Current conditions the automation rules are evaluated against.</summary>
public sealed record AutomationInputs(
    DateTime LocalNow,
    IReadOnlyCollection<string> Processes,
    TimeSpan? Idle);

/// <summary>A rule that fired, and the reason as it should be shown to the user.</summary>
public sealed record RuleMatch(string ModeId, string Key, string Reason);
