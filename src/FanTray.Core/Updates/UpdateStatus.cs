using System.Text.Json;
using System.Text.Json.Nodes;
using FanTray.Core.Config;

namespace FanTray.Core.Updates;

public enum UpdatePhase
{
    Idle,
    Checking,
    Available,
    UpToDate,
    Downloading,
    ReadyToInstall,
    Installing,
    Failed
}

public enum PendingUpdateOutcome
{
    Succeeded,
    Failed
}

/// <summary>The user's update choices (config section "updates").</summary>
public sealed class UpdatePreferences
{
    public bool CheckAutomatically { get; set; } = true;
    /// <summary>
    /// Defaults to false, so automatic installs stay off unless the user turns them on, while
    /// checking starts on.
    /// </summary>
    public bool InstallAutomatically { get; set; }
    /// <summary>A version the user chose not to be told about again.</summary>
    public string? SkippedVersion { get; set; }
}

/// <summary>What the update feed says about the newest version (manifest.json).</summary>
public sealed record UpdateManifest(
    string Version,
    string InstallerUrl,
    string Sha256,
    long Size,
    DateTimeOffset? Released = null,
    IReadOnlyList<string>? Notes = null,
    bool Critical = false);

/// <summary>The update state of this PC, as the service publishes it.</summary>
public sealed record UpdateStatus(
    string CurrentVersion,
    UpdatePhase Phase,
    string? AvailableVersion,
    DateTimeOffset? Released,
    IReadOnlyList<string>? Notes,
    long Size,
    double? Progress,
    DateTimeOffset? LastChecked,
    string? Message,
    string? JustUpdatedFrom,
    bool Critical,
    bool CanInstall)
{
    /// <summary>Reads an update status, or the <c>update</c> of a service status; null if it is neither.</summary>
    public static UpdateStatus? TryFromNode(JsonNode? node)
    {
        // A service status carries the update under "update", so that object is read instead; any
        // other node is tried as an update status itself.
        if (node is JsonObject { } o && o["update"] is JsonObject update) node = update;
        // A null node gives null, and JSON that raises JsonException gives null too; other
        // exceptions from Deserialize still propagate.
        try { return node?.Deserialize<UpdateStatus>(ConfigSerializer.Options); }
        catch (JsonException) { return null; }
    }
}
