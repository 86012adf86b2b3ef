/*
 * Tray icon style and source, warm, hot and critical °C thresholds defaulting to 60, 75 and 85,
 * and two-icon and pin-hint flags.
 */
namespace FanTray.Core.Model;

public sealed class TrayIconPreferences
{
    public TrayIconStyle Style { get; set; }
    public TrayIconSource Source { get; set; }
    public float WarmC { get; set; } = 60.0f;
    public float HotC { get; set; } = 75.0f;
    public float CriticalC { get; set; } = 85.0f;
    public bool TwoIcons { get; set; }
    public bool PinHintShown { get; set; }
}
