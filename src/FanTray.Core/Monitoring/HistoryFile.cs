/*
 * Stores timestamped sensor readings as a fixed-size ring of records in one seekable stream, so
 * history survives restarts without the file growing. The stream holds a 24-byte header (magic,
 * capacity, channel limit, total append count at offset 16), then 64 key descriptors, then the
 * record slots. Append maps each key to a channel, writing a descriptor the first time a key is
 * seen, and overwrites the oldest slot once the ring is full. Query reads the matching records
 * oldest first and averages them into at most maxPoints buckets. One lock guards the stream, the
 * key list and the count.
 */
using static System.Buffer;
using System.Text;

namespace FanTray.Core.Monitoring;

public sealed record HistorySeries(string Key, IReadOnlyList<float?> Values);

public sealed record HistorySlice(
    IReadOnlyList<DateTimeOffset> Times,
    IReadOnlyList<HistorySeries> Series);

public sealed class HistoryFile : IDisposable
{
    public const int MaxChannels = 64;
    private const int KeyBytes = 128;
    private const int HeaderBytes = 24;
    private static readonly byte[] Magic = "FTH1"u8.ToArray();
    private readonly object _gate = new();
    private readonly Stream _stream;
    private readonly List<string> _keys = [];
    /// <summary>
    /// Total records ever appended, not the number stored; the next record's slot is _count modulo
    /// Capacity.
    /// </summary>
    private long _count;

    public HistoryFile(Stream stream, int capacity)
    {
        if (!stream.CanSeek || !stream.CanRead || !stream.CanWrite)
            throw new ArgumentException("Stream must be seekable and read/write.", nameof(stream));

        _stream = stream;
        Capacity = capacity;
        // An existing file is reused only if its header matches this capacity and channel limit;
        // otherwise Initialize truncates it, so changing capacity discards stored history.
        if (!TryLoad())
            Initialize();
    }

    public int Capacity { get; }
    public long Count { get { lock (_gate) return _count; } }

    public IReadOnlyList<string> Keys
    {
        get
        {
            lock (_gate)
                return [.. _keys];
        }
    }

    public static HistoryFile Open(string path, int capacity)
    {
        // Creates the parent directory if absent; FileShare.Read lets other processes read the
        // file while this one writes.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return new HistoryFile(
            new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read),
            capacity);
    }

    public void Append(DateTimeOffset time, IReadOnlyDictionary<string, float> values)
    {
        lock (_gate)
        {
            // Channels with no value in this call keep NaN, which Downsample skips when averaging.
            var row = new float[MaxChannels];
            Array.Fill(row, float.NaN);
            foreach (var (key, value) in values)
            {
                var channel = Channel(key);
                if (channel >= 0)
                    row[channel] = value;
            }

            var bytes = new byte[RecordBytes];
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 8), time.ToUnixTimeMilliseconds());
            BlockCopy(row, 0, bytes, 8, MaxChannels * sizeof(float));
            // Example: with Capacity 100 and _count 250, the record lands in slot 50 and
            // overwrites the reading appended 100 calls earlier.
            _stream.Position = RecordsOffset + (_count % Capacity) * RecordBytes;
            _stream.Write(bytes);
            _count++;
            // The count goes to the header after the record, and the one Flush also writes out any
            // key descriptor that Channel just added.
            WriteCount();
            _stream.Flush();
        }
    }

    public HistorySlice Query(DateTimeOffset from, DateTimeOffset to, int maxPoints)
    {
        List<(long Time, float[] Values)> records;
        string[] keys;
        // Only the file read happens under the lock; the averaging works on the copied records and
        // the key snapshot.
        lock (_gate)
        {
            records = ReadAll(from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds());
            keys = [.. _keys];
        }

        return Downsample(records, keys, from, to, Math.Max(1, maxPoints));
    }

    /// <summary>
    /// Averages records into time buckets: one bucket per record when they fit within maxPoints,
    /// otherwise maxPoints equal slices of the from..to range.
    /// </summary>
    internal static HistorySlice Downsample(
        List<(long Time, float[] Values)> records,
        string[] keys,
        DateTimeOffset from,
        DateTimeOffset to,
        int maxPoints)
    {
        var range = Math.Max(1, to.ToUnixTimeMilliseconds() - from.ToUnixTimeMilliseconds());
        var buckets = records.Count <= maxPoints ? records.Count : maxPoints;
        if (buckets == 0)
            return new HistorySlice([], keys.Select(k => new HistorySeries(k, [])).ToList());

        var sums = new double[buckets, keys.Length];
        var counts = new int[buckets, keys.Length];
        var times = new long[buckets];
        var timeCounts = new int[buckets];
        for (var i = 0; i < records.Count; i++)
        {
            // Example: from 0 ms, to 1000 ms, 10 buckets: a record at 250 ms goes to bucket 2
            // (integer 2500/1000), and one at 1000 ms computes 10 and is capped to 9.
            var bucket = records.Count <= maxPoints
                ? i
                : (int)Math.Min(buckets - 1, (records[i].Time - from.ToUnixTimeMilliseconds()) * buckets / range);
            bucket = Math.Max(0, bucket);
            times[bucket] += records[i].Time;
            timeCounts[bucket]++;
            for (var key = 0; key < keys.Length; key++)
            {
                var value = records[i].Values[key];
                if (!float.IsNaN(value))
                {
                    sums[bucket, key] += value;
                    counts[bucket, key]++;
                }
            }
        }

        // Buckets with no record are dropped, so fewer than maxPoints points can come back, and
        // each point's time is the mean of its records' times.
        var used = Enumerable.Range(0, buckets).Where(b => timeCounts[b] > 0).ToList();
        // Each value is the mean of the bucket's non-NaN readings, or null when all of that key's
        // readings were NaN.
        var series = keys.Select((key, k) => new HistorySeries(key,
            used.Select(b => counts[b, k] <= 0 ? (float?)null : (float)(sums[b, k] / counts[b, k])).ToList())).ToList();
        return new HistorySlice([.. used.Select(b => DateTimeOffset.FromUnixTimeMilliseconds(times[b] / timeCounts[b]))], series);
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// Walks stored records from oldest to newest: with Capacity 100 and _count 250, ordinals 150
    /// to 249 map to slots 50..99 and then 0..49.
    /// </summary>
    private List<(long Time, float[] Values)> ReadAll(long fromMs, long toMs)
    {
        var available = (int)Math.Min(_count, Capacity);
        var first = _count - available;
        var result = new List<(long, float[])>(available);
        var bytes = new byte[RecordBytes];
        for (var ordinal = first; ordinal < _count; ordinal++)
        {
            _stream.Position = RecordsOffset + (ordinal % Capacity) * RecordBytes;
            _stream.ReadExactly(bytes);
            var time = BitConverter.ToInt64(bytes, 0);
            if (time < fromMs || time > toMs)
                continue;
            // Only the first _keys.Count floats are copied, so each value array lines up with the
            // key snapshot.
            var values = new float[_keys.Count];
            BlockCopy(bytes, 8, values, 0, _keys.Count * sizeof(float));
            result.Add((time, values));
        }
        return result;
    }

    /// <summary>
    /// Returns a key's channel index, writing its descriptor into the next free slot on first use
    /// so that TryLoad can rebuild the key list.
    /// </summary>
    private int Channel(string key)
    {
        var existing = _keys.IndexOf(key);
        if (existing >= 0)
            return existing;
        // Keys arriving after 64 channels exist, or longer than 126 UTF-8 bytes, get -1.
        if (_keys.Count >= MaxChannels)
            return -1;
        var encoded = Encoding.UTF8.GetBytes(key);
        if (encoded.Length > KeyBytes - sizeof(short))
            return -1;
        var descriptor = new byte[KeyBytes];
        BitConverter.TryWriteBytes(descriptor.AsSpan(0, sizeof(short)), (short)encoded.Length);
        encoded.CopyTo(descriptor, sizeof(short));
        _stream.Position = HeaderBytes + _keys.Count * (long)KeyBytes;
        _stream.Write(descriptor);
        _keys.Add(key);
        return _keys.Count - 1;
    }

    private bool TryLoad()
    {
        if (_stream.Length < RecordsOffset)
            return false;
        var header = new byte[HeaderBytes];
        _stream.Position = 0;
        _stream.ReadExactly(header);
        if (!header.AsSpan(0, 4).SequenceEqual(Magic) ||
            BitConverter.ToInt32(header, 4) != Capacity ||
            BitConverter.ToInt32(header, 8) != MaxChannels)
        {
            return false;
        }

        _count = BitConverter.ToInt64(header, 16);
        var descriptor = new byte[KeyBytes];
        for (var i = 0; i < MaxChannels; i++)
        {
            _stream.ReadExactly(descriptor);
            var length = BitConverter.ToInt16(descriptor, 0);
            // Descriptors are filled in order, so the first zero length ends the key list;
            // Initialize zeroes all of them.
            if (length <= 0)
                break;
            _keys.Add(Encoding.UTF8.GetString(descriptor, sizeof(short), length));
        }
        var maxWholeRecords = (_stream.Length - RecordsOffset) / RecordBytes;
        if (_count < Capacity && _count > maxWholeRecords)
            _count = maxWholeRecords; // A crash may have interrupted a record append.
        return _count >= 0;
    }

    private void Initialize()
    {
        // Truncating removes all old records; the record area is not preallocated and grows as
        // slots are first written.
        _stream.SetLength(0);
        var header = new byte[HeaderBytes];
        Magic.CopyTo(header, 0);
        BitConverter.TryWriteBytes(header.AsSpan(4), Capacity);
        BitConverter.TryWriteBytes(header.AsSpan(8), MaxChannels);
        _stream.Position = 0;
        _stream.Write(header);
        _stream.Write(new byte[MaxChannels * KeyBytes]);
        _count = 0;
        _keys.Clear();
        _stream.Flush();
    }

    private void WriteCount()
    {
        _stream.Position = 16;
        _stream.Write(BitConverter.GetBytes(_count));
    }

    private const long RecordsOffset = HeaderBytes + MaxChannels * KeyBytes;
    private static int RecordBytes => 8 + MaxChannels * sizeof(float);
}
