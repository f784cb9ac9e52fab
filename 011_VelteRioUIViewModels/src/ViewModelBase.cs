using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// Minimal MVVM base. No framework dependency: change a property, raise a
/// notification, and every binding above it updates.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <summary>
    /// Subscribers are invoked on whatever thread sets the property.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, so repeated assignments do not cause redundant binding
        // updates.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        // The return value lets callers run side effects only on a real change.
        return true;
    }
}

/// <summary>
/// Command whose enabled state is re-queried when the owning ViewModel
/// calls <see cref="Refresh"/>.
/// </summary>
public sealed class RelayCommand(Action<object?> run, Func<object?, bool>? can = null) : ICommand
{
    private readonly Action<object?> run = run;
    private readonly Func<object?, bool>? can = can;

    /// <summary>For commands that take no parameter.</summary>
    public RelayCommand(Action run, Func<bool>? can = null) : this(_ => run(), can is null ? null : _ => can()) { }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => can?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => run(parameter);

    /// <summary>
    /// The enabled state is never re-queried automatically; owners must call this whenever a
    /// predicate input changes.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
