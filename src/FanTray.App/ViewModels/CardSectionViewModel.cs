using System.Collections.ObjectModel;

namespace FanTray.App.ViewModels;

/// <summary>Um grupo da lista do "Personalizar": o título e as chaves.</summary>
public sealed class CardSectionViewModel : ObservableObject
{
    public CardSectionViewModel(string title, IReadOnlyList<string> keys)
    {
        Title = title;
        Keys = keys;
    }

    public string Title { get; }

    /// <summary>Essas chaves movem entre si e não atravessam para o outro
    /// grupo.</summary>
    public IReadOnlyList<string> Keys { get; }
    /// <summary>
    /// Starts empty; nothing in this class fills it or keeps it in step with Keys.
    /// </summary>
    public ObservableCollection<CardOptionViewModel> Items { get; } = new();
}
