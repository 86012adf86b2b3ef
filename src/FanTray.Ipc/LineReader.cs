using System.Text;

namespace FanTray.Ipc;

/// <summary>
/// Leitor de linhas para o pipe, com teto de tamanho por linha.
/// Cada ReadAsync leva um bloco inteiro.
/// </summary>
internal sealed class LineReader
{
    private readonly StreamReader _reader;
    private readonly StringBuilder _line;
    private readonly char[] _buffer;
    private int _pos, _len;

    public LineReader(Stream stream, int maxChars = IpcProtocol.MaxMessageChars)
    {
        MaxChars = maxChars;
        // BOM detection is off so the encoding stays UTF-8; leaveOpen leaves the stream to its
        // owner to dispose.
        _reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        _line = new StringBuilder();
        _buffer = new char[4096];
    }

    /// <returns><c>null</c> no EOF. Um EOF cortando uma linha no meio ainda
    /// entrega os caracteres lidos, como o StreamReader fazia.</returns>
    public async ValueTask<string?> ReadLineAsync(CancellationToken ct)
    {
        while (true)
        {
            // Refill only when the buffer is used up; _pos and _len carry across calls, so text
            // after a newline is kept for the next line.
            if (_pos == _len)
            {
                _len = await _reader.ReadAsync(_buffer.AsMemory(), ct).ConfigureAwait(false);
                _pos = 0;
                if (_len == 0)
                {
                    if (_line.Length == 0) return null;
                    string partial = _line.ToString();
                    _line.Clear();
                    return partial;
                }
            }

            int newLine = Array.IndexOf(_buffer, '\n', _pos, _len - _pos);
            int end = newLine < 0 ? _len : newLine;
            // The limit is checked after a whole chunk is appended, so the accumulator can briefly
            // hold up to MaxChars + 4096 chars before it throws.
            _line.Append(_buffer, _pos, end - _pos);
            // Linha acima do teto é defeito, não uso normal.
            if (_line.Length > MaxChars)
                throw new InvalidDataException("Mensagem grande demais.");
            _pos = newLine < 0 ? _len : newLine + 1;

            // No newline in this chunk: keep reading until one arrives or EOF.
            if (newLine < 0) continue;

            // Strips a trailing \r so CRLF senders work; the \r still counts toward the limit.
            if (_line.Length > 0 && _line[^1] == '\r') _line.Length--;
            string line = _line.ToString();
            _line.Clear();
            return line;
        }
    }

    /// <summary>
    /// Teto do acumulador. Um processo de usuário não pode fazer o serviço
    /// acumular gigabytes sem <c>\n</c> na conexão.
    /// </summary>
    private int MaxChars { get; }
}
