/* Resources of the styled window; the title-bar icon opens the window's system menu. */
using System.Windows;
using System.Windows.Input;

namespace ElriZa.StyledWindow
{
    public partial class StyledWindowResources : ResourceDictionary
    {
        public StyledWindowResources()
        {
            InitializeComponent();
        }

        private void WindowIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The handler's sender is the element clicked.
            var icon = (FrameworkElement)sender;
            // GetWindow returns null for an element not hosted in a window, in which case the
            // click is left unhandled.
            Window window = Window.GetWindow(icon);

            if (window != null)
            {
                // The click position relative to the icon is converted to screen coordinates so
                // the menu opens at the cursor.
                SystemMenuManager.ShowMenu(window, icon.PointToScreen(e.GetPosition(icon)));
                // Marking the event handled stops the click from being processed further.
                e.Handled = true;
            }
        }
    }
}
