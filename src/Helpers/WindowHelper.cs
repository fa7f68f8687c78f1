/*
 * Restores a minimized window, activates it, then through its dispatcher sets Topmost on and, once
 * the application is idle, off again, raising the window without pinning it above others.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ElriZa.Helpers
{
    public class WindowHelper
    {
        public static void ChangeWindowState(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();


            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                window.Topmost = true;

                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    window.Topmost = false;
                }), DispatcherPriority.ApplicationIdle);

                // Send outranks ApplicationIdle, so this runs before the reset queued above, which
                // still leaves Topmost false last.
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    window.Topmost = true;
                }), DispatcherPriority.Send);
            }), DispatcherPriority.ApplicationIdle);
        }
    }
}
