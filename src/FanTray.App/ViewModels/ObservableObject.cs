using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FanTray.App.ViewModels;

/// <summary>Base dos view models: <see cref="INotifyPropertyChanged"/> com o <c>Set</c> que só
/// avisa quando o valor muda de fato.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Grava e avisa; false quando o valor já era esse.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The default comparer uses Equals, which is reference identity for classes that don't
        // override it.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // CallerMemberName supplies the calling property's name, so setters pass no name.
        Raise(name!);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
