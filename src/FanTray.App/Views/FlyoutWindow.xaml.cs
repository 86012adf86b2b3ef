using System.Windows;

namespace FanTray.App.Views;

/// <summary>
/// O flyout da bandeja: janela sem borda no canto da área de trabalho, que some ao perder o foco
/// (salvo com <see cref="StayOpen"/>). <see cref="RecentlyHidden"/> segura o clique no ícone que
/// acabou de escondê-la, para ele não reabri-la na hora.
/// </summary>
public partial class FlyoutWindow : Window
{
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);
    private DateTime _hiddenAt;

    public FlyoutWindow() => InitializeComponent();

    public bool StayOpen { get; set; }

    /// <summary>
    /// _hiddenAt starts at its default, so this is false until the first hide.
    /// </summary>
    public bool RecentlyHidden => DateTime.UtcNow - _hiddenAt < Debounce;

    public void ShowFlyout()
    {
        Show();
        // Forces layout after Show so ActualWidth and ActualHeight hold real sizes before the
        // window is positioned.
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        // Keeps a 12 px margin from the bottom-right of the work area, which excludes the taskbar.
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
        Activate();
    }

    public void HideFlyout()
    {
        if (!IsVisible) return;
        Hide();
        // Stamped only on a real hide, so RecentlyHidden holds for 400 ms after it.
        _hiddenAt = DateTime.UtcNow;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        if (!StayOpen) HideFlyout();
    }
}
