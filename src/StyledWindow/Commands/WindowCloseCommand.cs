/*
 * Closes the window passed as the command parameter; any other parameter, including null, is
 * ignored. CanExecute is always true and CanExecuteChanged is never raised.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ElriZa.StyledWindow.Commands
{
    public class WindowCloseCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            Window window = parameter as Window;

            if (window != null)
            {
                window.Close();
            }
        }
    }
}
