/*
 * Adapts delegates to ICommand for WPF bindings. CanExecuteChanged forwards to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute after its own input events rather
 * than when the command raises anything.
 */
using System;
using System.Windows.Input;

namespace ElriZa.Libs
{
    /// <summary>
    /// Команда, выполняющая переданное действие; доступность пересчитывается по CommandManager.RequerySuggested
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // A null action fails here at construction rather than at the first Execute.
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a canExecute delegate the command is always enabled.
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
