/*
 * The base of the window's models: raises PropertyChanged for one property, or with no name for
 * all of them at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CylaVik;

public abstract class Model : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>An empty name tells every binding of this model to read it again.</summary>
    protected void Notify(string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            Notify(name);
        }
    }
}
