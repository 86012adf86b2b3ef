namespace FanTray.Core.Hardware;

/// <summary>What a sensor measures: °C, RPM, or the duty (%) of a control element.</summary>
public enum SensorKind
{
    Temperature,
    Fan,
    /// <summary>
    /// Discovery treats only Control sensors with CanWrite as actuable fans; Fan sensors supply the
    /// RPM paired to them.
    /// </summary>
    Control
}

/// <summary>
/// Where a sensor sits. One vocabulary for every backend: the Super I/O chip and the embedded
/// controller are the motherboard; the GPU die and the GPU board are the GPU.
/// </summary>
public enum SensorSource
{
    Cpu,
    Motherboard,
    Gpu,
    /// <summary>
    /// Controls from Other are never turned into fans, though an Other temperature can still be
    /// picked as the liquid sensor.
    /// </summary>
    Other
}

/// <summary>What a backend can tell about itself for the diagnostic report.</summary>
public interface IDiagnosticsProvider
{
    string BackendDescription { get; }
    IReadOnlyList<string> GetNotes();
    /// <summary>The library's own raw dump, or null when the backend has none.</summary>
    string? GetRawReport();
}
