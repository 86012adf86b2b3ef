/*
 * Rise and fall rates plus a deadband; every field is a float, so memberwise Clone copies fully.
 */
namespace FanTray.Core.Model;

public sealed class Hysteresis
{
    public float RisePerSecond { get; set; } = 10.0f;
    public float FallPerSecond { get; set; } = 2.0f;
    public float DeadbandC { get; set; } = 2.0f;

    public Hysteresis Clone() => (Hysteresis)MemberwiseClone();
}
