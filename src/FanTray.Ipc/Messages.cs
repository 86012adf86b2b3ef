using System.Collections.Generic;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Updates;

namespace FanTray.Ipc;

/// <summary>A single sensor reading server-side, for UI displays.</summary>
public sealed record SensorReading(string Id, string Name, SensorKind Kind,
                                   SensorSource Source, string HardwareName, float? Value);

/// <summary>Result of a SaveConfig command: non-fatal validation warnings.</summary>
public sealed record SaveConfigResult(IReadOnlyList<string> Warnings);

/// <summary>Result of a Diagnostics command: a text report.</summary>
public sealed record DiagnosticsResult(string Report);

/// <summary>Full service status returned by getStatus. <see cref="Procedure"/>
/// is null when no procedure is running/resident.</summary>
public sealed record ServiceStatus(
    EngineState Engine,
    bool Simulated,
    bool ControlEnabled,
    string Backend,
    IReadOnlyList<string> Conflicts,
    IReadOnlyList<string> Notices,
    string ServiceVersion,
    ProcedureStatus? Procedure = null,
    AutomationStatus? Automation = null,
    SystemUsage? Usage = null,
    UpdateStatus? Update = null);

/// <summary>A command that failed, with the message that goes back to the client; IpcClient throws it when a response is not ok.</summary>
public sealed class IpcCommandException : System.Exception
{
    /// <summary>
    /// The message goes back to the client unchanged as the response Error, and IpcClient rethrows
    /// it with that text, so it must read well to a user. Other exceptions reach clients only as a
    /// generic internal error.
    /// </summary>
    public IpcCommandException(string message) : base(message) { }
}
