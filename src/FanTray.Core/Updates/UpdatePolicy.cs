using System.Globalization;
using System.Security.Cryptography;

namespace FanTray.Core.Updates;

public static class UpdateVersion
{
    /// <summary>"v1.2" → "1.2.0"; text that is no version comes back as it was.</summary>
    public static string Normalize(string version) =>
        TryParse(version, out var parsed) ? parsed.ToString(3) : version;

    /// <summary>Reads major.minor[.patch], ignoring a leading "v" and a "-prerelease" suffix.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        // On failure the out value is 0.0.0, never null.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        // "v1.2.3-beta+5" becomes "1.2.3". Everything after the first '-' or '+' is dropped.
        var core = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        // A bare major such as "2" gets ".0", because Version.TryParse needs at least two parts.
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var v)) return false;
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        return true;
    }

    /// <summary>
    /// It returns false when either side does not parse.
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        TryParse(candidate, out var c) && TryParse(current, out var r) && c > r;
}

/// <summary>When to check, when installing is allowed, and what the user is told.</summary>
public static class UpdatePolicy
{
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(5);

    /// <summary>Null when an install may start now; else the reason, for the user.</summary>
    public static string? WhyCannotInstallNow(UpdatePhase phase, bool procedureRunning) =>
        procedureRunning ? "Termine a calibração / identificação antes de atualizar."
        : phase switch
        {
            UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Installing => "Uma atualização já está em andamento.",
            UpdatePhase.UpToDate => "Você já está com a versão mais recente.",
            _ => null,
        };

    /// <summary>
    /// Automatic checks: the first a minute after start, then every 6 h; after failures,
    /// 5 min doubling at each one, never longer than the interval.
    /// </summary>
    public static bool CheckDue(UpdatePreferences prefs, DateTimeOffset now, DateTimeOffset started,
        DateTimeOffset? lastAttempt, int failures)
    {
        if (!prefs.CheckAutomatically) return false;
        // Before any attempt, the wait is counted from start, not from a previous check.
        if (lastAttempt is not { } last) return now - started >= FirstCheckDelay;
        return now - last >= RetryAfter(failures);
    }

    /// <summary>
    /// For failures 1, 2, 3, 4 the waits are 5, 10, 20, 40 min, and from the 7th (320 min) on the 6
    /// h cap applies. The shift is capped at 16 so the tick value cannot overflow.
    /// </summary>
    public static TimeSpan RetryAfter(int failures) =>
        failures <= 0 ? CheckInterval
        : TimeSpan.FromTicks(Math.Min(CheckInterval.Ticks, FirstRetry.Ticks << Math.Min(failures - 1, 16)));

    /// <summary>Never while a procedure runs or the machine is in emergency.</summary>
    public static bool MayInstallAutomatically(UpdatePreferences prefs, UpdatePhase phase, bool procedureRunning,
        bool emergencyOrCritical) =>
        prefs.InstallAutomatically && phase is UpdatePhase.Available or UpdatePhase.ReadyToInstall
                                   && !procedureRunning && !emergencyOrCritical;

    /// <summary>Tell about a version only if it is newer and the user did not skip it.</summary>
    public static bool ShouldNotify(UpdatePreferences prefs, string currentVersion, string availableVersion) =>
        UpdateVersion.IsNewer(availableVersion, currentVersion)
        && !string.Equals(UpdateVersion.Normalize(availableVersion),
            prefs.SkippedVersion is null ? null : UpdateVersion.Normalize(prefs.SkippedVersion), StringComparison.Ordinal);

    public static string FormatSize(long bytes)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // Sizes use binary units with a pt-BR comma: 1536 bytes → "2 KB", 1572864 → "1,5 MB".
        return bytes >= 1024 * 1024 ? (bytes / 1024d / 1024d).ToString("0.0", pt) + " MB"
            : bytes >= 1024 ? (bytes / 1024d).ToString("0", pt) + " KB"
            : bytes + " bytes";
    }
}

public static class UpdateVerifier
{
    /// <summary>The installer's SHA-256 (and size, when the manifest gives one) against the manifest.</summary>
    public static bool InstallerMatches(Stream installer, UpdateManifest manifest)
    {
        // The size is checked only when the manifest gives a positive one. It needs a seekable
        // stream and rejects a mismatch before hashing.
        if (manifest.Size > 0 && installer.Length != manifest.Size) return false;
        // The hash covers the stream from its current position to the end, so the caller must
        // position it at the start.
        var hash = Convert.ToHexString(SHA256.HashData(installer));
        // ToHexString is uppercase, so case is ignored, and whitespace around the manifest value
        // is trimmed.
        return string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
