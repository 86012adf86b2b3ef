using FanTray.Core.Model;

namespace FanTray.Core.Config;

public enum ConfigOrigin
{
    /// <summary>Read from the file.</summary>
    File,
    /// <summary>There was no file: defaults created.</summary>
    CreatedDefaults,
    /// <summary>The file was unreadable or invalid: replaced by the defaults.</summary>
    RecoveredDefaults
}

public sealed record ConfigLoad(AppConfig Config, ConfigOrigin Origin, IReadOnlyList<ValidationIssue> Issues);

/// <summary>
/// The config file on disk. Defaults come from <c>createDefaults</c>, called only when the file is
/// missing or cannot be used; saving them is the caller's decision.
/// </summary>
public sealed class ConfigStore(string? path, Func<AppConfig> createDefaults)
{
    public ConfigLoad Load()
    {
        // With a null path, nothing is read or written, and every load gives fresh defaults.
        if (path is null || !File.Exists(path))
            return new ConfigLoad(createDefaults(), ConfigOrigin.CreatedDefaults, []);

        AppConfig config;
        try
        {
            config = ConfigSerializer.Deserialize(File.ReadAllText(path), path).Config;
        }
        catch (Exception e) when (e is ConfigException or IOException or UnauthorizedAccessException)
        {
            return new ConfigLoad(createDefaults(), ConfigOrigin.RecoveredDefaults,
                [new ValidationIssue(IssueSeverity.Error, e.Message)]);
        }

        var issues = ConfigValidator.Validate(config);
        // A single Error discards the whole file, but its issues are still returned so the reason
        // can be shown. Warnings alone keep the file.
        return issues.Any(i => i.Severity == IssueSeverity.Error)
            ? new ConfigLoad(createDefaults(), ConfigOrigin.RecoveredDefaults, issues)
            : new ConfigLoad(config, ConfigOrigin.File, issues);
    }

    /// <summary>Writes the config through a temporary file, so a crash never leaves half a file.</summary>
    public void Save(AppConfig config)
    {
        if (path is null) return;
        // The temp file sits in the same directory, so the Move replaces the target in one step.
        var temp = path + ".tmp";
        Export(config, temp);
        File.Move(temp, path, overwrite: true);
    }

    public static void Export(AppConfig config, string path)
    {
        // GetFullPath lets a bare file name resolve to the current directory. A root path gives
        // null, and nothing is created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null) Directory.CreateDirectory(directory);
        File.WriteAllText(path, ConfigSerializer.Serialize(config));
    }
}
