/*
 * Settings window code-behind for the cash-register connection. It keeps the port box to digits in
 * the range 1–65535 and the IP box to digits and dots that FieldValidator accepts, checking each
 * keystroke against the text it would produce. Paste is disabled so these checks see all input.
 * Closing drops the COM connection through the view model and announces the close on
 * App.MessageHub, and the continue button flips the view model's testing mode.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElriZa.Helpers;
using ElriZa.Messages;
using ElriZa.ViewModels;
using System.ComponentModel;
using System.Globalization;

namespace ElriZa.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : Window
    {
        private const int MinPortValue = 1;
        private const int MaxPortValue = 65535;
        private const int MaxPortLength = 5;
        /// <summary>
        /// Set while the handler rewrites the port text itself, so the TextChanged raised by that
        /// rewrite returns early instead of running the checks again.
        /// </summary>
        private bool _isInternalChange;
        
        public SettingsView()
        {
            InitializeComponent();
            Closing += OnWindowClosing;

            var trayClickToken = App.MessageHub.Subscribe((TrayShowMainClickMessage message) =>
            {
                WindowHelper.ChangeWindowState(this);
            });
            Closed += (sender, e) => App.MessageHub.Unsubscribe<TrayShowMainClickMessage>(trayClickToken);
        }

        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // При закрытии параметров — освобождаем COM-подключение
            (DataContext as SettingsViewModel).DropComDeviceConnection();
            App.MessageHub.Publish(new ViewCloseMessage(this, typeof(SettingsView)));
        }

        // Только цифры
        private void OnPortTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        // Порт: не больше 5 знаков; значение вне диапазона исправляется сразу, при вводе
        private void OnPortTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInternalChange) return;

            var textBox = sender as TextBox;
            if (textBox == null) return;

            // The text is trimmed to five characters first, so the range check sees at most five
            // digits; for example, "123456" becomes "12345".
            if (textBox.Text.Length > MaxPortLength)
            {
                _isInternalChange = true;
                textBox.Text = textBox.Text.Substring(0, MaxPortLength);
                textBox.CaretIndex = MaxPortLength;
                _isInternalChange = false;
            }

            // Out-of-range values snap to the nearest bound: "0" becomes "1" and "70000" becomes
            // "65535". Empty text fails to parse and is left as it is.
            if (int.TryParse(textBox.Text, out var port) && (port < MinPortValue || port > MaxPortValue))
            {
                var fixedPort = port < MinPortValue ? MinPortValue : MaxPortValue;
                _isInternalChange = true;
                textBox.Text = fixedPort.ToString(CultureInfo.InvariantCulture);
                textBox.CaretIndex = textBox.Text.Length;
                _isInternalChange = false;
            }
        }

        /// <summary>
        /// Each click flips IsTestingMode, so a second click returns to the previous mode.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (SettingsViewModel)DataContext;
            viewModel.IsTestingMode = !viewModel.IsTestingMode;
        }

        /// <summary>
        /// Блокирует вставку в форме
        /// </summary>
        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;
        }

        // Адрес: только цифры и точки, каждый октет не больше 255
        private void TSPIoTIpAddressPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = (TextBox)sender;

            if (!Regex.IsMatch(e.Text, @"^[\d\.]+$"))
            {
                e.Handled = true;
                return;
            }

            // Inserts the typed text at the caret, then removes the selected characters, which now
            // sit just after it. Example: "192.168" with "168" selected (start 4, length 3) and
            // "1" typed gives "192.1168", then "192.1".
            var projected = textBox.Text
                .Insert(textBox.SelectionStart, e.Text)
                .Remove(textBox.SelectionStart + e.Text.Length, textBox.SelectionLength);

            if (!FieldValidator.PartialIpRegex.IsMatch(projected) || !FieldValidator.IsEachOctetValid(projected))
                e.Handled = true;
        }

        private void TSPIoTIpAddressLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;

            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                return;
            }
        }
    }
}
