namespace FanTray.Core.Automation;

/// <summary>Os valores são os MOD_* do RegisterHotKey.</summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// The flags combine by OR: Ctrl+Alt is 3.
    /// </summary>
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8
}
