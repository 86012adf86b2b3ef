namespace FanTray.Core.Hardware;

/// <summary>
/// Physical limits for the readings. Outside them the value is not reparable, it comes
/// from a sensor that does not respond, and it must never enter the graph nor the engine.
/// </summary>
public static class Plausibility
{
    /// <summary>
    /// The floor filters out a zero from a sensor that does not respond, not an honest reading.
    /// </summary>
    public const float MinTemperatureC = 1f;

    public const float MaxTemperatureC = 150f;

    public const float MaxRpm = 20_000f;

    /// <summary>
    /// NaN and infinities fail the finite check and become null; both bounds are inclusive, so 1
    /// and 150 pass.
    /// </summary>
    public static float? Temperature(float? value) =>
        value is float t && float.IsFinite(t) && t >= MinTemperatureC && t <= MaxTemperatureC ? t : null;

    public static float? Rpm(float? value) =>
        value is float r && float.IsFinite(r) && r >= 0f && r <= MaxRpm ? r : null;

    /// <summary>
    /// A duty of 100.5 becomes null; it is not clamped to 100.
    /// </summary>
    public static float? Duty(float? value) =>
        value is float d && float.IsFinite(d) && d >= 0f && d <= 100f ? d : null;
}
