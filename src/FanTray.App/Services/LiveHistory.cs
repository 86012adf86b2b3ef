using FanTray.Core.Engine;
using FanTray.Core.Monitoring;

namespace FanTray.App.Services;

/// <summary>
/// O histórico curto em memória das sparklines: uma <see cref="RollingSeries"/> por chave,
/// alimentada a cada status. Temperaturas pelo id cru do sensor (como os cards procuram),
/// duty do grupo e RPM do dispositivo pelas chaves de <see cref="HistoryKeys"/>, uso pelas
/// chaves do <c>UsagePanel</c>.
/// </summary>
public sealed class LiveHistory
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private readonly Dictionary<string, RollingSeries> _series = new();
    private DateTimeOffset _last;

    public static string GroupDuty(string groupId) => HistoryKeys.GroupDuty(groupId);
    public static string DeviceRpm(string deviceId) => HistoryKeys.DeviceRpm(deviceId);

    /// <summary>Registra um quadro do motor; false quando ele já foi registrado (mesmo instante).</summary>
    public bool Add(EngineState state)
    {
        if (state.Timestamp <= _last) return false;
        _last = state.Timestamp;
        foreach (var (sensorId, value) in state.Temperatures)
            Add(sensorId, state.Timestamp, value);
        foreach (var g in state.Groups)
            Add(GroupDuty(g.GroupId), state.Timestamp, ShownDuty.Of(g, state));
        foreach (var d in state.Devices)
            Add(DeviceRpm(d.DeviceId), state.Timestamp, d.Rpm);
        return true;
    }

    public void Add(string key, DateTimeOffset at, float? value)
    {
        if (!_series.TryGetValue(key, out var series))
            _series[key] = series = new RollingSeries(Window);
        series.Add(at, value);
    }

    public RollingSeries? Get(string? key) => key is not null && _series.TryGetValue(key, out var series) ? series : null;
}
