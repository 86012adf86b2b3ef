/*
 * Exercises ConfigStore and ConfigSerializer against real files in a temporary folder that belongs
 * to the test instance. The cases are: loading when no file exists, loading a truncated file,
 * loading a well-formed file with Version 7, a save-then-load round trip, and parsing JSON that is
 * not an object. Defaults is handed to ConfigStore as the factory it falls back on, and it is also
 * used to build configs to write.
 */
using FanTray.Core.Config;
using FanTray.Core.Model;
using FanTray.Hardware;

namespace FanTray.Tests;

public class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fantray-config").FullName;
    private string PathOf(string name) => Path.Combine(_dir, name);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// This method group is the factory ConfigStore calls when it needs defaults; it builds them
    /// for the simulated bindings.
    /// </summary>
    private static AppConfig Defaults() => DefaultConfig.Create(KnownBindings.Simulated);

    [Fact]
    public void Load_without_file_creates_defaults()
    {
        var load = new ConfigStore(PathOf("config.json"), Defaults).Load();

        Assert.Equal(ConfigOrigin.CreatedDefaults, load.Origin);
        Assert.NotEmpty(load.Config.Modes);
    }

    [Fact]
    public void Load_of_broken_or_invalid_file_recovers_defaults_with_the_issues()
    {
        var broken = PathOf("broken.json");
        // The JSON is cut off, so parsing fails. The second file below parses but carries Version
        // 7.
        File.WriteAllText(broken, "{ \"modes\": [ ");
        var invalid = PathOf("invalid.json");
        var config = Defaults();
        // Version 7 is written as is. The loop expects the load to report an Error issue and to
        // return defaults at AppConfig.CurrentVersion.
        config.Version = 7;
        ConfigStore.Export(config, invalid);

        foreach (var path in new[] { broken, invalid })
        {
            var load = new ConfigStore(path, Defaults).Load();
            Assert.Equal(ConfigOrigin.RecoveredDefaults, load.Origin);
            Assert.Contains(load.Issues, i => i.Severity == IssueSeverity.Error);
            Assert.Equal(AppConfig.CurrentVersion, load.Config.Version);
        }
    }

    [Fact]
    public void Saved_config_loads_back_from_the_file()
    {
        var path = PathOf("config.json");
        var store = new ConfigStore(path, Defaults);
        var config = Defaults();
        config.ActiveModeId = "turbo";
        store.Save(config);

        var load = store.Load();

        Assert.Equal(ConfigOrigin.File, load.Origin);
        Assert.Equal("turbo", load.Config.ActiveModeId);
        // Comparing the serialized text checks the whole config round-trips, not just
        // ActiveModeId.
        Assert.Equal(ConfigSerializer.Serialize(config), ConfigSerializer.Serialize(load.Config));
    }

    [Fact]
    public void Deserialize_rejects_text_that_is_not_a_config()
    {
        // Both inputs are valid JSON but not an object (an array and the null literal), and each
        // must raise ConfigException.
        Assert.Throws<ConfigException>(() => ConfigSerializer.Deserialize("[1, 2]"));
        Assert.Throws<ConfigException>(() => ConfigSerializer.Deserialize("null"));
    }
}
