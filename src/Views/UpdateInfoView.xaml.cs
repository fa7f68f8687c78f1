/*
 * Update-notes window code-behind that only loads its markup; its content comes from the markup
 * and its bindings.
 */
using System.Windows;

namespace ElriZa.Views
{
    /// <summary>
    /// Interaction logic for UpdateInfoView.xaml
    /// </summary>
    public partial class UpdateInfoView : Window
    {
        public UpdateInfoView()
        {
            InitializeComponent();
        }
    }
}
