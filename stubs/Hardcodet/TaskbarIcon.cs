// Stand-in for Hardcodet.Wpf.TaskbarNotification, which no package registry serves: a small adapter
// that hands each call on to the TaskbarIcon of H.NotifyIcon.Wpf. Its calls may come from any
// thread; they run on the thread that made the icon.
using System;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Input;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Icon shown in a balloon tip
    /// </summary>
    public enum BalloonIcon
    {
        Info
    }

    /// <summary>
    /// Notification-area icon with a context menu, a double-click command and balloon tips
    /// </summary>
    public class TaskbarIcon : IDisposable
    {
        private readonly H.NotifyIcon.TaskbarIcon icon;

        public TaskbarIcon()
        {
            icon = new H.NotifyIcon.TaskbarIcon();
            // An icon made in code is not part of any window, so it is created here explicitly.
            icon.ForceCreate(false);
        }

        public Icon Icon
        {
            get => icon.Icon;
            set => Run(() => icon.Icon = value);
        }

        public ContextMenu ContextMenu
        {
            get => icon.ContextMenu;
            set => icon.ContextMenu = value;
        }

        public ICommand DoubleClickCommand
        {
            get => icon.DoubleClickCommand;
            set => icon.DoubleClickCommand = value;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            Run(() => icon.ShowNotification(title, message, NotificationIcon.Info));
        }

        public void CloseBalloon()
        {
            Run(() => icon.ClearNotifications());
        }

        public void Dispose()
        {
            Run(() => icon.Dispose());
        }

        private void Run(Action action)
        {
            if (icon.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                icon.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
