namespace FanTray.Core.Model;

/// <summary>
/// What a fan is used for, as chosen by the user.
/// </summary>
public enum FanRole
{
    /// <summary>The radiator / CPU cooler fans.</summary>
    CpuCooler,

    /// <summary>The water cooler's pump.</summary>
    Pump,

    /// <summary>A case fan pushing outside air through the chassis.</summary>
    CaseIntake,

    /// <summary>A case fan pulling hot air out.</summary>
    CaseExhaust,

    /// <summary>
    /// Nothing wired up, or a fan/header that should be left to the motherboard's own fan control.
    /// </summary>
    LeaveWithBios
}

/// <summary>
/// Helpers for showing and assigning a <see cref="FanRole"/>: the labels the user reads, the hint
/// from a header's RPM, and the assignment itself.
/// </summary>
public static class FanRoles
{
    /// <summary>
    /// Readings at or above this hint that the header drives a pump rather than a fan.
    /// </summary>
    public const float PumpLikeRpm = 2200f;

    /// <summary>The label shown for a role.</summary>
    public static string Label(FanRole role) => All.First(r => r.Role == role).Label;

    /// <summary>
    /// A hint about what is connected to a header, from its current RPM reading, or null when the
    /// reading says nothing in particular.
    /// </summary>
    public static string? Hint(float? rpm) => rpm switch
    {
        null => "Este conector não informa RPM.",
        < 1f => "0 rpm: provavelmente não há nada ligado aqui (ou a fan está parada pela BIOS).",
        >= PumpLikeRpm => "RPM alto: pode ser a bomba do water cooler.",
        _ => null
    };

    /// <summary>
    /// Assigns one role to one device, or hands it back to BIOS control (LeaveWithBios).
    /// Returns an error message, or null on success.
    /// </summary>
    public static string? Assign(AppConfig config, string deviceId, FanRole role)
    {
        // An unknown id is an error, and nothing in the config is changed.
        var device = config.FindDevice(deviceId);
        if (device is null)
        {
            return $"Dispositivo \"{deviceId}\" não existe.";
        }

        // Headers without speed control are rejected before any group membership is touched.
        if (!device.IsControllable)
        {
            return $"\"{device.Name}\" não tem controle de velocidade.";
        }

        // LeaveWithBios has no group. The device is only taken out of every group, which is how it
        // goes back to the BIOS.
        var structuralGroupId = role switch
        {
            FanRole.CpuCooler => "radiator",
            FanRole.Pump => "pump",
            FanRole.CaseIntake => "case-intake",
            FanRole.CaseExhaust => "case-exhaust",
            _ => null
        };
        var targetGroup = structuralGroupId is null ? null : config.FindGroup(structuralGroupId);
        // This is checked before the removal loop, so a missing group leaves the device where it
        // was.
        if (structuralGroupId is not null && targetGroup is null)
        {
            return $"O grupo \"{Label(role)}\" foi apagado: crie-o de novo na aba Curvas ou edite o dispositivo à mão.";
        }

        // The device is removed from every group first, so it ends up in at most one structural
        // group. Removing an id that is not in a group changes nothing.
        foreach (var group in config.Groups)
        {
            group.DeviceIds.Remove(device.Id);
        }

        targetGroup?.DeviceIds.Add(device.Id);

        // The title comes from Header or Id, never from Name, so assigning a role again does not
        // nest the previous label.
        var title = device.Header ?? device.Id;

        device.NeedsIdentification = false;
        device.Controlled = role != FanRole.LeaveWithBios;
        // LeaveWithBios and every non-pump role become Fan. GpuFan is never set here.
        device.Type = role == FanRole.Pump ? DeviceType.Pump : DeviceType.Fan;

        // Pump and LeaveWithBios keep whatever Direction the device already had.
        if (role is FanRole.CaseExhaust)
        {
            device.Direction = AirDirection.Exhaust;
        }
        else if (role is FanRole.CpuCooler or FanRole.CaseIntake)
        {
            device.Direction = AirDirection.Intake;
        }

        device.Name = role switch
        {
            FanRole.CpuCooler => $"Radiador / cooler da CPU ({title})",
            FanRole.Pump => $"Bomba ({title})",
            FanRole.CaseIntake => $"Gabinete – entrada ({title})",
            FanRole.CaseExhaust => $"Gabinete – saída ({title})",
            _ => $"{title} (com a BIOS)"
        };

        return null;
    }

    /// <summary>
    /// The roles the user can choose from, in the order they are shown.
    /// </summary>
    public static IReadOnlyList<(FanRole Role, string Label)> All { get; } =
    [
        (FanRole.CpuCooler, "Radiador ou cooler da CPU"),
        (FanRole.Pump, "Bomba do water cooler"),
        (FanRole.CaseIntake, "Gabinete – entrada de ar"),
        (FanRole.CaseExhaust, "Gabinete – saída de ar"),
        (FanRole.LeaveWithBios, "Nada ligado / deixar com a BIOS"),
    ];
}
