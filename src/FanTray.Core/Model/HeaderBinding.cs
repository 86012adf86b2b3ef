/*
 * Pairs a control id with an optional, nullable RPM sensor id.
 */
namespace FanTray.Core.Model;

public sealed record HeaderBinding(string ControlId, string? RpmSensorId);
