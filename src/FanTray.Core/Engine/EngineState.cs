using System;
using System.Collections.Generic;

namespace FanTray.Core.Engine;

/// <summary>Statut d'un groupe de ventilateurs pour l'UI.</summary>
public sealed record GroupStatus(
    string GroupId,
    string Name,
    float? Temperature,
    float TargetDuty,
    float Duty,
    AlertCode? Override,
    float? MeasuredDuty = null,
    float AirflowBoost = 0f);

/// <summary>Statut d'un ventilateur hors groupe pour l'UI.</summary>
public sealed record DeviceStatus(string DeviceId, string Name, float? Duty, float? Rpm,
    float? MeasuredDuty = null, DeviceControl Control = DeviceControl.FanTray);

/// <summary>Snapshot complet vu par l'UI.</summary>
public sealed record EngineState(
    DateTimeOffset Timestamp,
    string ActiveModeId,
    IReadOnlyDictionary<string, float?> Temperatures,
    IReadOnlyList<GroupStatus> Groups,
    IReadOnlyList<DeviceStatus> Devices,
    IReadOnlyList<Alert> Alerts,
    bool EmergencyActive,
    bool ControlEnabled);

/// <summary>
/// La vitesse affichée pour un élément (<see cref="GroupStatus"/> ou
/// <see cref="DeviceStatus"/>) : la vitesse *mesurée* (retour capteur) quand elle
/// existe, sinon la vitesse pilotée si le contrôle est actif, sinon rien.
/// </summary>
public static class ShownDuty
{
    /// <summary>
    /// A measured duty is shown even when control is disabled. Null means there is no measurement
    /// and control is off.
    /// </summary>
    public static float? Of(GroupStatus group, EngineState state)
        => group.MeasuredDuty ?? (state.ControlEnabled ? group.Duty : null);

    /// <summary>
    /// Same rule as for groups: a measured duty wins over the driven duty, and the result is null
    /// when neither is available.
    /// </summary>
    public static float? Of(DeviceStatus device, EngineState state)
        => device.MeasuredDuty ?? (state.ControlEnabled ? device.Duty : null);
}
