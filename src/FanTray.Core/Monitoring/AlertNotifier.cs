using FanTray.Core.Engine;
using FanTray.Core.Model;

namespace FanTray.Core.Monitoring;

/// <summary>
/// One alert that is worth a toast (contract §"Windows notifications"). <see cref="Key"/> is the
/// <c>EngineState.alerts</c> map key.
/// </summary>
public sealed record NotifiableAlert(string Key, string Title, string Message, bool Critical);

/// <summary>
/// The notification switches of <see cref="AppConfig.Notifications"/>. Built-in defaults are all on —
/// the dashboard persists them, and this object is what it persists.
/// </summary>
public sealed class NotificationPreferences
{
    public bool Critical { get; set; } = true;
    public bool Warnings { get; set; } = true;

    /// <summary>Mode changes caused only by automation rules. Manual mode changes notify regardless.</summary>
    public bool AutomationModeChanges { get; set; } = true;
}

/// <summary>
/// Decides which engine alerts become Windows toasts and tracks what was already said.
///
/// An alert <b>fires</b> when it appears on a refresh that did not carry it before. While it stays
/// active nothing repeats; when it clears and later returns it fires again — but never more than
/// once per <see cref="Cooldown"/>. That bounds the toast spam of a sensor flapping right at a
/// threshold: the bell still lists everything, because the bell reads the snapshot, not this object.
/// </summary>
public sealed class AlertNotifier
{
    /// <summary>The minimum spacing between two toasts about the same alert key.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    /// <summary>
    /// These are the keys seen on the previous call. The set is replaced on every update, so a key
    /// absent from one call counts as cleared.
    /// </summary>
    private HashSet<string> _active = [];
    /// <summary>
    /// This map is never pruned. It keeps the last fire time of every key ever seen, including keys
    /// whose toasts were suppressed or muted.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastShown = new();
    private bool _first = true;

    /// <summary>
    /// Feed the snapshot's alerts on every refresh (connected or not — a disappeared set is the
    /// "everything is OK" signal). Returns the alerts that should become toasts right now.
    /// Passing <paramref name="suppressExisting"/> true takes effect only on the very first call:
    /// it suppresses toasts for alerts that were already active when the dashboard started, so
    /// opening the app does not re-announce them.
    /// </summary>
    public IReadOnlyList<NotifiableAlert> Update(
        IEnumerable<NotifiableAlert> current, DateTimeOffset now, NotificationPreferences prefs, bool suppressExisting = false)
    {
        // Deduplicate by key.
        var alerts = current.GroupBy(a => a.Key).Select(g => g.First()).ToList();

        var fired = new List<NotifiableAlert>();
        // _first is cleared even when suppressExisting is false. Passing true on any later call
        // has no effect.
        var suppress = _first && suppressExisting;
        _first = false;

        foreach (var a in alerts)
        {
            if (_active.Contains(a.Key)) continue; // already active and already announced
            // A return inside the cooldown is skipped, and the key still becomes active below. For
            // example, an alert fires at 10:00, clears, and is back at 10:07: it stays silent for
            // as long as it remains active.
            if (_lastShown.TryGetValue(a.Key, out var last) && now - last < Cooldown) continue;

            // The time is stamped before the suppress and preference checks. Suppressed or muted
            // alerts still start a cooldown.
            _lastShown[a.Key] = now;
            if (suppress) continue;
            if (!(a.Critical ? prefs.Critical : prefs.Warnings)) continue;
            fired.Add(a);
        }

        _active = alerts.Select(a => a.Key).ToHashSet();
        return fired;
    }
}
