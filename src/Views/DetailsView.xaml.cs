/*
 * Details window code-behind that only loads its markup; everything shown comes from the markup
 * and its bindings.
 */
using ElriZa.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ElriZa.Views
{
    /// <summary>
    /// Interaction logic for DetailsView.xaml
    /// </summary>
    public partial class DetailsView : Window
    {
        public DetailsView()
        {
            InitializeComponent();
        }
    }
}
