/*
 * Hosts a calibration view model. Closing cancels any calibration still running, and the view
 * model is disposed only after the window has closed.
 */
using System.ComponentModel;
using FanTray.App.ViewModels;

namespace FanTray.App.Views;

public partial class CalibrationWindow : System.Windows.Window
{
    public CalibrationWindow()
    {
        InitializeComponent();
        Themes.DarkTitleBar.Apply(this);
    }

    /// <summary>
    /// This is null when DataContext is not a CalibrationViewModel, and then both close hooks do
    /// nothing.
    /// </summary>
    private CalibrationViewModel? Vm => DataContext as CalibrationViewModel;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Anular antes de sair deixa as ventoinhas sob o ciclo normal, nunca presas.
        Vm?.CancelIfRunning();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        Vm?.Dispose();
        base.OnClosed(e);
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
