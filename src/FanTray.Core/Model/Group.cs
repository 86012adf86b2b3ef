namespace FanTray.Core.Model;

/// <summary>
/// A named set of devices that share one curve.
/// </summary>
public sealed class Group
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Holds Device.Id values; every listed device follows the group's curve.
    /// </summary>
    public List<string> DeviceIds { get; set; } = new();
}
