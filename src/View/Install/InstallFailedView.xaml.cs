/*
 * Code-behind for the failure screen; its Retry button hands off to the InstallFailedViewModel set
 * as its data context.
 */
using Setup.ViewModel.Install;
using System.Windows;
using System.Windows.Controls;

namespace Setup.View.Install
{
    public partial class InstallFailedView : UserControl
    {
        public InstallFailedView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Throws if DataContext is not an InstallFailedViewModel.
        /// </summary>
        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            ((InstallFailedViewModel)DataContext).Retry();
        }
    }
}
