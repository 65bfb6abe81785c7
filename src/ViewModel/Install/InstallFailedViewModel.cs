/*
 * Retries a failed install: it shows a fresh install screen first and then starts the install on
 * it in retry mode, so progress appears on the new screen.
 */
using Setup.Utilites;
using Setup.View.Install;

namespace Setup.ViewModel.Install
{
    class InstallFailedViewModel
    {
        public void Retry()
        {
            var installViewModel = new InstallViewModel();
            CacheTool.GetMainWindowViewModel().SwitchView(new InstallView { DataContext = installViewModel });
            installViewModel.Install(true);
        }
    }
}
