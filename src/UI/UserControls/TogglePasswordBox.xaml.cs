/*
 * A password entry that keeps the real text in a private field and shows the TextBox either that
 * text or an equal-length run of mask characters. Typing, Space, Backspace, Delete and paste are
 * intercepted and applied to the field; a change that bypasses them, such as a cut, is applied from
 * TextChanged, and undo is off, since the box's history holds mask characters. PushPassword then
 * writes the field to the Password property and redraws the box, and the caret index maps
 * one-to-one between mask and password. The isUpdating flag marks these internal writes so the
 * property-changed and TextChanged handlers do not feed them back. An eye toggle in the TextBox's
 * template switches between masked and revealed display.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ElriZa.UI.UserControls
{
    public partial class TogglePasswordBox : UserControl
    {

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register(nameof(Password), typeof(string), typeof(TogglePasswordBox),
                new FrameworkPropertyMetadata(string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnPasswordPropertyChanged));

        /// <summary>
        /// The real password; the TextBox text equals it only while revealed.
        /// </summary>
        private string password = string.Empty;
        /// <summary>
        /// True while this control itself writes the Password property or the TextBox text.
        /// </summary>
        private bool isUpdating;
        private bool isRevealed;
        private ToggleButton eyeToggle;

        public TogglePasswordBox()
        {
            InitializeComponent();

            PART_TextBox.Loaded += OnTextBoxLoaded;
            PART_TextBox.TextChanged += OnTextChanged;
            PART_TextBox.PreviewKeyDown += OnPreviewKeyDown;
            PART_TextBox.PreviewTextInput += OnPreviewTextInput;

            DataObject.AddPastingHandler(PART_TextBox, OnPasting);
        }

        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        private static void OnPasswordPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TogglePasswordBox control = (TogglePasswordBox)d;

            // Changes this control made itself are already in the field and on screen.
            if (control.isUpdating)
            {
                return;
            }

            control.password = e.NewValue as string ?? string.Empty;
            // A value set from outside replaces the whole password, so the caret goes to the end.
            control.RenderDisplay(preserveCaret: false);
        }

        private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            // The toggle lives inside the TextBox's template. A box in a collapsed panel is never
            // measured, so its template is applied here first; without it the box stays masked.
            PART_TextBox.ApplyTemplate();
            eyeToggle = FindVisualChild<ToggleButton>(PART_TextBox, "PART_EyeToggle");

            if (eyeToggle != null)
            {
                eyeToggle.Checked += (s, _) =>
                {
                    isRevealed = true;
                    RenderDisplay(preserveCaret: true);
                };
                eyeToggle.Unchecked += (s, _) =>
                {
                    isRevealed = false;
                    RenderDisplay(preserveCaret: true);
                };
            }

            RenderDisplay(preserveCaret: false);
        }

        /// <summary>Обрабатывает ввод с любой раскладки и IME-композицию.</summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = true;
            InsertText(e.Text);
        }

        /// <summary>Управляющие клавиши: запрет перевода строки, Space, Backspace, Delete.</summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox box = PART_TextBox;

            switch (e.Key)
            {
                // Enter is swallowed so the password never holds a line break.
                case Key.Return:
                    e.Handled = true;
                    break;

                case Key.Space:
                    e.Handled = true;
                    InsertText(" ");
                    break;

                case Key.Back:
                    e.Handled = true;
                    if (box.SelectionLength > 0)
                    {
                        DeleteSelection();
                        break;
                    }

                    if (box.CaretIndex <= 0)
                    {
                        break;
                    }

                    // Example: password abc with the caret at 2 removes index 1, giving ac with
                    // the caret at 1.
                    int removeAt = box.CaretIndex - 1;
                    password = password.Remove(removeAt, 1);
                    PushPassword(removeAt);
                    break;

                case Key.Delete:
                    e.Handled = true;
                    if (box.SelectionLength > 0)
                    {
                        DeleteSelection();
                        break;
                    }

                    // At the end of the password Delete has nothing to remove and does nothing.
                    if (box.CaretIndex < password.Length)
                    {
                        password = password.Remove(box.CaretIndex, 1);
                        PushPassword(box.CaretIndex);
                    }

                    break;
            }
        }

        /// <summary>
        /// Вставки через Ctrl+V, правый клик и прочие пути мимо KeyDown/TextInput.
        /// </summary>
        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var raw = e.DataObject.GetData(typeof(string)) as string;
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }

            // The built-in paste is cancelled and the text goes through InsertText, so raw
            // characters never land in the masked box.
            e.CancelCommand();
            InsertText(raw);
        }

        private void InsertText(string text)
        {
            TextBox box = PART_TextBox;
            int start = box.SelectionStart;
            int length = box.SelectionLength;

            if (length > 0)
            {
                password = password.Remove(start, length);
            }

            // Clamping keeps the index valid if the selection reached past the password. Example:
            // abcd with a selection at 1 of length 2 and typed X gives ad, then aXd with the caret
            // at 2.
            int insertAt = System.Math.Min(start, password.Length);
            password = password.Insert(insertAt, text);
            PushPassword(insertAt + text.Length);
        }

        private void DeleteSelection()
        {
            TextBox box = PART_TextBox;
            int start = box.SelectionStart;
            int length = box.SelectionLength;

            // A selection reaching beyond the password leaves it unchanged.
            if (length == 0 || start + length > password.Length)
            {
                return;
            }

            password = password.Remove(start, length);
            PushPassword(start);
        }

        private void PushPassword(int caretIndex)
        {
            isUpdating = true;
            try
            {
                // SetCurrentValue changes the value without removing a binding on Password, so the
                // two-way binding still carries it to the source.
                SetCurrentValue(PasswordProperty, password);
                RenderDisplay(preserveCaret: false);

                // The redraw put the caret at the end; it is then moved to the edit point, clamped
                // to the new text length.
                int position = System.Math.Min(caretIndex, PART_TextBox.Text.Length);
                PART_TextBox.CaretIndex = position;
            }
            finally
            {
                isUpdating = false;
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only changes this control did not make are taken. While masked, the box holds mask
            // characters: each change (a cut, say) is applied to the password at the same place,
            // with any text it added, and the mask is redrawn.
            if (isUpdating)
            {
                return;
            }

            if (!isRevealed)
            {
                foreach (TextChange change in e.Changes)
                {
                    password = password.Remove(change.Offset, change.RemovedLength)
                        .Insert(change.Offset, PART_TextBox.Text.Substring(change.Offset, change.AddedLength));
                }

                PushPassword(PART_TextBox.CaretIndex);
                return;
            }

            isUpdating = true;
            try
            {
                password = PART_TextBox.Text;
                SetCurrentValue(PasswordProperty, password);
            }
            finally
            {
                isUpdating = false;
            }
        }

        private void RenderDisplay(bool preserveCaret)
        {
            isUpdating = true;
            try
            {
                int caret = PART_TextBox.CaretIndex;
                // The mask has the same length as the password, so caret and selection positions
                // mean the same in both views.
                PART_TextBox.Text = isRevealed ? password : new string('●', password.Length);
                int length = PART_TextBox.Text.Length;
                // With preserveCaret the old caret is kept but clamped, as when toggling reveal;
                // otherwise it moves to the end.
                PART_TextBox.CaretIndex = preserveCaret ? System.Math.Min(caret, length) : length;
            }
            finally
            {
                isUpdating = false;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T whose Name matches, or
        /// any T when name is null, and null when none is found.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent, string name = null) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typed && (name == null || (child is FrameworkElement fe && fe.Name == name)))
                {
                    return typed;
                }

                T found = FindVisualChild<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
