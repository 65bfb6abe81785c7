/*
 * Code-behind for the uninstall screen; its button starts removal through the UninstallViewModel
 * that is its data context.
 */
using Setup.ViewModel.Uninstall;
using System.Windows;
using System.Windows.Controls;

namespace Setup.View.Uninstall
{
    public partial class UninstallView : UserControl
    {
        public UninstallView()
        {
            InitializeComponent();
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            ((UninstallViewModel)DataContext).Uninstall();
        }
    }
}
