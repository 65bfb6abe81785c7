/*
 * Drives the uninstall screen. It copies the uninstall tool's progress and log events into
 * bindable values, runs the removal on a pool thread, and then closes the main window.
 */
using Setup.Utilites;
using System.Threading.Tasks;
using System.Windows;

namespace Setup.ViewModel.Uninstall
{
    class UninstallViewModel : ViewModelBase
    {
        private bool isUninstalling;
        private double progress;
        private string message;

        public UninstallViewModel()
        {
            UninstallTool.Instance.EventProgress += p => Progress = p;
            UninstallTool.Instance.EventLog += p => Message = p;
        }

        public bool IsNotUninstalling => !isUninstalling;

        public double Progress
        {
            get { return progress; }
            private set
            {
                progress = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get { return message; }
            private set
            {
                message = value;
                OnPropertyChanged();
            }
        }

        public void Uninstall()
        {
            isUninstalling = true;
            // IsNotUninstalling is computed from the field, so its change has to be raised by
            // hand.
            OnPropertyChanged(nameof(IsNotUninstalling));
            Task.Run(() =>
            {
                UninstallTool.Instance.Uninstall(false);
                // A window must be closed on the UI thread, so the close goes through the
                // dispatcher once the blocking Uninstall call returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.MainWindow.Close();
                });
            });
        }
    }
}
