/*
 * Owns the notification-area icon and links it to App.MessageHub in both directions.
 * Double-clicking the icon or choosing a menu entry only publishes a message, leaving window and
 * exit handling to subscribers, while incoming messages change the icon or show a notice. The icon
 * depends on two inputs: whether the app is configured, and, once it is, whether the scanner is
 * reported reachable. Disposing through IDisposable removes the icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using ElriZa.Libs;
using ElriZa.Messages;

namespace ElriZa.UI
{
    class Tray : IDisposable
    {
        private TaskbarIcon trayIcon;
        
        void IDisposable.Dispose()
        {
            trayIcon?.Dispose();
        }

        public Tray()
        {
            trayIcon = new TaskbarIcon();

            App.MessageHub.Subscribe<SettingsChangedMessage>(OnAppSettingsChanged);
            App.MessageHub.Subscribe<ComDeviceAvaliabilityMessage>(OnComDeviceAvaliabilityMessage);
            App.MessageHub.Subscribe<TrayShowBalloonMessage>(OnTrayBalloonShowMessage);

            ContextMenu contextMenu = new ContextMenu();
            MenuItem contextMenuItemExitItem = new MenuItem { Header = "Выход" };
            contextMenuItemExitItem.Click += OnContextMenuItemExitClick;
            MenuItem contextMenuItemSettingsItem = new MenuItem { Header = "Настройки" };
            contextMenuItemSettingsItem.Click += OnContextMenuItemShowSettingsClick;

            // Inserting at 0 and then 1 puts Settings above Exit in the menu.
            contextMenu.Items.Insert(0, contextMenuItemSettingsItem);
            contextMenu.Items.Insert(1, contextMenuItemExitItem);

            trayIcon.ContextMenu = contextMenu;
            trayIcon.DoubleClickCommand = new RelayCommand(OnTrayDoubleClick);
            // The starting icon reflects only the configuration state; scanner reachability is
            // applied when the first availability message arrives.
            SetTrayIcon(App.Settings.IsConfigured);
        }

        private void OnTrayDoubleClick(object obj)
        {
            App.MessageHub.Publish<TrayShowMainClickMessage>(new TrayShowMainClickMessage(this));
        }

        private void SetTrayIcon(bool isConfigured, IconType iconType = IconType.Configuration)
        {
            trayIcon.Icon = TrayIconSelector.GetIcon(isConfigured, iconType);
        }

        private void OnContextMenuItemExitClick(object sender, RoutedEventArgs args)
        {
            // The click is marked handled so the routed event goes no further once the exit
            // message is sent.
            args.Handled = true;
            App.MessageHub.Publish<AppExitMessage>(new AppExitMessage(this));
        }

        private void OnContextMenuItemShowSettingsClick(object sender, RoutedEventArgs args)
        {
            args.Handled = true;
            App.MessageHub.Publish<TraySettingsClickMessage>(new TraySettingsClickMessage(this));
            
        }

        private void OnTrayBalloonShowMessage(TrayShowBalloonMessage message)
        {
            ShowBalloon(message.BalloonMessage);
        }

        private void OnAppSettingsChanged(SettingsChangedMessage settingsChangedMessage)
        {
            SetTrayIcon(settingsChangedMessage.IsConfigured);
        }

        private void ShowBalloon(string message)
        {
            trayIcon.ShowBalloonTip("SYRIRIO Сканер маркировки", message, BalloonIcon.Info);

            // The Timer constructor without a state argument passes the timer itself as state,
            // which lets the callback dispose its own timer; a five-second due time with a zero
            // period makes it fire once.
            new Timer(state =>
            { 
                trayIcon.CloseBalloon();
                ((Timer) state)?.Dispose();
            }).Change(TimeSpan.FromSeconds(5), TimeSpan.Zero);
        }
        
        private void OnComDeviceAvaliabilityMessage(ComDeviceAvaliabilityMessage message)
        {
            // Availability reports are dropped while the app is unconfigured, so the
            // not-configured icon stays until a settings change.
            if (App.Settings.IsConfigured)
            {
                SetTrayIcon(message.IsAvaliable, IconType.Availability);
            }
        }
    }

}
