namespace FanTray.Core.Tray;

/// <summary>
/// The tray panel's card model (contract §"Cards"). Every card has a stable string key: the four
/// conventional temperatures keep the names the Preferences panel has always used, sensor groups
/// use <c>group.&lt;id&gt;</c>, and the alerts card is <c>alerts</c>.
/// </summary>
public static class PanelCards
{
    /// <summary>
    /// Keys are compared as plain strings, so renaming one loses the Preferences panel's saved
    /// keys. None may start with "group.", or IsGroup would treat it as a sensor group.
    /// </summary>
    public const string Cpu = "temp.cpu";
    public const string Gpu = "temp.gpu";
    public const string Liquid = "temp.liquid";
    public const string Board = "temp.board";
    /// <summary>
    /// IsGroup is false here, since the key lacks the "group." prefix.
    /// </summary>
    public const string Alerts = "alerts";

    /// <summary>The key of a sensor group's card.</summary>
    public static string Group(string groupId) => "group." + groupId;

    /// <summary>Whether a card key names a sensor group.</summary>
    public static bool IsGroup(string key) => key.StartsWith("group.", StringComparison.Ordinal);

    /// <summary>The group id inside a <c>group.&lt;id&gt;</c> card key.</summary>
    public static string GroupId(string key) => key["group.".Length..];

    /// <summary>The four conventional temperatures, in their default order.</summary>
    public static IReadOnlyList<string> Temperatures { get; } = [Cpu, Gpu, Liquid, Board];
}
