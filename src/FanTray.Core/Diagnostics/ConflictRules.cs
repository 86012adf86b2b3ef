namespace FanTray.Core.Diagnostics;

/// <summary>A program that also drives the fans and fights FanTray for them.</summary>
public sealed record KnownConflict(string DisplayName, string Reason);

/// <summary>
/// The known fan-control programs, matched by process name (running now) and by the
/// Add/Remove Programs display name (installed: weaker evidence).
/// </summary>
public static class ConflictRules
{
    /// <summary>
    /// Processes must match exactly, ignoring case. InstalledNames only need to appear inside a
    /// display name.
    /// </summary>
    private sealed record Rule(KnownConflict Conflict, string[] Processes, string[] InstalledNames);

    /// <summary>
    /// This order is the order in which Match and MatchInstalled return conflicts.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new(new("Armoury Crate", "controla as fans da placa-mãe ASUS"),
            ["ArmouryCrate", "ArmouryCrate.Service", "ArmouryCrate.UserSessionHelper"], ["Armoury Crate"]),
        new(new("AI Suite", "o Fan Xpert controla as fans da placa-mãe ASUS"),
            ["AISuite3", "AsusFanControlService", "FanXpert"], ["AI Suite"]),
        new(new("Fan Control", "aplica as próprias curvas às fans"),
            ["FanControl"], ["Fan Control"]),
        new(new("MSI Afterburner", "controla as fans da placa de vídeo"),
            ["MSIAfterburner"], ["MSI Afterburner"]),
        new(new("Corsair iCUE", "controla fans e bombas pelo próprio serviço"),
            ["iCUE", "Corsair.Service"], ["iCUE"]),
    ];

    /// <summary>
    /// Each program is listed once, however many of its processes are running.
    /// </summary>
    public static IReadOnlyList<KnownConflict> Match(IReadOnlyList<string> processNames) =>
        Rules.Where(r => r.Processes.Any(p => processNames.Contains(p, StringComparer.OrdinalIgnoreCase)))
            .Select(r => r.Conflict)
            .ToList();

    /// <summary>
    /// A substring match: "Fan Control" also matches any longer display name that contains it. This
    /// is why installed names are weaker evidence than running processes.
    /// </summary>
    public static IReadOnlyList<KnownConflict> MatchInstalled(IReadOnlyList<string> displayNames) =>
        Rules.Where(r => r.InstalledNames.Any(n =>
                displayNames.Any(d => d.Contains(n, StringComparison.OrdinalIgnoreCase))))
            .Select(r => r.Conflict)
            .ToList();
}
