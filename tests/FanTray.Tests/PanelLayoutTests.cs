/*
 * Checks PanelLayout.Move and Order on four cards where only CPU and GPU form the temperatures
 * section. Move records its swaps in PanelPreferences, and Order applies them to the full card
 * list.
 */
using FanTray.Core.Model;
using FanTray.Core.Tray;

namespace FanTray.Tests;

public class PanelLayoutTests
{
    [Fact]
    public void Move_swaps_within_its_section_and_refuses_at_the_section_end()
    {
        string[] all = [PanelCards.Cpu, PanelCards.Gpu, PanelCards.Group("radiator"), PanelCards.Alerts];
        string[] temperatures = [PanelCards.Cpu, PanelCards.Gpu];
        var prefs = new PanelPreferences();

        // -1 moves GPU up one place inside its section, swapping it with CPU.
        Assert.True(PanelLayout.Move(prefs, all, temperatures, PanelCards.Gpu, -1));
        string[] moved = [PanelCards.Gpu, PanelCards.Cpu, PanelCards.Group("radiator"), PanelCards.Alerts];
        Assert.Equal(moved, PanelLayout.Order(all, prefs));

        // CPU is now last of the temperatures: the group card below it belongs to another section.
        Assert.False(PanelLayout.Move(prefs, all, temperatures, PanelCards.Cpu, +1));
        // GPU is now first in its section, so moving it up is refused and the order stays as after
        // the first move.
        Assert.False(PanelLayout.Move(prefs, all, temperatures, PanelCards.Gpu, -1));
        Assert.Equal(moved, PanelLayout.Order(all, prefs));
    }
}
