/*
 * Adapts two delegates to ICommand: Execute runs the action, and CanExecute calls the predicate or
 * returns true when none was given. CanExecuteChanged fires only when RaiseCanExecuteChanged is
 * called by hand.
 */
using System;
using System.Windows.Input;

namespace UniversalFanControl.Lib.Generic.Utils;

public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Predicate<object> _canExecute;

    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
    {
        // A null action is refused at construction, so Execute never runs a null delegate.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
    public void Execute(object parameter) => _execute(parameter);

    public event EventHandler CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
