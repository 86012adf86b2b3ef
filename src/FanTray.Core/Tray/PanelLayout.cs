using FanTray.Core.Model;

namespace FanTray.Core.Tray;

/// <summary>
/// Order and visibility of the tray panel's cards (contract §"Panel card order and visibility").
/// Pure so the dashboard's "Restaurar ordem" round trip is testable without WPF.
/// </summary>
public static class PanelLayout
{
    /// <summary>
    /// The cards in display order: <see cref="PanelPreferences.CardOrder"/> filtered to the cards
    /// that exist, then whatever else is available appended in its own order — so a group
    /// connected afterwards shows up without falling into "the rest" every time the order is read.
    /// </summary>
    public static IReadOnlyList<string> Order(IReadOnlyList<string> available, PanelPreferences prefs)
    {
        var known = available.ToHashSet();
        // Saved keys that are no longer available, and duplicates, are ignored here but stay in
        // the preferences.
        var ordered = prefs.CardOrder.Where(known.Contains).Distinct().ToList();
        var result = new List<string>(ordered);
        // For example, available [a, b, c] with CardOrder [c, x, a] gives [c, a, b].
        result.AddRange(available.Where(k => !ordered.Contains(k)));
        return result;
    }

    /// <summary>Display order minus <see cref="PanelPreferences.HiddenCards"/>.</summary>
    public static IReadOnlyList<string> Visible(IReadOnlyList<string> available, PanelPreferences prefs) =>
        Order(available, prefs).Where(k => !prefs.HiddenCards.Contains(k)).ToList();

    /// <summary>Marks a card visible or hidden, keeping <see cref="PanelPreferences.HiddenCards"/> the source of truth.</summary>
    public static void SetVisible(PanelPreferences prefs, string key, bool visible)
    {
        // The key is removed first so that hiding a card twice stores it only once.
        prefs.HiddenCards.Remove(key);
        if (!visible) prefs.HiddenCards.Add(key);
    }
    /// <summary>
    /// Moves a card up (-1) or down (+1) past its neighbour in the same section, writing the whole
    /// order into <see cref="PanelPreferences.CardOrder"/>. False when it is already at that end.
    /// </summary>
    public static bool Move(PanelPreferences prefs, IReadOnlyList<string> all, IReadOnlyList<string> sectionKeys,
        string key, int delta)
    {
        var order = Order(all, prefs).ToList();
        // The section keeps the full display order, so "neighbour" means the next card of the same
        // section, even if cards of other sections lie between.
        var section = order.Where(sectionKeys.Contains).ToList();
        var at = section.IndexOf(key);
        // Only the sign of delta counts: +3 moves one place, like +1.
        var to = at + Math.Sign(delta);
        if (at < 0 || delta == 0 || to < 0 || to >= section.Count) return false;

        // The two cards swap slots in the full order, and cards of other sections between them
        // stay where they are.
        var (a, b) = (order.IndexOf(key), order.IndexOf(section[to]));
        (order[a], order[b]) = (order[b], order[a]);
        // The whole order is saved, so cards that were only appended become fixed in place from
        // now on.
        prefs.CardOrder = order;
        return true;
    }
}
