/*
 * One row of the Customize list. It pairs a key with its label and a visibility flag, and hands
 * visibility changes and up/down moves to the owning CustomizeViewModel, which edits the
 * preferences.
 */
using System.Windows.Input;
using FanTray.Core.Tray;

namespace FanTray.App.ViewModels;

/// <summary>Uma chave do painel com o "visível" e a ordem.</summary>
public sealed class CardOptionViewModel : ObservableObject
{
    private readonly CustomizeViewModel _owner;
    private bool _visible;

    public CardOptionViewModel(string key, string label, bool visible, CustomizeViewModel owner)
    {
        _owner = owner;
        Key = key;
        Label = label;
        _visible = visible;
        // Up passes -1 and Down +1 together with the captured key. The owner then finds the key's
        // section and moves it there.
        UpCommand = new RelayCommand(_ => _owner.Move(key, -1));
        DownCommand = new RelayCommand(_ => _owner.Move(key, 1));
    }

    public string Key { get; }
    public string Label { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }

    public bool IsVisible
    {
        get => _visible;
        set
        {
            // The owner's preferences are updated only when Set reports a real change.
            if (!Set(ref _visible, value)) return;
            _owner.SetVisible(Key, value);
        }
    }
}
