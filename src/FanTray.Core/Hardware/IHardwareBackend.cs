using System;
using System.Collections.Generic;

namespace FanTray.Core.Hardware;

/// <summary>Abstraction over LibreHardwareMonitor, so the rest of the app does not depend on it.</summary>
public interface IHardwareBackend : IDisposable
{
    /// <summary>
    /// The inventory that HardwareDiscovery.Discover works from.
    /// </summary>
    IReadOnlyList<SensorInfo> ListSensors();
    /// <summary>
    /// Null means no reading is available for that id.
    /// </summary>
    float? ReadTemperature(string sensorId);
    float? ReadRpm(string sensorId);
    float? ReadDuty(string controlId);

    /// <summary>
    /// Writes a percentage to a control.
    /// </summary>
    bool SetDuty(string controlId, float percent);

    void RestoreDefault(string controlId);
    void RestoreAll();
    void Refresh();

    /// <summary>
    /// Loads and power, in percent and watts. Separate from ListSensors.
    /// Backends without these metrics keep the default, which reports them all as absent.
    /// </summary>
    SystemUsage ReadUsage() => SystemUsage.Empty;

    /// <summary>
    /// Whether writes affect the hardware. False in dry mode, while discovery
    /// and reading still work.
    /// </summary>
    bool WritesEnabled { get; }
}
