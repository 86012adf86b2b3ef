/*
 * Code-behind for the panel window. It builds popup menus on each click from PanelViewModel data
 * (mode choices and running programs), keeps the history view's IsActive flag tied to its tab
 * being visible and selected, records keyboard shortcuts as text, and opens hyperlinks through the
 * shell. Every handler that needs the view model returns without doing anything when DataContext
 * is not a PanelViewModel.
 */
using System.Windows;
using System.Windows.Controls;

using FanTray.App.Themes;
using FanTray.App.ViewModels;

namespace FanTray.App.Views;

public partial class PanelWindow : Window
{
    public PanelWindow() { InitializeComponent(); DarkTitleBar.Apply(this); }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PanelViewModel vm)
            return;

        // The menu is rebuilt on every click, so the check marks and bold weight follow the mode
        // that is active right now.
        var menu = new ContextMenu { PlacementTarget = ModeButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        foreach (var (id, name, swatch, isActive) in vm.ModeChoices())
        {
            var item = new MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = isActive,
                Icon = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = swatch },
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
            };
            // Each handler captures its own `id` from the deconstructed tuple and awaits the mode
            // switch.
            item.Click += async (_, _) => await vm.SelectModeAsync(id);
            menu.Items.Add(item);
        }

        // With no mode choices, no menu opens.
        if (menu.Items.Count > 0)
            menu.IsOpen = true;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs. Checking
        // OriginalSource ignores events that do not come from a TabControl.
        if (e.OriginalSource is not TabControl tabs)
            return;
        if (DataContext is PanelViewModel vm)
            vm.History.IsActive = IsVisible && tabs.SelectedItem == HistoryTab;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing always clears the flag, whichever tab was selected.
        if (DataContext is PanelViewModel vm)
            vm.History.IsActive = false;
        base.OnClosed(e);
    }

    private void PickProgram_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.DataContext is not ProcessRuleRow row ||
            DataContext is not PanelViewModel vm)
            return;

        // The refresh command is executed before RunningPrograms is read, so the menu is built
        // after a refresh has been requested.
        vm.Automation.RefreshProgramsCommand.Execute(null);
        var menu = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 400 };
        foreach (string name in vm.Automation.RunningPrograms)
        {
            var item = new MenuItem { Header = name };
            // Choosing an entry copies that program name into the rule's pattern.
            item.Click += (_, _) => row.Pattern = name;
            menu.Items.Add(item);
        }
        // A disabled placeholder still opens, so an empty list gets visible feedback instead of no
        // popup at all.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Nenhum programa com janela aberta", IsEnabled = false });
        menu.IsOpen = true;
    }

    // shortcut capture: a box that records combos instead of accepting them as text. Tab still
    // moves focus; Backspace or Delete clears; a bare modifier waits for the rest of the combo.
    private void Hotkey_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox box)
            return;

        // Combos that include Alt arrive as Key.System, with the real key in SystemKey. For
        // example, Alt+F has Key System and SystemKey F.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Tab is left unhandled so focus can move on.
        if (key == System.Windows.Input.Key.Tab)
            return;

        // Marking the event handled stops the TextBox from inserting the typed character itself.
        e.Handled = true;
        if (key is System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete)
        {
            box.Text = "";
            return;
        }
        // A modifier on its own leaves the current text unchanged until a non-modifier key
        // arrives.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
            or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
            return;

        var parts = new List<string>();
        // Modifiers are always written in the order Ctrl, Alt, Shift, Win, whatever order they
        // were pressed in. Shift+Ctrl+S becomes "Ctrl+Shift+S".
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)
            || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LWin)
            || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RWin)) parts.Add("Win");
        // Key.D0-D9's string is "D0"/"D1"; the top-row digits are written as "0"…"9" instead
        parts.Add(key is >= System.Windows.Input.Key.D0 and <= System.Windows.Input.Key.D9
            ? (key - System.Windows.Input.Key.D0).ToString()
            : key.ToString());
        // For example, Ctrl+Alt+D5 becomes "Ctrl+Alt+5". The caret is moved to the end of the new
        // text.
        box.Text = string.Join('+', parts);
        box.CaretIndex = box.Text.Length;
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The URI goes to the shell's default handler, and marking the event handled stops the
        // Hyperlink from navigating on its own.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
