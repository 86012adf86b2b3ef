using FanTray.Core.Engine;

namespace FanTray.Core.Monitoring;

/// <summary>
/// Which value a dashboard history chart asks for (contract §"Graphs"). Keys are derived from the
/// snapshot only — sensor ids, group ids, device ids — so they stay valid across session changes.
/// </summary>
public static class HistoryKeys
{
    /// <summary>
    /// The prefixes keep the three kinds apart when a sensor, a group and a device share an id.
    /// </summary>
    public static string Temperature(string sensorId) => "t:" + sensorId;
    public static string GroupDuty(string groupId) => "d:" + groupId;
    public static string DeviceRpm(string deviceId) => "r:" + deviceId;

    /// <summary>
    /// One snapshot's samples: every read temperature, every group's shown duty and every
    /// device RPM.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, float>> From(EngineState state)
    {
        foreach (var (sensorId, temperature) in state.Temperatures)
        {
            // Sensors without a reading give no sample, so they never count as zero in the mean.
            if (temperature is float t)
                yield return new KeyValuePair<string, float>(Temperature(sensorId), t);
        }

        foreach (var g in state.Groups)
        {
            // Groups with no shown duty are skipped for this snapshot.
            if (ShownDuty.Of(g, state) is float d)
                yield return new KeyValuePair<string, float>(GroupDuty(g.GroupId), d);
        }

        foreach (var d in state.Devices)
        {
            if (d.Rpm is float rpm)
                yield return new KeyValuePair<string, float>(DeviceRpm(d.DeviceId), rpm);
        }
    }
}

/// <summary>
/// Collects snapshots between two history writes and yields their per-key means, so a <c>history.bin</c>
/// row carries averages and never a single refresh (contract).
/// </summary>
public sealed class HistoryAccumulator
{
    private readonly Dictionary<string, (double Sum, int Count)> _values = new();

    /// <summary>Adds one snapshot's samples (see <see cref="HistoryKeys.From"/>).</summary>
    public void Add(IEnumerable<KeyValuePair<string, float>> values)
    {
        foreach (var (key, value) in values)
        {
            // NaN and infinity are dropped so one bad reading cannot spoil the mean. A key that
            // only ever had such values is never stored.
            if (!float.IsFinite(value)) continue;
            // A new key starts from (0, 0).
            var (sum, count) = _values.GetValueOrDefault(key);
            _values[key] = (sum + value, count + 1);
        }
    }

    /// <summary>True when nothing was collected (no snapshot since the last write).</summary>
    public bool IsEmpty => _values.Count == 0;

    /// <summary>Returns the per-key means and starts a new interval. Empty input → empty output.</summary>
    public Dictionary<string, float> Take()
    {
        // Every stored key has Count ≥ 1, so the division is safe. For example, samples 40, 42 and
        // 47 give 43.
        var means = _values.ToDictionary(kv => kv.Key, kv => (float)(kv.Value.Sum / kv.Value.Count));
        _values.Clear();
        return means;
    }
}
