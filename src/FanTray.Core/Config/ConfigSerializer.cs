using System.Text.Json;
using System.Text.Json.Serialization;
using FanTray.Core.Model;

namespace FanTray.Core.Config;

/// <summary>The config file's JSON form: camelCase, indented, enums by name.</summary>
public static class ConfigSerializer
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read. Changing these
    /// options changes the file format. System.Text.Json rejects changes to options once they have
    /// been used.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(AppConfig config) => JsonSerializer.Serialize(config, Options);

    /// <summary>
    /// Reads a config; <paramref name="source"/> (a file name, when there is one) goes into the
    /// error message. Returns the config and the version the text declared.
    /// </summary>
    /// <exception cref="ConfigException">The text is not a config.</exception>
    public static (AppConfig Config, int DeclaredVersion) Deserialize(string json, string? source = null)
    {
        AppConfig? config;
        try
        {
            // Any JsonException, including a type mismatch, becomes a ConfigException that carries
            // the source name.
            config = JsonSerializer.Deserialize<AppConfig>(json, Options);
        }
        catch (JsonException e)
        {
            throw new ConfigException((source is null ? "" : source + ": ") + "JSON inválido: " + e.Message, e);
        }
        // The JSON text "null" deserializes to null without throwing, so it is rejected here.
        return config is null
            ? throw new ConfigException((source is null ? "" : source + ": ") + "o arquivo não contém uma configuração.")
            : (config, config.Version);
    }
}

public sealed class ConfigException(string message, Exception? inner = null) : Exception(message, inner);

public enum IssueSeverity
{
    Error,
    Warning
}

public sealed record ValidationIssue(IssueSeverity Severity, string Message)
{
    public override string ToString() => (Severity == IssueSeverity.Error ? "Erro: " : "Aviso: ") + Message;
}
