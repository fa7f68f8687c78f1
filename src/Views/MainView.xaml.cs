/*
 * Keeps the main window's price box to a non-negative amount with at most two fractional digits,
 * using the ru-RU decimal separator. The preview handler builds the text that each input would
 * produce from the current text and selection, and rejects the input before it lands;
 * IsLeadingZeroViolation judges the integer part. A lone "0" is a draft that the first digit
 * replaces, paste is disabled so typing is the only way in, and closing always asks whether to
 * exit.
 */
using ElriZa.Helpers;
using ElriZa.Messages;
using System;
using System.Windows;
using System.Windows.Controls;
using ElriZa.ViewModels;
using System.ComponentModel;
using System.Windows.Input;
using System.Globalization;

namespace ElriZa.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        // Культура, из которой берётся разделитель дробной части суммы
        private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Only the first character of the separator string is used, and both the input handler and
        /// IsLeadingZeroViolation compare against it.
        /// </summary>
        private static readonly char DecimalSeparator = RuCulture.NumberFormat.NumberDecimalSeparator[0];

        public MainView()
        {
            InitializeComponent();
            Closing += OnWindowClosing;

            App.MessageHub.Subscribe((TrayShowMainClickMessage message) =>
            {
                WindowHelper.ChangeWindowState(this);
            });
        }

        /// <summary>
        /// Unlike the sign-in window, closing here always asks. Yes publishes AppExitMessage, and
        /// No, the default, cancels the close.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if ((MessageBox.Show("Выйти из программы?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes))
            {
                App.MessageHub.Publish(new AppExitMessage(this));
            }
            else
            {
                e.Cancel = true;
            }
        }

        // ---------- Ввод суммы в формате ввода цен: ограничения набора ----------

        // Разрешён только ввод цифр и DecimalSeparator; дробная часть — до 2 знаков.
        // Имя обработчика сохранено намеренно: на него ссылается разметка
        private void PriceTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = (TextBox)sender;
            var currentText = textBox.Text ?? string.Empty;

            // На пустом поле «0» считается черновиком: первая цифра её просто заменяет
            if (currentText == "0" &&
                textBox.SelectionLength == 0 &&
                e.Text.Length == 1 &&
                char.IsDigit(e.Text[0]))
            {
                // The zero-selection test leaves a selected "0" to the normal path. With the caret
                // after "0", typing 7 gives "7" instead of "07".
                textBox.Text = e.Text;
                textBox.CaretIndex = textBox.Text.Length;
                e.Handled = true;
                return;
            }

            // Итоговый текст поля с учётом вставляемого символа
            var selStart = textBox.SelectionStart;
            var selEnd = selStart + textBox.SelectionLength;
            // Example: with text "125", selection start 1 and length 1, typing "9" projects "1" +
            // "9" + "5" = "195".
            var projectedText = currentText.Substring(0, selStart) + e.Text + currentText.Substring(selEnd);

            // e.Text may hold several characters. Each digit re-checks the whole projected text,
            // and one rejected character blocks the entire input.
            foreach (var ch in e.Text)
            {
                if (char.IsDigit(ch))
                {
                    // Целая часть не начинается на «0» ни из-за клавиатуры, ни через вставку
                    if (IsLeadingZeroViolation(projectedText))
                    {
                        e.Handled = true;
                        return;
                    }

                    // Не больше двух знаков после разделителя
                    var sepIdx = projectedText.IndexOf(DecimalSeparator);
                    if (sepIdx >= 0)
                    {
                        var fractionDigits = 0;
                        // Example: if two fractional digits are already present and one more is
                        // typed after them, the count is three, so the input is rejected.
                        for (var k = sepIdx + 1; k < projectedText.Length; k++)
                        {
                            if (char.IsDigit(projectedText[k]))
                            {
                                fractionDigits++;
                            }
                        }

                        if (fractionDigits > 2)
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                }
                else if (ch == DecimalSeparator)
                {
                    // Разделитель допускается один раз и не перед тремя и более цифрами: из «12345»
                    // не получится «12,345»
                    if (currentText.IndexOf(DecimalSeparator) >= 0 || projectedText.Length - projectedText.IndexOf(DecimalSeparator) - 1 > 2)
                    {
                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    // Любой другой символ (буквы, другие знаки препинания) запрещён
                    e.Handled = true;
                    return;
                }
            }
        }

        // Целая часть не должна начинаться на «0»: «0» — единственный допустимый вид, и только
        // в черновике; «00» и «007» запрещены
        private static bool IsLeadingZeroViolation(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Ищем первый ненулевой символ до разделителя
            var sepIdx = text.IndexOf(DecimalSeparator);
            var intEnd = sepIdx >= 0 ? sepIdx : text.Length;
            var firstNonZero = -1;
            for (var i = 0; i < intEnd; i++)
            {
                if (text[i] != '0')
                {
                    firstNonZero = i;
                    break;
                }
            }

            // The integer part is empty or all zeros. "0" + separator + "5" has intEnd 1 and
            // passes, "00" has intEnd 2 and fails, and a leading separator gives intEnd 0 and
            // passes.
            if (firstNonZero == -1)
            {
                return intEnd > 1; // ввести «0» на пустом поле можно, «00» и выше — нет
            }

            // Example: "007" finds its first non-zero at index 2 and fails, while "70" finds it at
            // 0 and passes.
            return firstNonZero > 0; // ноль перед значащей цифрой — нарушение
        }

        // При фокусе — выделяем всё, чтобы набор сразу заменил стартовый «0»
        private void PriceTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        // Вставка из буфера обмена отключена
        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Marking the event handled stops routing, so no outer binding can enable paste again;
            // pasted text would not pass through PreviewTextInput.
            e.CanExecute = false;
            e.Handled = true;
        }
    }
}
