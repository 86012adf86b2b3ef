namespace FanTray.Core.Tray;

public enum TrayIconShape
{
    /// <summary>The temperature as digits.</summary>
    Text,
    /// <summary>A disc in the active mode's colour.</summary>
    Circle
}

/// <summary>Temperature bands of the tray icon, in threshold order.</summary>
public enum TemperatureLevel
{
    /// <summary>
    /// Declared from coolest to hottest, the order Level checks its thresholds in reverse.
    /// </summary>
    Normal,
    Warm,
    Hot,
    Critical
}
