/*
 * Shows the signed-in cashier's name with a logout command, and hides itself when no cashier is
 * set. It reads App.CurrentCashier rather than message contents, so each UserChangeMessage only
 * triggers a re-read. Logging out only publishes a LogoutMessage for other code to act on.
 */
using ElriZa.Messages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ElriZa.Libs;

namespace ElriZa.UI.UserControls
{
    public partial class IconActionButton : UserControl
    {
        /// <summary>
        /// This default text is replaced in the constructor, which always sets CashierName.
        /// </summary>
        public static readonly DependencyProperty CashierNameProperty =
            DependencyProperty.Register(
                nameof(CashierName),
                typeof(string),
                typeof(IconActionButton),
                new PropertyMetadata("Information"));

        public static readonly DependencyProperty LogOutCommandProperty =
            DependencyProperty.Register(
                nameof(LogOutCommand),
                typeof(ICommand),
                typeof(IconActionButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(
                nameof(IsVisible),
                typeof(bool),
                typeof(IconActionButton),
                new PropertyMetadata(true));

        public IconActionButton()
        {
            InitializeComponent();
            App.MessageHub.Subscribe<UserChangeMessage>(OnUserChange);
            // Set as a local value, so the control supplies its own logout action.
            LogOutCommand = new RelayCommand(OnLogOut);
            // Called once with null to set the starting visibility and name before any message
            // arrives; the handler ignores its argument.
            OnUserChange(null);
        }

        private void OnUserChange(UserChangeMessage m)
        {
            if (App.CurrentCashier == null)
            {
                // Hidden rather than Collapsed keeps the control's layout space while no one is
                // signed in.
                Visibility = Visibility.Hidden;
                CashierName = String.Empty;
            }
            else
            {
                Visibility = Visibility.Visible;
                CashierName = App.CurrentCashier.Name;
            }
            
        }
        
        private void OnLogOut(object o)
        {
            App.MessageHub.Publish<LogoutMessage>(new LogoutMessage(this));
        }
        
        public string CashierName
        {
            get { return (string)GetValue(CashierNameProperty); }
            set { SetValue(CashierNameProperty, value); }
        }

        public ICommand LogOutCommand
        {
            get { return (ICommand)GetValue(LogOutCommandProperty); }
            set { SetValue(LogOutCommandProperty, value); }
        }

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }
    }
}
