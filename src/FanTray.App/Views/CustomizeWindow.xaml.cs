using System.Windows;
using FanTray.App.ViewModels;
using FanTray.Core.Model;

namespace FanTray.App.Views;

/// <summary>"Personalizar": o que aparece no painel e em que ordem. Salvar grava pelo serviço e
/// fecha; um erro fica na janela.</summary>
public partial class CustomizeWindow : Window
{
    private readonly CustomizeViewModel _vm;
    private readonly Func<PanelPreferences, Task<string?>> _save;

    public CustomizeWindow(CustomizeViewModel vm, Func<PanelPreferences, Task<string?>> save)
    {
        InitializeComponent();
        Themes.DarkTitleBar.Apply(this);
        _vm = vm;
        _save = save;
        DataContext = vm;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the window blocks a second click while the save runs. It is re-enabled before
        // the error is shown so the user can retry.
        IsEnabled = false;
        var error = await _save(_vm.Result);
        IsEnabled = true;
        ErrorText.Text = error ?? "";
        // A null result means success. Setting DialogResult closes the window.
        if (error is null) DialogResult = true;
    }
}
