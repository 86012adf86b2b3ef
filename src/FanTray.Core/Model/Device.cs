using System.Text.Json.Serialization;

namespace FanTray.Core.Model;

/// <summary>
/// One thing with fans: a GPU with the fans riding on it, or a header on the motherboard.
/// </summary>
public sealed class Device
{
    public required string Id { get; set; }
    public required string Name { get; set; }

    /// <summary>
    /// Defaults to a system fan; only GpuFan makes DeviceLimits use the GPU minimum-duty default.
    /// </summary>
    public DeviceType Type { get; set; } = DeviceType.Fan;

    /// <summary>
    /// Identifier of this device's fan-speed control element. Null for read-only devices
    /// (telemetry only).
    /// </summary>
    public string? ControlId { get; set; }

    /// <summary>Identifier of its RPM sensor, if it has one.</summary>
    public string? RpmSensorId { get; set; }

    /// <summary>
    /// The header the effective fan-speed control belongs to.
    /// </summary>
    public string? Header { get; set; }

    /// <summary>
    /// Duty mode of the header.
    /// </summary>
    public HeaderMode HeaderMode { get; set; } = HeaderMode.Unknown;

    public int FanCount { get; set; } = 1;
    public int SizeMm { get; set; } = 120;
    /// <summary>
    /// Null when the rated maximum is unknown, so ExpectedRpm falls through to a learned maximum.
    /// </summary>
    public float? RpmMax { get; set; }
    public float? CfmMax { get; set; }
    public AirDirection Direction { get; set; } = AirDirection.Unknown;

    /// <summary>
    /// Set for a device whose role still has to be identified by the user.
    /// </summary>
    public bool NeedsIdentification { get; set; }

    /// <summary>
    /// Whether this device has a fan-speed control at all. Monitoring-only devices have no
    /// control identifier.
    /// </summary>
    [JsonIgnore]
    public bool IsControllable => ControlId is not null;

    /// <summary>
    /// A controllable device that is also driven by the selected mode.
    /// </summary>
    [JsonIgnore]
    public bool IsManaged => IsControllable && Controlled;

    public List<CaseSlot> Slots { get; set; } = new();

    /// <summary>
    /// Whether this header is driven by the selected mode. An uncontrolled header stays on whichever
    /// mode the BIOS chose for it.
    /// </summary>
    public bool Controlled { get; set; } = true;

    /// <summary>
    /// DeviceLimits reads this without a null check, so a replacement value must not be null.
    /// </summary>
    public Calibration Calibration { get; set; } = new();
}
