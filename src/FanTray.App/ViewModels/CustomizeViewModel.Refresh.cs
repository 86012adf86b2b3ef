using FanTray.Core.Tray;

namespace FanTray.App.ViewModels;

public sealed partial class CustomizeViewModel
{
    /// <summary>Refaz as listas de cada grupo na ordem atual das preferências.</summary>
    private void Refresh()
    {
        // Preferences are kept apart from the section lists; each section rebuilds its own slice
        // of one shared panel-wide order.
        var order = PanelLayout.Order(_all, _prefs);
        foreach (var section in Sections)
        {
            section.Items.Clear();
            // Walks the global order and keeps only this section's keys, so moving a key never
            // mixes temperatures and groups.
            foreach (var key in order.Where(section.Keys.Contains))
                section.Items.Add(new CardOptionViewModel(key, _labels[key], !_prefs.HiddenCards.Contains(key), this));
        }
    }
}
