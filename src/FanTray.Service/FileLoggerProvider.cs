using System.Text;

namespace FanTray.Service;

/// <summary>
/// Logger de arquivo para o serviço.
///
/// <para><b>Por que existe</b>: a telemetria produzia logs ricos — curvas, afundamentos,
/// incidentes, transições de estado — mas o serviço grava onde o console aponta: invisível sob
/// Session 0. O usuário reportava sintomas ("a curva do radiador fica errada") sem nada que
/// investigar, porque o log morria no terminal que abriu. Este provider escreve as mesmas
/// entradas em arquivo, em <c>C:\ProgramData\FanTray\logs\fantray-YYYYMMDD.log</c>.</para>
///
/// <para><b>Contrato</b>: uma linha por entrada, UTF-8 com BOM, escrita protegida por lock para
/// o serviço e a simulação dividirem o mesmo arquivo sem corromper linhas. Níveis abaixo de
/// Information são descartados. Falha de log NUNCA derruba o serviço: o logging é a
/// última linha de defesa e não pode ser a causa da queda.</para>
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly string _prefix;
    /// <summary>
    /// Serializes writes, day rollover and Dispose inside this process. Sharing the file with
    /// another process relies only on the FileShare flags in Open.
    /// </summary>
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private DateOnly _day;

    public FileLoggerProvider(string directory, string prefix = "fantray")
    {
        _directory = directory;
        _prefix = prefix;
        try
        {
            Directory.CreateDirectory(directory);
            // Poda os mais antigos — sem isso os logs acumulariam no disco indefinidamente.
            foreach (var f in Directory.GetFiles(directory, $"{prefix}-*.log"))
            {
                // Age is taken from the last write time, not from the date in the name, and
                // pruning runs only here. With KeepDays = 14, a log last written 15 days ago is
                // deleted at the next start, while a service left running keeps old files until it
                // restarts.
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-KeepDays))
                    File.Delete(f);
            }
        }
        catch (Exception)
        {
            // Sem acesso ao caminho: cada Log tenta de novo e segue sem registrar — só o arquivo
            // falhou, não o processo.
        }
    }

    private const int KeepDays = 14;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Only the writer is cleared, so a Write that arrives after Dispose opens the file again.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(string line)
    {
        lock (_gate)
        {
            try
            {
                var today = DateOnly.FromDateTime(DateTime.Now);
                // Checked on every line, so the first entry after local midnight closes
                // yesterday's file and opens the new day's. If the open fails, _writer stays null
                // and the next Write tries again.
                if (_writer is null || today != _day)
                {
                    _writer?.Dispose();
                    _writer = null;
                    _day = today;
                    // Serviço e simulação podem rodar ao mesmo tempo — arquivo por usuário quando o
                    // arquivo do dia pertence ao outro processo.
                    FileStream fs;
                    try
                    {
                        // Only UnauthorizedAccessException switches to the per-user name. Any
                        // other open error reaches the outer catch, and that line is dropped.
                        fs = Open(Path.Combine(_directory, $"{_prefix}-{today:yyyyMMdd}.log"));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Outro dono: arquivo desta sessão, separado.
                        fs = Open(Path.Combine(_directory, $"{_prefix}-{today:yyyyMMdd}-{Environment.UserName}.log"));
                    }
                    // AutoFlush puts every line on disk as soon as it is written, so a crash loses
                    // nothing buffered. StreamWriter writes the BOM only at position 0, so
                    // appending to an existing file adds none mid-file.
                    _writer = new StreamWriter(fs, new UTF8Encoding(true)) { AutoFlush = true };
                }
                _writer.WriteLine(line);
            }
            catch (Exception)
            {
                // Log que falha não derruba o serviço — ele é a última linha de defesa.
            }
        }
    }

    /// <summary>
    /// Abre para escrita COMPARTILHANDO leitura, escrita e exclusão (poda de logs antigos).
    ///
    /// <para>O serviço sobe como SYSTEM e a simulação como usuário; ambos gravam o arquivo do dia.
    /// Compartilhando só leitura, o segundo processo não conseguiria abrir o arquivo já aberto
    /// pelo primeiro.</para>
    /// </summary>
    private static FileStream Open(string path) => new(
        path, FileMode.Append, FileAccess.Write,
        FileShare.Read | FileShare.Write | FileShare.Delete);

    /// <summary>Categoria curta ("FanTray.Service.ControlLoop" → "Service.ControlLoop", "FanTray.Core.LoopHost" → "Core.LoopHost").</summary>
    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Only the exact ordinal prefix "FanTray." is stripped. Other categories stay whole.
        /// </summary>
        private readonly string _category = category.StartsWith("FanTray.", StringComparison.Ordinal)
            ? category["FanTray.".Length..] : category;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Filtered again here because callers may call Log without asking IsEnabled first.
            if (!IsEnabled(logLevel)) return;
            var lvl = logLevel switch
            {
                LogLevel.Information => "INF",
                LogLevel.Warning => "AVI",
                LogLevel.Error => "ERR",
                LogLevel.Critical => "CRI",
                _ => logLevel.ToString().Substring(0, 3).ToUpperInvariant(),
            };
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{lvl}] {_category}: {formatter(state, exception)}";
            // The exception text follows on its own lines after the message.
            if (exception is not null) line += Environment.NewLine + exception;
            owner.Write(line);
        }
    }
}
