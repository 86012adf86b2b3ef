namespace FanTray.Core.Engine;

/// <summary>
/// A procedure the user starts by hand (calibration, identification) that takes over one
/// device's duty for a while; the control loop feeds it each engine state.
/// </summary>
public interface IManualProcedure
{
    ProcedureKind Kind { get; }
    string DeviceId { get; }
    bool IsFinished { get; }
    /// <summary>Duty (%) per device id that replaces the engine's plan while it runs.</summary>
    IReadOnlyDictionary<string, float> Overrides { get; }
    ProcedureStatus Status { get; }
    /// <summary>
    /// The control loop passes every engine state here, so a procedure moves on only as often as
    /// the loop runs.
    /// </summary>
    void Observe(EngineState state);
    void Cancel(string reason);
}
