/*
 * Calls Program.Main in-process with the service's one-shot switches and checks the exit codes,
 * plus the files written through --out into a temporary folder that Dispose deletes.
 */
using FanTray.Core.Config;
using FanTray.Service;

namespace FanTray.Tests;

/// <summary>The service's one-shot switches, through Program's own entry point.</summary>
public class OneShotCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fantray-oneshot").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Default_config_is_saved_to_the_file_and_is_valid()
    {
        var path = Path.Combine(_dir, "default.json");

        // --simulated picks the simulated bindings, so the saved devices include the simulator's
        // cpu_opt control path.
        Assert.Equal(0, Program.Main(["--default-config", "--simulated", "--out", path]));

        // The written file must parse back and pass ConfigValidator with no Error issue.
        var config = ConfigSerializer.Deserialize(File.ReadAllText(path)).Config;
        Assert.DoesNotContain(ConfigValidator.Validate(config), i => i.Severity == IssueSeverity.Error);
        Assert.Contains(config.Devices, d => d.ControlId == "/sim/mb/control/cpu_opt");
    }

    [Fact]
    public void Diagnostics_report_the_simulator_and_still_report_without_hardware()
    {
        var simulated = Path.Combine(_dir, "sim.txt");
        var real = Path.Combine(_dir, "real.txt");

        Assert.Equal(0, Program.Main(["--diagnostics", "--simulated", "--out", simulated]));
        // --raw without --simulated reads the machine running the tests. The assertions expect
        // zero temperatures and no SuperIO chip there, and the exit code is 0 anyway.
        Assert.Equal(0, Program.Main(["--diagnostics", "--raw", "--out", real]));

        Assert.Contains("Temperaturas (5)", File.ReadAllText(simulated));
        var report = File.ReadAllText(real);
        Assert.Contains("Temperaturas (0)", report);
        Assert.Contains("Nenhum chip SuperIO encontrado", report);
    }

    [Fact]
    public void Check_conflicts_exits_zero_when_no_known_program_runs()
    {
        // Passes only when none of the known conflicting programs runs on the test machine.
        Assert.Equal(0, Program.Main(["--check-conflicts"]));
    }

    [Fact]
    public void Pump_link_probe_finds_the_simulated_pump_independent_and_refuses_an_unknown_board()
    {
        // Without --simulated the real board is probed, and the test expects exit code 6; on the
        // simulator it expects 0.
        Assert.Equal(6, Program.Main(["--probe-pump-link"]));
        Assert.Equal(0, Program.Main(["--probe-pump-link", "--simulated"]));
    }
}
