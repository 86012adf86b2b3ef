/*
 * Checks the update rules with xUnit facts: version normalizing and ordering, when an automatic
 * check is due and how it backs off, when installing is refused, which releases are announced,
 * installer verification and how a pending update is judged. Each fact calls static rule members
 * with fixed inputs, so no network, file or real clock is involved.
 */
using FanTray.Core.Updates;

namespace FanTray.Tests;

public class UpdateRulesTests
{
    /// <summary>
    /// A fixed start instant, so every time-based assertion is measured from the same reference and
    /// not from the real clock.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Versions_compare_by_number_not_by_text()
    {
        Assert.Equal("1.2.0", UpdateVersion.Normalize("v1.2"));
        Assert.Equal("nightly", UpdateVersion.Normalize("nightly"));
        Assert.True(UpdateVersion.IsNewer("1.10.0", "1.9.3"));
        // The two-part form equals its three-part form, so neither counts as newer; a prerelease
        // of 1.3.0 is also not newer than 1.3.0 itself.
        Assert.False(UpdateVersion.IsNewer("1.2", "1.2.0"));
        Assert.False(UpdateVersion.IsNewer("1.3.0-beta", "1.3.0"));
    }

    [Fact]
    public void Automatic_check_waits_after_start_then_backs_off_on_failures()
    {
        var prefs = new UpdatePreferences();
        // The first check waits after start: 30 seconds is too early, one minute is due.
        Assert.False(UpdatePolicy.CheckDue(prefs, Start.AddSeconds(30), Start, null, 0));
        Assert.True(UpdatePolicy.CheckDue(prefs, Start.AddMinutes(1), Start, null, 0));

        var last = Start.AddMinutes(1);
        Assert.True(UpdatePolicy.CheckDue(prefs, last.AddMinutes(5), Start, last, failures: 1));
        // From a last check at start plus one minute, one failure allows a retry 5 minutes later,
        // while two failures need 10.
        Assert.False(UpdatePolicy.CheckDue(prefs, last.AddMinutes(5), Start, last, failures: 2));
        Assert.True(UpdatePolicy.CheckDue(prefs, last.AddMinutes(10), Start, last, failures: 2));
        // After 40 failures the wait equals the normal interval, so the backoff stops growing
        // there.
        Assert.Equal(UpdatePolicy.CheckInterval, UpdatePolicy.RetryAfter(40));
        // With no failures, 5 hours after the last check is still not due.
        Assert.False(UpdatePolicy.CheckDue(prefs, last.AddHours(5), Start, last, failures: 0));

        prefs.CheckAutomatically = false;
        Assert.False(UpdatePolicy.CheckDue(prefs, last.AddDays(3), Start, last, 0));
    }

    [Fact]
    public void Install_is_refused_during_a_procedure_or_while_another_runs()
    {
        Assert.NotNull(UpdatePolicy.WhyCannotInstallNow(UpdatePhase.Available, procedureRunning: true));
        Assert.NotNull(UpdatePolicy.WhyCannotInstallNow(UpdatePhase.Downloading, procedureRunning: false));
        Assert.Null(UpdatePolicy.WhyCannotInstallNow(UpdatePhase.Available, procedureRunning: false));

        var prefs = new UpdatePreferences { InstallAutomatically = true };
        Assert.True(UpdatePolicy.MayInstallAutomatically(prefs, UpdatePhase.Available, false, false));
        Assert.False(UpdatePolicy.MayInstallAutomatically(prefs, UpdatePhase.Available, false, emergencyOrCritical: true));
        Assert.False(UpdatePolicy.MayInstallAutomatically(prefs, UpdatePhase.UpToDate, false, false));
    }

    [Fact]
    public void A_skipped_version_is_not_notified_but_a_later_one_is()
    {
        var prefs = new UpdatePreferences { SkippedVersion = "2.1" };
        // The skip "2.1" also covers "2.1.0", while 2.2.0 is still announced.
        Assert.False(UpdatePolicy.ShouldNotify(prefs, "2.0.0", "2.1.0"));
        Assert.True(UpdatePolicy.ShouldNotify(prefs, "2.0.0", "2.2.0"));
        Assert.False(UpdatePolicy.ShouldNotify(new UpdatePreferences(), "2.2.0", "2.2.0"));
    }

    [Fact]
    public void Installer_must_match_the_manifest_hash_and_size()
    {
        var bytes = "instalador"u8.ToArray();
        // Lowercase hex SHA-256 of the payload is the form the manifest carries here.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

        Assert.True(UpdateVerifier.InstallerMatches(new MemoryStream(bytes), new UpdateManifest("1.0.0", "x", hash, bytes.Length)));
        Assert.False(UpdateVerifier.InstallerMatches(new MemoryStream(bytes), new UpdateManifest("1.0.0", "x", new string('0', 64), 0)));
        // A correct hash with a size off by one is still rejected.
        Assert.False(UpdateVerifier.InstallerMatches(new MemoryStream(bytes), new UpdateManifest("1.0.0", "x", hash, bytes.Length + 1)));
    }

    [Fact]
    public void Pending_update_fails_when_the_running_version_is_older_than_its_target()
    {
        var pending = new PendingUpdate("1.0.0", "1.1.0", Start, []);
        Assert.Equal(PendingUpdateOutcome.Succeeded, PendingUpdateRules.Evaluate(pending, "1.1.0"));
        // Still running the source version means the pending update failed.
        Assert.Equal(PendingUpdateOutcome.Failed, PendingUpdateRules.Evaluate(pending, "1.0.0"));
    }
}
