namespace FanTray.Core.Automation;

public sealed record Hotkey(HotkeyModifiers Modifiers, string Key)
{
    private static readonly string[] Order = ["Ctrl", "Alt", "Shift", "Win"];

    /// <summary>
    /// Aceita "Ctrl+1", "Alt+Shift+D1", "Win+Ctrl+M", "Ctrl+F12", "Ctrl+A".
    /// O último trecho é a tecla; os anteriores precisam ser modificadores
    /// reconhecidos e sem repetição. Nomes de tecla virtual do .NET ("LWin",
    /// "PageUp") também servem como tecla.
    /// </summary>
    public static bool TryParse(string text, out Hotkey hotkey)
    {
        hotkey = new Hotkey(HotkeyModifiers.None, "");
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        if (parts.Any(p => p.Length == 0)) return false;     // "Ctrl++A" / "A++"

        var mods = HotkeyModifiers.None;
        foreach (var p in parts[..^1])
        {
            var m = p.ToLowerInvariant() switch
            {
                "ctrl" or "control" => HotkeyModifiers.Ctrl,
                "alt" => HotkeyModifiers.Alt,
                "shift" => HotkeyModifiers.Shift,
                "win" or "windows" => HotkeyModifiers.Win,
                _ => HotkeyModifiers.None
            };
            if (m == HotkeyModifiers.None || mods.HasFlag(m)) return false; // desconhecido ou repetido
            mods |= m;
        }
        var key = NormalizeKey(parts[^1]);
        // At least one modifier is required, so a bare "A" is rejected.
        if (mods == HotkeyModifiers.None || key is null) return false;
        hotkey = new Hotkey(mods, key);
        return true;
    }

    private static string? NormalizeKey(string k)
    {
        // Digits become the .NET key names "D0"–"D9", and ToString shows them as the plain digit
        // again.
        if (k.Length == 1 && char.IsDigit(k[0])) return "D" + k;
        if (k.Length == 1 && char.IsLetter(k[0])) return k.ToUpperInvariant();
        if (k.Length == 2 && (k[0] == 'D' || k[0] == 'd') && char.IsDigit(k[1])) return "D" + k[1]; // "d1" = "D1"
        // A modifier in the key position, as in "Ctrl+Shift", is rejected. Only the first letter
        // is uppercased, so "pageup" becomes "Pageup".
        if (k.All(char.IsLetterOrDigit) && !IsModifierName(k))
            return char.ToUpperInvariant(k[0]) + k[1..]; // tecla virtual do .NET: "LWin", "PageUp"
        return null;                                      // modificador ou coisa que não é tecla
    }

    private static bool IsModifierName(string k)
        => k.ToLowerInvariant() is "ctrl" or "control" or "alt" or "shift" or "win" or "windows";

    public override string ToString()
    {
        // Order fixes the output sequence, so "Shift+Ctrl+A" prints as "Ctrl+Shift+A". Each name
        // in Order must parse as a HotkeyModifiers member.
        var parts = Order.Where(o => Modifiers.HasFlag(Enum.Parse<HotkeyModifiers>(o))).ToList();
        parts.Add(Key is ['D', var d] && char.IsDigit(d) ? Key[1..] : Key); // D1 se mostra "1"
        return string.Join("+", parts);
    }
}
