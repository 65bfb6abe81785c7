/*
 * Code-behind for the install screen; it forwards button clicks to the InstallViewModel set as its
 * data context.
 */
using Setup.ViewModel.Install;
using System.Windows;
using System.Windows.Controls;

namespace Setup.View.Install
{
    public partial class InstallView : UserControl
    {
        public InstallView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes false because a click here is a first attempt; only the failure screen's retry
        /// passes true.
        /// </summary>
        private void Install_Click(object sender, RoutedEventArgs e)
        {
            ((InstallViewModel)DataContext).Install(false);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ((InstallViewModel)DataContext).Cancel();
        }
    }
}
