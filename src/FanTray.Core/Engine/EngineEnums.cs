namespace FanTray.Core.Engine;

/// <summary>
/// What an alert is about. A PumpFailure code among the alerts cancels a running calibration.
/// </summary>
public enum AlertCode
{
    ConfigProblem,
    SensorLost,
    ExternalControl,
    ControlFailed,
    RpmUnavailable,
    PumpFailure,
    FanStalled,
    Emergency,
    NeedsIdentification
}

/// <summary>
/// In rising order. The engine raises Critical for a missing active mode, an emergency, a pump
/// failure and a pump without RPM.
/// </summary>
public enum AlertSeverity
{
    Info,
    Warning,
    Critical
}

/// <summary>Who drives a device's fans right now (see FanEngine.Plan).</summary>
public enum DeviceControl
{
    /// <summary>FanTray writes the duty of the active mode's curve.</summary>
    FanTray,
    /// <summary>No control element: the fans only report (e.g. wired straight to the PSU).</summary>
    None,
    /// <summary>Left to the BIOS or the GPU driver (the user unticked it).</summary>
    Driver,
    /// <summary>Ticked, but the hardware refused the writes.</summary>
    NotSupported,
    /// <summary>The service runs without write access.</summary>
    ReadOnly,
    /// <summary>The header only switches the fans off.</summary>
    OffOnly,
    /// <summary>The header only takes a fixed high speed.</summary>
    FixedHighOnly,
    /// <summary>The control element has no fan behind it.</summary>
    NoFanHardware
}
