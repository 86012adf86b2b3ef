/*
 * Checks that ConflictRules maps running process names and installed program display names to
 * known conflicting programs, with both routes giving the same entry.
 */
using FanTray.Core.Diagnostics;

namespace FanTray.Tests;

public class ConflictRulesTests
{
    [Fact]
    public void Running_programs_match_by_process_name_ignoring_case()
    {
        var found = ConflictRules.Match(["explorer", "fancontrol", "chrome"]);

        Assert.Equal("Fan Control", Assert.Single(found).DisplayName);
        // A process name that merely contains a known name does not match, so matching is on the
        // whole name.
        Assert.Empty(ConflictRules.Match(["explorer", "FanControlHelperX"]));
    }

    [Fact]
    public void Installed_programs_match_by_display_name_and_equal_the_running_entry()
    {
        var installed = ConflictRules.MatchInstalled(["MSI Afterburner 4.6.5", "7-Zip"]);
        var running = ConflictRules.Match(["MSIAfterburner"]);

        // The installed name carries a version suffix yet yields the same entry as the running
        // process.
        Assert.Equal(running, installed);
        Assert.Empty(ConflictRules.MatchInstalled(["7-Zip"]));
    }
}
