/*
 * Runs UpdateManager against feed files copied from the repository's stubs/update-feed folder into
 * a temporary folder and served over HTTP on loopback by an HttpListener. Each test starts one
 * UpdateManager with automatic checks off, triggers RequestCheck or RequestInstall, and polls
 * Status until one of the expected phases appears. DisposeAsync cancels, stops and disposes the
 * manager, then closes the listener, which ends the serving loop, and deletes the copied files.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using FanTray.Core.Updates;
using FanTray.Ipc;
using FanTray.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace FanTray.Tests;

/// <summary>The update job through UpdateManager against the stand-in feed, served on 127.0.0.1.</summary>
public class UpdateFeedTests : IAsyncDisposable
{
    private readonly string _feed = Directory.CreateTempSubdirectory("fantray-feed").FullName;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private UpdateManager? _updates;

    public UpdateFeedTests()
    {
        // Climbs parent folders from the test output directory until one contains
        // stubs/update-feed.
        var stub = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stub, "stubs", "update-feed"))) stub = Path.GetDirectoryName(stub)!;
        // Copying lets a test alter the installer or the manifest without touching the repository
        // files.
        foreach (var file in Directory.GetFiles(Path.Combine(stub, "stubs", "update-feed")))
            File.Copy(file, Path.Combine(_feed, Path.GetFileName(file)));
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_updates is not null) await _updates.StopAsync(CancellationToken.None);
        _updates?.Dispose();
        _listener.Close();
        Directory.Delete(_feed, recursive: true);
    }

    /// <summary>A static file server over the feed folder, as `python3 -m http.server` would serve it.</summary>
    private string Serve()
    {
        // Port 0 makes the system pick a free loopback port; the probe is stopped so HttpListener
        // can bind that port instead.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prefix = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        // Requests are served one at a time in this background loop; a missing file gets 404.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once DisposeAsync closes the listener, GetContextAsync throws one of these two
                // exceptions, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                // The URL path maps straight to a file name in the copied folder, and each request
                // reads the file from disk again.
                var path = Path.Combine(_feed, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = await File.ReadAllBytesAsync(path);
                    // The length is set before the body is written.
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return prefix;
    }

    private async Task<UpdateManager> StartAsync(string feed, bool procedureRunning = false)
    {
        // Simulated, no writes and no config path; only the feed URL matters here.
        _updates = new UpdateManager(new ServiceOptions(true, false, null, UpdateFeed: feed), NullLogger<UpdateManager>.Instance);
        // Automatic checks are off, so only explicit requests run. The second callback tells the
        // manager whether a procedure is running, and the third always returns false.
        _updates.Attach(() => new UpdatePreferences { CheckAutomatically = false }, () => procedureRunning, () => false);
        await _updates.StartAsync(_cts.Token);
        return _updates;
    }

    private static async Task<UpdateStatus> WaitFor(UpdateManager updates, params UpdatePhase[] phases)
    {
        // Polls every 50 ms for at most 200 rounds, about 10 s, then returns the status in
        // whatever phase it is, so the caller's assertion shows the phase reached.
        for (var i = 0; i < 200 && !phases.Contains(updates.Status.Phase); i++) await Task.Delay(50);
        return updates.Status;
    }

    [Fact]
    public async Task Check_finds_the_feed_version_and_install_downloads_and_verifies_it()
    {
        var updates = await StartAsync(Serve());

        updates.RequestCheck();
        // Failed is waited for too, so a failed check ends the wait early and shows up in the
        // phase assertion.
        var available = await WaitFor(updates, UpdatePhase.Available, UpdatePhase.Failed);
        Assert.Equal(UpdatePhase.Available, available.Phase);
        Assert.Equal("1.1.0", available.AvailableVersion);
        // Version, size and note count are those of the copied manifest.
        Assert.Equal(167, available.Size);
        Assert.Equal(2, available.Notes?.Count);

        updates.RequestInstall();
        var ready = await WaitFor(updates, UpdatePhase.ReadyToInstall, UpdatePhase.Failed);
        Assert.Equal(UpdatePhase.ReadyToInstall, ready.Phase);
        Assert.Equal(1, ready.Progress);
    }

    [Fact]
    public async Task A_tampered_installer_fails_the_hash_check_and_the_same_version_is_up_to_date()
    {
        // One extra byte makes the installer differ from the manifest, and the install must fail
        // with "não confere".
        File.AppendAllText(Path.Combine(_feed, "FanTraySetup-1.1.0.exe"), "x");
        var updates = await StartAsync(Serve());

        updates.RequestInstall();
        var failed = await WaitFor(updates, UpdatePhase.Failed, UpdatePhase.ReadyToInstall);
        Assert.Equal(UpdatePhase.Failed, failed.Phase);
        Assert.Contains("não confere", failed.Message);

        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_feed, "manifest.json")))!;
        // The manifest is rewritten to the running version; since every request reads from disk,
        // the next check sees it and reports UpToDate.
        manifest["version"] = UpdateManager.CurrentVersion;
        File.WriteAllText(Path.Combine(_feed, "manifest.json"), manifest.ToJsonString());
        updates.RequestCheck();
        Assert.Equal(UpdatePhase.UpToDate, (await WaitFor(updates, UpdatePhase.UpToDate, UpdatePhase.Failed)).Phase);
    }

    [Fact]
    public async Task No_feed_answering_fails_and_install_is_refused_during_a_procedure()
    {
        // Nothing is expected to answer at this address, so the check must fail; procedureRunning
        // makes the Attach callback report a running procedure.
        var updates = await StartAsync("http://127.0.0.1:9/", procedureRunning: true);

        updates.RequestCheck();
        var failed = await WaitFor(updates, UpdatePhase.Failed);
        Assert.Equal(UpdatePhase.Failed, failed.Phase);
        Assert.StartsWith("Não foi possível verificar", failed.Message);
        // While a procedure runs, RequestInstall throws IpcCommandException synchronously instead
        // of changing phase.
        Assert.Throws<IpcCommandException>(updates.RequestInstall);
    }
}
