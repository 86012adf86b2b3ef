/*
 * Helpers for the engine's alert text: wording that depends on whether hardware writes are
 * enabled, averaging of the readings present, and temperature display.
 */
using FanTray.Core.Model;

namespace FanTray.Core.Engine;

public sealed partial class FanEngine
{
    private string Effect(string action) =>
        _hw.WritesEnabled ? action : $"com o controle ativo: {action} (agora a BIOS/driver controla)";

    private static float? AverageOf(IEnumerable<string> ids, IReadOnlyDictionary<string, float> values)
    {
        // Ids with no reading are skipped, and an empty result gives null, since Average throws on
        // an empty list.
        var samples = ids.Where(values.ContainsKey).Select(id => values[id]).ToList();
        return samples.Count > 0 ? samples.Average() : null;
    }

    private static string Fmt(float? t) => t is { } v ? $"{v:F0} °C" : "—";
}
