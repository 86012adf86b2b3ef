/*
 * Panel options: an advanced flag, plus card id lists for hiding cards and ordering them.
 */
using System.Collections.Generic;

namespace FanTray.Core.Model;

public sealed class PanelPreferences
{
    public bool Advanced { get; set; }
    public List<string> HiddenCards { get; set; } = new();
    public List<string> CardOrder { get; set; } = new();
}
