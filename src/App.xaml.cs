/*
 * Shows the setup window. A first argument of exactly "uninstall" (case-sensitive) puts the
 * uninstall screen into the shared main window view model, and anything else puts in the install
 * screen. The window is created only after that, with the model as its data context.
 */
using Setup.Utilites;
using Setup.View.Install;
using Setup.View.Uninstall;
using Setup.ViewModel.Install;
using Setup.ViewModel.Uninstall;
using System.Windows;

namespace Setup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var mainWindowViewModel = CacheTool.GetMainWindowViewModel();
            if (e.Args.Length > 0 && e.Args[0] == "uninstall")
            {
                mainWindowViewModel.SwitchView(new UninstallView { DataContext = new UninstallViewModel() });
            }
            else
            {
                mainWindowViewModel.SwitchView(new InstallView { DataContext = new InstallViewModel() });
            }
            MainWindow = new MainWindow { DataContext = mainWindowViewModel };
            MainWindow.Show();
        }
    }
}
