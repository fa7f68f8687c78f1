/*
 * Minimizes the window passed as the command parameter and ignores any other parameter; CanExecute
 * always returns true, so the command is never disabled.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ElriZa.StyledWindow.Commands
{
    public class WindowMinimizeCommand : ICommand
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
                window.WindowState = WindowState.Minimized;
            }
        }
    }
}
