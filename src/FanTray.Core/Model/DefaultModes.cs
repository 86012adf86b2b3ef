/*
 * Fixed ids for the built-in modes. All lists the six in order, and AppConfig's default
 * ActiveModeId equals Standard.
 */
using System.Collections.Generic;

namespace FanTray.Core.Model;

public static class DefaultModes
{
    public const string Silent = "silent";
    public const string Standard = "standard";
    public const string Normal = "normal";
    public const string Turbo = "turbo";
    public const string Custom = "custom";
    public const string Full = "full";

    public static IReadOnlyList<string> All { get; } =
    [
        Silent, Standard, Normal, Turbo, Custom, Full
    ];
}
