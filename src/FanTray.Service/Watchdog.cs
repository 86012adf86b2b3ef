using Microsoft.Extensions.Logging;

namespace FanTray.Service;

/// <summary>
/// Vigia o loop do controlador e, se ele travar (crash no driver/OS que nunca virou exceção),
/// devolve o controle automático do fan e reinicia o serviço.
/// </summary>
public sealed class Watchdog : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private long _lastBeat;
    private readonly Action _onFrozen;
    private readonly ILogger _logger;
    private Timer? _timer;

    public Watchdog(Action onFrozen, ILogger logger)
    {
        _onFrozen = onFrozen;
        _logger = logger;
        _lastBeat = Environment.TickCount64;
    }

    /// <summary>
    /// Checks every 5 s, so a stall is caught 15 to 20 s after the last Beat.
    /// </summary>
    public void Start() =>
        _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

    public void Beat() => Interlocked.Exchange(ref _lastBeat, Environment.TickCount64);

    private void Check()
    {
        // Interlocked.Read keeps the 64-bit read atomic in 32-bit processes.
        var idle = Environment.TickCount64 - Interlocked.Read(ref _lastBeat);
        if (idle < Timeout.TotalMilliseconds) return;

        _timer?.Dispose();
        _logger.LogCritical("Loop de controle travado há {Seconds:F0} s. Devolvendo as fans e reiniciando o serviço.", idle / 1000.0);

        // O processo precisa morrer agora, para o SCM reiniciar.
        if (!Task.Run(_onFrozen).Wait(TimeSpan.FromSeconds(3)))
            _logger.LogCritical("Não foi possível devolver as fans (driver travado).");

        // Runs even if the fans could not be returned, ending the process without running finally
        // blocks or Dispose.
        Environment.FailFast("FanTray: loop de controle travado.");
    }

    public void Dispose() => _timer?.Dispose();
}
