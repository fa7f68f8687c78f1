/*
 * Toggles the window passed as the command parameter between maximized and normal: a maximized
 * window is restored, while a normal or minimized one is maximized. Non-window parameters are
 * ignored, and CanExecute is always true.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ElriZa.StyledWindow.Commands
{
    public class WindowMaximizeCommand : ICommand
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
                if (window.WindowState == WindowState.Maximized)
                {
                    window.WindowState = WindowState.Normal;
                }
                else
                {
                    window.WindowState = WindowState.Maximized;
                }
            }
        }
    }
}
