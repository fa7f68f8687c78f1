/*
 * Sign-in window whose close request depends on sign-in state. When App.Settings reports
 * authorization and a current cashier is set, closing only announces itself on App.MessageHub;
 * otherwise the cashier is asked whether to exit the program. A tray click message restores the
 * window through WindowHelper until it closes, and hyperlinks open outside the window.
 */
using System.Windows;
using System.ComponentModel;
using ElriZa.Helpers;
using ElriZa.Messages;
using System.Windows.Navigation;
using System.Diagnostics;

namespace ElriZa.Views
{
    /// <summary>
    /// Interaction logic for AuthorizationView.xaml
    /// </summary>
    public partial class AuthorizationView : Window
    {
        public AuthorizationView()
        {
            this.InitializeComponent();
            base.Closing += ((object sender, CancelEventArgs e) =>
            {
                if (App.Settings.IsAuthorized && App.CurrentCashier != null)
                {
                    // После успешной авторизации события не нужны - все уже настроено
                    App.MessageHub.Publish(new ViewCloseMessage(this, typeof(AuthorizationView)));

                    return;
                }

                // No is the default button. Yes publishes AppExitMessage and lets the close go
                // ahead, while No cancels it so the window stays open.
                if ((MessageBox.Show("Выйти из программы?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes))
                {
                    App.MessageHub.Publish(new AppExitMessage(this));
                }
                else
                {
                    e.Cancel = true;
                }
            });

            var trayClickToken = App.MessageHub.Subscribe((TrayShowMainClickMessage message) =>
            {
                WindowHelper.ChangeWindowState(this);
            });
            Closed += (sender, e) => App.MessageHub.Unsubscribe<TrayShowMainClickMessage>(trayClickToken);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
