using System.Diagnostics;
using System.Text.Json;
using FanTray.Core.Config;
using FanTray.Core.Updates;
using Microsoft.Extensions.Logging;

namespace FanTray.Service;

/// <summary>
/// A outra metade do <see cref="UpdateManager"/>: manifesto do feed, download
/// com conferência do SHA-256, execução do instalador e o marcador de update
/// pendente lido na partida seguinte.
/// </summary>
public sealed partial class UpdateManager
{
    /// <summary>
    /// Partida depois de uma instalação: o marcador diz de onde viemos e para
    /// onde íamos; a versão em execução diz se deu certo.
    /// </summary>
    void CompletePendingUpdate()
    {
        var path = Path.Combine(_directory, PendingFile);
        if (!File.Exists(path)) return;

        PendingUpdate? pending = null;
        try { pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(path), ConfigSerializer.Options); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning("Marcador de atualização ilegível ({Path}): {Error}", path, e.Message);
        }
        // The marker is deleted before it is evaluated, even when it could not be read, so one
        // marker is handled on one start only.
        TryDelete(path);
        if (pending is null) return;

        // Any outcome other than Succeeded is reported as a failed update.
        if (PendingUpdateRules.Evaluate(pending, CurrentVersion) == PendingUpdateOutcome.Succeeded)
        {
            lock (_gate)
                _status = _status with
                {
                    Phase = UpdatePhase.UpToDate,
                    JustUpdatedFrom = pending.FromVersion,
                    Message = $"FanTray atualizado de {pending.FromVersion} para {CurrentVersion}.",
                };
            _logger.LogInformation("Atualização de {From} para {To} concluída.", pending.FromVersion, CurrentVersion);
        }
        else
        {
            SetFailed($"A atualização para {pending.ToVersion} não foi concluída; a versão {CurrentVersion} continua instalada.");
            _logger.LogWarning("Atualização para {To} falhou; rodando {Current}.", pending.ToVersion, CurrentVersion);
        }
        // The interface is reopened after success and after failure. A null session list counts as
        // empty.
        ReopenInterface(pending.UiSessions ?? []);
    }

    /// <summary>Busca o manifesto (<c>manifest.json</c> no feed) e publica se há versão nova.</summary>
    async Task CheckAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // Recorded before the request, so a check that fails still counts as an attempt.
            _lastAttempt = now;
            _status = _status with { Phase = UpdatePhase.Checking, Message = null };
        }
        try
        {
            // The manifest URL is built by concatenation, so _feedBase is expected to end with a
            // slash.
            var url = new Uri(_feedBase + "manifest.json");
            if (!Allowed(url)) throw new HttpRequestException($"servidor não permitido ({url.Host})");

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The feed timeout is linked to ct. A cancellation while ct is still live means the
            // timeout fired. A service stop is not caught and propagates.
            timeout.CancelAfter(FeedTimeout);
            var json = await _http.GetStringAsync(url, timeout.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, ConfigSerializer.Options)
                           ?? throw new JsonException("manifesto vazio");

            // installerUrl absoluto ou relativo à base do feed; o host passa pela mesma lista.
            var installer = new Uri(new Uri(_feedBase), manifest.InstallerUrl);
            if (!Allowed(installer)) throw new HttpRequestException($"instalador em servidor não permitido ({installer.Host})");
            // Stored as absolute, because DownloadAsync parses it with new Uri and no base.
            manifest = manifest with { InstallerUrl = installer.AbsoluteUri };

            var newer = UpdateVersion.IsNewer(manifest.Version, CurrentVersion);
            lock (_gate)
            {
                _failures = 0;
                // When the feed is not newer, any stored manifest is dropped.
                _manifest = newer ? manifest : null;
                _status = newer
                    ? _status with
                    {
                        Phase = UpdatePhase.Available, AvailableVersion = UpdateVersion.Normalize(manifest.Version),
                        Released = manifest.Released, Notes = manifest.Notes, Size = manifest.Size,
                        Critical = manifest.Critical, Progress = null, LastChecked = now, Message = null,
                    }
                    : _status with
                    {
                        Phase = UpdatePhase.UpToDate, AvailableVersion = null, Progress = null, LastChecked = now,
                        Message = "Você já está com a versão mais recente.",
                    };
            }
            _logger.LogInformation("Atualização: feed em {Version} (instalada {Current}).", manifest.Version, CurrentVersion);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or UriFormatException
                                      or OperationCanceledException && !ct.IsCancellationRequested)
        {
            lock (_gate)
            {
                _failures++;
                _status = _status with { LastChecked = now };
            }
            var why = e is OperationCanceledException ? "o servidor não respondeu a tempo" : e.Message;
            _logger.LogWarning("Atualização: verificação falhou ({Failures}ª): {Error}", _failures, why);
            SetFailed("Não foi possível verificar atualizações: " + why);
        }
    }

    /// <summary>
    /// Baixa o instalador para <see cref="_directory"/> e confere o SHA-256. Devolve o caminho do
    /// arquivo conferido, mantido aberto só para leitura até a instalação, ou null para parar.
    /// </summary>
    async Task<string?> DownloadAsync(UpdateManifest manifest, CancellationToken ct)
    {
        var uri = new Uri(manifest.InstallerUrl);
        var extension = Path.GetExtension(uri.AbsolutePath) is { Length: > 0 } ext ? ext : ".exe";
        // The file is named by the normalized version, so the same version maps to the same path
        // and the reuse check below can match it.
        var target = Path.Combine(_directory, $"FanTray-{UpdateVersion.Normalize(manifest.Version)}{extension}");
        lock (_gate)
        {
            // Já baixado e conferido para este manifesto: não baixa de novo.
            if (_readyInstaller == target && _lockedInstaller is not null) return target;
            // An installer already held open for another version is released before a new
            // download.
            _lockedInstaller?.Dispose();
            _lockedInstaller = null;
            _readyInstaller = null;
            _status = _status with { Phase = UpdatePhase.Downloading, Progress = 0, Message = null };
        }

        // The download lands in .part and is renamed only when it completes, so the final name
        // never holds a partial file.
        var partial = target + ".part";
        try
        {
            if (!Allowed(uri)) throw new HttpRequestException($"servidor não permitido ({uri.Host})");
            Directory.CreateDirectory(_directory);
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Falls back to the manifest size when the server sends no length. Progress is updated
            // only when total > 0, and Math.Min keeps it at 1.0 if more bytes arrive than
            // announced.
            var total = response.Content.Headers.ContentLength ?? manifest.Size;
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await ReadWithStallTimeout(source, buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total > 0)
                        lock (_gate) _status = _status with { Progress = Math.Min(1.0, (double)done / total) };
                }
            }
            File.Move(partial, target, overwrite: true);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException
                                      or OperationCanceledException && !ct.IsCancellationRequested)
        {
            TryDelete(partial);
            var why = e is OperationCanceledException ? "o download parou de avançar" : e.Message;
            _logger.LogWarning("Atualização: download falhou: {Error}", why);
            SetFailed("Falha ao baixar a atualização: " + why);
            return null;
        }

        // Trava antes de conferir: ninguém troca o arquivo entre a conferência e a execução.
        var locked = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!Matches(target, manifest))
        {
            locked.Dispose();
            TryDelete(target);
            _logger.LogWarning("Atualização {Version}: SHA-256 do instalador não confere; arquivo apagado.", manifest.Version);
            SetFailed("O instalador baixado não confere com o SHA-256 do manifesto e foi apagado.");
            return null;
        }
        // _readyInstaller is set only after a matching hash, so the reuse check above never
        // returns an unchecked file.
        lock (_gate)
        {
            _lockedInstaller = locked;
            _readyInstaller = target;
            _status = _status with { Progress = 1 };
        }
        return target;
    }

    /// <summary>
    /// Deixa o marcador de update pendente e executa o instalador. O instalador
    /// troca os binários e reinicia o serviço; a partida seguinte lê o marcador.
    /// </summary>
    void Launch(UpdateManifest manifest, string installerPath, bool automatic)
    {
        lock (_gate)
            _status = _status with { Phase = UpdatePhase.Installing, Progress = null, Message = null };
        var pendingPath = Path.Combine(_directory, PendingFile);
        try
        {
            // Sessões com a interface aberta: reabertas depois da instalação.
            var sessions = InterfaceSessions().Distinct().ToList();
            // The marker must exist before the installer starts, because the installer stops this
            // service and nothing after that point runs here.
            File.WriteAllText(pendingPath, JsonSerializer.Serialize(
                new PendingUpdate(CurrentVersion, UpdateVersion.Normalize(manifest.Version), DateTimeOffset.UtcNow, sessions),
                ConfigSerializer.Options));

            _logger.LogInformation("Instalando a atualização {Version} ({How}).", manifest.Version,
                                   automatic ? "automática" : "pedida pelo usuário");
            // Instalador Inno Setup: /VERYSILENT sem janelas, /SUPPRESSMSGBOXES aceita os padrões,
            // /NORESTART nunca reinicia o Windows (o serviço é reiniciado pelo próprio instalador).
            using var process = Process.Start(new ProcessStartInfo(installerPath)
            {
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = false,
            }) ?? throw new InvalidOperationException("o instalador não iniciou");

            // Normalmente o instalador para este serviço antes de terminar; se terminar antes
            // com erro, a instalação não aconteceu.
            if (process.WaitForExit(InstallerStartTimeout) && process.ExitCode != 0)
            {
                TryDelete(pendingPath);
                SetFailed($"O instalador terminou com o código {process.ExitCode}; nada foi alterado.");
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException
                                      or UnauthorizedAccessException or InvalidOperationException)
        {
            // Without the marker, the next start has no failed update to report.
            TryDelete(pendingPath);
            _logger.LogError(e, "Atualização: não foi possível executar o instalador.");
            SetFailed("Não foi possível executar o instalador: " + e.Message);
        }
    }

    /// <summary>
    /// The host must match an allowed entry exactly, ignoring case. Subdomains of an allowed host
    /// do not match.
    /// </summary>
    bool Allowed(Uri uri) => _allowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
}
