/*
 * One curve point: a temperature in °C paired with a duty.
 */
namespace FanTray.Core.Model;

public sealed record CurvePoint(float TemperatureC, float Duty);
