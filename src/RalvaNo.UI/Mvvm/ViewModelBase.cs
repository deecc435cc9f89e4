using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalvaNo.UI.Mvvm;

/// <summary>Property change notification for the palette's view models; no WPF type.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises the change only when it differs; true when it changed.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
