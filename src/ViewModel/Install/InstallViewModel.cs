/*
 * Drives the install screen. It shares the parameters of the single install tool, copies the
 * tool's progress events into a bindable Progress value, and runs download-and-install on a worker
 * thread while exposing install state to the buttons.
 */
using Setup.Utilites;
using System.Threading.Tasks;

namespace Setup.ViewModel.Install
{
    class InstallViewModel : ViewModelBase
    {
        private bool isInstalling;
        private double progress;

        public InstallViewModel()
        {
            // Fills in the default folder only when none is set. The parameters live on the shared
            // tool, so a retry keeps a folder chosen earlier.
            if (string.IsNullOrEmpty(InstallParameter.InstallPath))
            {
                InstallParameter.InstallPath = SoftwareConfig.Instance.DefaultInstallPath;
            }
            InstallTool.Instance.EventProgress += p => Progress = p;
        }

        public InstallParameter InstallParameter => InstallTool.Instance.InstallParameter;

        public bool IsInstalling
        {
            get { return isInstalling; }
            private set
            {
                isInstalling = value;
                OnPropertyChanged();
                // Raised here too, because IsNotInstalling is computed and has no setter of its
                // own to notify.
                OnPropertyChanged(nameof(IsNotInstalling));
            }
        }

        public bool IsNotInstalling => !IsInstalling;

        public double Progress
        {
            get { return progress; }
            private set
            {
                progress = value;
                OnPropertyChanged();
            }
        }

        public void Install(bool isRetry)
        {
            // Set before the task starts so that bound controls change state at once; the install
            // itself then runs on a pool thread, off the UI thread.
            IsInstalling = true;
            Task.Run(() => InstallTool.Instance.DownloadInstall(isRetry));
        }

        public void Cancel()
        {
            InstallTool.Instance.CancelInstall();
        }
    }
}
