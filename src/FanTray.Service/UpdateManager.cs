/*
 * Runs a background loop that checks an update feed, downloads and verifies an installer, and then
 * either stops at ReadyToInstall or launches it, depending on UpdatePolicy and simulation mode.
 * The fields _status, _manifest and the request flags are shared between IPC callers and the loop,
 * so they are read and written under _gate. The request methods set a flag and release _wake, so
 * the loop acts at once instead of waiting for its one-minute tick. UserSessionLauncher starts a
 * program on a logged-on user's interactive desktop; ReopenInterface uses it to reopen the
 * interface in sessions where it is no longer running.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using FanTray.Core.Updates;
using FanTray.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FanTray.Service;

/// <summary>
/// Autoupdate pelo endpoint de updates.
///
/// O manager só <b>baixa e valida</b>. Quem decide que pode instalar é
/// <see cref="UpdatePolicy"/>, a cada ciclo.
///
/// Em modo simulação (<c>--simulated</c>) nada é instalado.
/// </summary>
public sealed partial class UpdateManager : BackgroundService, IDisposable
{
    static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(30);
    static readonly TimeSpan InstallerStartTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Nossa versão, sem o <c>+&lt;sha&gt;</c> que o SDK calcula.</summary>
    public static string CurrentVersion { get; } = UpdateVersion.Normalize(
        typeof(UpdateManager).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? "0.0.0");

    readonly ServiceOptions _options;
    readonly ILogger<UpdateManager> _logger;
    readonly HttpClient _http;
    readonly string _feedBase;
    readonly string[] _allowedHosts;
    readonly string _directory;
    readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    /// <summary>
    /// Starts with zero permits, so WaitAsync blocks until a Release or the timeout. Several
    /// Releases made before the loop waits give it that many immediate extra passes.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Guards _status, _manifest, _lastAttempt, _failures and both request flags.
    /// </summary>
    readonly object _gate = new();
    UpdateStatus _status;
    UpdateManifest? _manifest;
    string? _readyInstaller;
    DateTimeOffset? _lastAttempt;
    int _failures;
    bool _checkRequested, _installRequested;
    FileStream? _lockedInstaller;
    /// <summary>
    /// Until Attach runs, policy sees default preferences, no running procedure and no emergency.
    /// </summary>
    Func<UpdatePreferences> _preferences = () => new UpdatePreferences();
    Func<bool> _procedureRunning = () => false, _emergencyOrCritical = () => false;

    /// <summary>Arquivo em que o serviço deixa o update pendente.</summary>
    const string PendingFile = "pending-update.json";

    public UpdateManager(ServiceOptions options, ILogger<UpdateManager> logger)
    {
        _options = options;
        _logger = logger;
        // The feed override applies only in simulated mode. TrimEnd followed by "/" leaves exactly
        // one trailing slash, so relative paths resolve under the base.
        _feedBase = options.Simulated && options.UpdateFeed is { } f
            ? f.TrimEnd('/') + "/"
            : "https://updates.example/update/";
        _allowedHosts = ["updates.example"];
        // Adds the simulated feed's host to the allowed hosts. If the feed is not an absolute URI,
        // the base still changes but only the built-in host stays allowed.
        if (options.Simulated && options.UpdateFeed is { } feed && Uri.TryCreate(feed, UriKind.Absolute, out var uri))
            _allowedHosts = [.. _allowedHosts, uri.Host];

        // Simulated downloads stay under the data directory. Real ones go to an "updates" folder
        // beside the application's base directory.
        _directory = options.Simulated
            ? Path.Combine(ServicePaths.DataDirectory, "updates-simulated")
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "updates"));

        // The 30-minute client timeout is an overall ceiling for large downloads;
        // ReadWithStallTimeout separately catches reads that stall. PooledConnectionLifetime
        // recycles pooled connections, so DNS changes are picked up.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("FanTray", CurrentVersion));
        // Sends no-cache so intermediaries do not answer with a stale feed.
        _http.DefaultRequestHeaders.CacheControl = new() { NoCache = true };

        _status = new UpdateStatus(CurrentVersion, UpdatePhase.Idle, null, null, null, 0, null, null, null,
                   null, false, !options.Simulated);
    }

    public UpdateStatus Status
    {
        get
        {
            // JustUpdatedFrom is hidden once the service has run longer than
            // JustUpdatedVisibleFor. Only the returned copy is cleared; the stored _status keeps
            // the value.
            lock (_gate)
                return _status.JustUpdatedFrom is not null
                       && DateTimeOffset.UtcNow - _started > PendingUpdateRules.JustUpdatedVisibleFor
                    ? _status with { JustUpdatedFrom = null }
                    : _status;
        }
    }

    /// <summary>
    /// Ligado depois da fiação das dependências: preferências,
    /// "há procedimento correndo" e "emergência ou crítico".
    /// </summary>
    public void Attach(Func<UpdatePreferences> preferences, Func<bool> procedureRunning,
                       Func<bool> emergencyOrCritical)
    {
        _preferences = preferences;
        _procedureRunning = procedureRunning;
        _emergencyOrCritical = emergencyOrCritical;
        // acorda o loop para usar as preferências novas, não os padrões de antes.
        _wake.Release();
    }

    public void RequestCheck()
    {
        lock (_gate)
        {
            // Check requests made while a download or install is under way are dropped without an
            // error.
            if (_status.Phase is UpdatePhase.Downloading or UpdatePhase.Installing)
                return;
            _checkRequested = true;
            // The phase becomes Checking right away, so a caller sees the request before the loop
            // has picked it up.
            _status = _status with { Phase = UpdatePhase.Checking, Message = null };
        }
        _wake.Release();
    }

    public void RequestInstall()
    {
        // o motivo de não poder instalar volta como erro, para ser diferente
        // de "nada a fazer".
        lock (_gate)
        {
            // Policy returns a reason when installing is blocked. That reason is thrown to the IPC
            // caller, so a refusal stays distinct from a successful request.
            var why = UpdatePolicy.WhyCannotInstallNow(_status.Phase, _procedureRunning());
            if (why is not null) throw new IpcCommandException(why);
            _installRequested = true;
        }
        _wake.Release();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs once, before the first pass of the loop.
        CompletePendingUpdate();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // preferências e estado recarregados a cada giro: o usuário muda
                // em tempo real e a fonte dos fatos que movem a fase é o ciclo.
                var prefs = _preferences();
                bool check, install;
                lock (_gate)
                {
                    var busy = _status.Phase is UpdatePhase.Downloading or UpdatePhase.Installing;
                    // A check runs when the loop is not busy and either a check was requested or
                    // the policy finds one due. The flag is cleared even when busy, so a request
                    // that slipped in during a download is discarded.
                    check = !busy && (_checkRequested
                        || UpdatePolicy.CheckDue(prefs, DateTimeOffset.UtcNow, _started, _lastAttempt, _failures));
                    _checkRequested = false;
                }
                // Called outside the lock because it performs network I/O.
                if (check) await CheckAsync(stoppingToken).ConfigureAwait(false);

                bool manual;
                lock (_gate)
                {
                    // A manual request bypasses MayInstallAutomatically and is passed to
                    // InstallAsync as automatic: false.
                    manual = _installRequested;
                    install = manual || UpdatePolicy.MayInstallAutomatically(prefs, _status.Phase,
                                                                             _procedureRunning(),
                                                                             _emergencyOrCritical());
                    _installRequested = false;
                }
                if (install) await InstallAsync(automatic: !manual, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogError(e, "Atualização: erro inesperado.");
                // Any unexpected error moves the phase to Failed, and the loop carries on after
                // its wait. Cancellation is not caught here and ends the loop.
                SetFailed("Erro inesperado na atualização: " + e.Message);
            }

            // Sleeps for up to one minute, or until a Release. Stopping the service breaks out of
            // the loop.
            try { await _wake.WaitAsync(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task InstallAsync(bool automatic, CancellationToken ct)
    {
        UpdateManifest? manifest;
        // With no cached manifest, a check runs first. If that still yields none, the install ends
        // quietly.
        lock (_gate) manifest = _manifest;
        if (manifest is null)
        {
            await CheckAsync(ct).ConfigureAwait(false);
            lock (_gate) manifest = _manifest;
            if (manifest is null) return;
        }

        var readyPath = await DownloadAsync(manifest, ct).ConfigureAwait(false);
        if (readyPath is null) return;

        // In simulation the flow stops after download and verification, leaving the phase at
        // ReadyToInstall.
        if (_options.Simulated)
        {
            lock (_gate)
                _status = _status with
                {
                    Phase = UpdatePhase.ReadyToInstall,
                    Message = "Simulação: o instalador foi baixado e conferido, mas não é executado "
                              + "(o FanTray real não é tocado).",
                };
            _logger.LogInformation("Atualização {Version} baixada e conferida (simulação: não instalada).",
                                   manifest.Version);
            return;
        }

        // Checked again after the download, which may have taken a long time. Installation is
        // deferred with ReadyToInstall instead of interrupting a running procedure.
        if (_procedureRunning())
        {
            lock (_gate)
                _status = _status with
                {
                    Phase = UpdatePhase.ReadyToInstall,
                    Message = "Termine a calibração / identificação para instalar.",
                };
            return;
        }
        Launch(manifest, readyPath, automatic);
    }

    /// <summary>
    /// Each call gets its own fresh 60-second budget. A slow download that keeps delivering data is
    /// never cut off; only a single read that returns nothing for 60 seconds is cancelled, as is
    /// any read when ct is cancelled.
    /// </summary>
    static async Task<int> ReadWithStallTimeout(Stream source, byte[] buffer, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(TimeSpan.FromSeconds(60));
        return await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
    }

    static bool Matches(string path, UpdateManifest manifest)
    {
        // FileShare.Read lets other readers open the installer while it is being verified.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return UpdateVerifier.InstallerMatches(stream, manifest);
    }

    /// <summary>Sessões em que a interface (FanTray.exe) está aberta.</summary>
    static IEnumerable<int> InterfaceSessions() =>
        Process.GetProcessesByName("FanTray").Select(p => { using (p) return p.SessionId; });

    /// <summary>
    /// Starts the interface only in the given sessions that lack it. For example, with sessions [1,
    /// 2] and the interface already running in 2, it starts only in 1. A launch failure in one
    /// session is logged and the other sessions are still tried.
    /// </summary>
    void ReopenInterface(IReadOnlyList<int> sessions)
    {
        if (_options.Simulated || sessions.Count == 0) return;

        var app = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", "FanTray.exe"));
        if (!File.Exists(app)) return;

        var running = InterfaceSessions().ToHashSet();
        foreach (var session in sessions.Where(s => !running.Contains(s)))
        {
            try
            {
                UserSessionLauncher.Start(session, app);
                _logger.LogInformation("Interface reaberta na sessão {Session}.", session);
            }
            catch (Win32Exception e)
            {
                _logger.LogInformation("Não foi possível reabrir a interface na sessão {Session}: {Error}",
                                       session, e.Message);
            }
        }
    }

    void SetFailed(string message)
    {
        lock (_gate)
            _status = _status with { Phase = UpdatePhase.Failed, Progress = null, Message = message };
    }

    static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed. Deleting a missing file does not throw.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public override void Dispose()
    {
        _http.Dispose();
        // Releases the installer stream if one is still held.
        _lockedInstaller?.Dispose();
        base.Dispose();
    }
}

/// <summary>Manda um processo para a sessão gráfica de um usuário logado.</summary>
internal static class UserSessionLauncher
{
    const uint TokenAllAccess = 0xF01EF;
    const int SecurityImpersonation = 2;
    const int TokenPrimary = 1; // enum _TOKEN_TYPE (WinNT.h): 1 = TokenPrimary, 2 = TokenImpersonation

    struct ProcessInformation { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct StartupInfo
    {
        public int cb; public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// SetLastError = true is what lets Marshal.GetLastWin32Error report the failure code after
    /// each call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(nint existing, uint access, nint attributes,
                                        int impersonationLevel, int tokenType, out nint newToken);

    [System.Runtime.InteropServices.DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [System.Runtime.InteropServices.DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(nint environment);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool CreateProcessAsUser(nint token, string? application, string commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles,
        uint creationFlags, nint environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    const uint CreateUnicodeEnvironment = 0x00000400;
    const uint CreateNewProcessGroup = 0x00000200;

    /// <summary>Começa um processo no <c>winsta0\default</c> do token do usuário.</summary>
    public static void Start(int sessionId, string exePath, string arguments = "")
    {
        // Fails if there is no logged-on user in the session or if the caller lacks the privilege
        // to query user tokens, as a LocalSystem service normally has.
        if (!WTSQueryUserToken((uint)sessionId, out var user))
            throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

        var token = nint.Zero;
        var environment = nint.Zero;
        try
        {
            // CreateProcessAsUser requires a primary token, while the queried token is duplicated
            // here into that form.
            if (!DuplicateTokenEx(user, TokenAllAccess, nint.Zero, SecurityImpersonation,
                                  TokenPrimary, out token))
                throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            if (!CreateEnvironmentBlock(out environment, token, inherit: false))
                environment = nint.Zero;  // sem ambiente do usuário, o processo herda o do SYSTEM

            // cb must hold the struct's marshalled size. lpDesktop puts the window on the user's
            // interactive desktop instead of the service's.
            var startup = new StartupInfo
            {
                cb = System.Runtime.InteropServices.Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default"
            };
            // Quoting keeps a path with spaces as one argument. TrimEnd removes the trailing space
            // when there are no arguments, so "\"C:\\a b\\x.exe\" " becomes "\"C:\\a b\\x.exe\"".
            var command = $@"""{exePath}"" {arguments}".TrimEnd();
            // CreateUnicodeEnvironment matches the Unicode block that CreateEnvironmentBlock
            // builds. The working directory is the executable's own folder.
            if (!CreateProcessAsUser(token, exePath, command, 0, 0, false,
                                     CreateUnicodeEnvironment | CreateNewProcessGroup,
                                     environment, System.IO.Path.GetDirectoryName(exePath),
                                     ref startup, out var info))
                throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

            // The handles are closed right away. The launched process keeps running and is never
            // waited on.
            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
        }
        finally
        {
            // Cleanup runs in reverse order of acquisition and only for what was obtained. The
            // user token is always closed, because WTSQueryUserToken succeeded to get here.
            if (environment != 0) DestroyEnvironmentBlock(environment);
            if (token != 0) CloseHandle(token);
            CloseHandle(user);
        }
    }
}
