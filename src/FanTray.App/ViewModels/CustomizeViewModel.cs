/*
 * Edits which panel cards are visible and their order, working on a private copy of the current
 * preferences and exposing it as Result. Keys are grouped into two sections, temperatures and fan
 * groups, and a move stays inside the section holding the key. Row view models forward visibility
 * changes and moves here, and PanelLayout applies them to the copy. Refresh runs once at
 * construction, after each successful move and after a reset.
 */
using System.Windows.Input;
using FanTray.Core.Model;
using FanTray.Core.Tray;

namespace FanTray.App.ViewModels;

/// <summary>As duas coisas que "Personalizar" edita no painel (o que fica
/// visível e a ordem), sobre uma cópia das preferências.</summary>
public sealed partial class CustomizeViewModel : ObservableObject
{
    private readonly PanelPreferences _prefs;
    private readonly IReadOnlyList<string> _all;
    private readonly Dictionary<string, string> _labels;
    private bool _alertsVisible;

    public CustomizeViewModel(PanelPreferences current,
        IReadOnlyList<(string Key, string Label)> temperatures,
        IReadOnlyList<(string Key, string Label)> groups,
        IReadOnlyList<string> all)
    {
        // The spreads build new lists, so edits never reach current's HiddenCards or CardOrder.
        _prefs = new PanelPreferences
        {
            HiddenCards = [.. current.HiddenCards],
            CardOrder = [.. current.CardOrder],
            Advanced = current.Advanced
        };
        _all = all;
        // ToDictionary throws if a key appears twice, within one list or across both.
        _labels = temperatures.Concat(groups).ToDictionary(x => x.Key, x => x.Label);
        Sections =
        [
            new CardSectionViewModel("Temperaturas", temperatures.Select(t => t.Key).ToList()),
            new CardSectionViewModel("Grupos de fans", groups.Select(g => g.Key).ToList())
        ];
        _alertsVisible = !_prefs.HiddenCards.Contains(PanelCards.Alerts);
        ResetCommand = new RelayCommand(_ =>
        {
            _prefs.HiddenCards.Clear();
            _prefs.CardOrder.Clear();
            // Setting the property, not the field, raises the change notice for the bound
            // checkbox.
            AlertsVisible = true;
            Refresh();
        });
        Refresh();
    }

    public IReadOnlyList<CardSectionViewModel> Sections { get; }
    public ICommand ResetCommand { get; }

    /// <summary>A preferência editada.</summary>
    public PanelPreferences Result => _prefs;

    public bool AlertsVisible
    {
        get => _alertsVisible;
        set
        {
            if (!Set(ref _alertsVisible, value)) return;
            PanelLayout.SetVisible(_prefs, PanelCards.Alerts, value);
        }
    }

    internal void SetVisible(string key, bool visible)
        => PanelLayout.SetVisible(_prefs, key, visible);

    /// <summary>Sobe (-1) ou desce (+1) a temperatura/grupo dentro do seu
    /// grupo (`PanelLayout.Move`).</summary>
    internal void Move(string key, int delta)
    {
        // First throws when the key belongs to neither section.
        var section = Sections.First(s => s.Keys.Contains(key));
        if (PanelLayout.Move(_prefs, _all, section.Keys, key, delta)) Refresh();
    }
}
