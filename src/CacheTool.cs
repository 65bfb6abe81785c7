/*
 * Hands out one main window view model for the whole process, built on first request. The lock
 * stops two first callers from each building their own, so every screen switches views in the same
 * window.
 */
using Setup.ViewModel;

namespace Setup.Utilites
{
    class CacheTool
    {
        private static MainWindowViewModel mainWindowViewModel;
        private static readonly object _lockInit = new object();

        public static MainWindowViewModel GetMainWindowViewModel()
        {
            lock (_lockInit)
            {
                if (mainWindowViewModel == null)
                {
                    mainWindowViewModel = new MainWindowViewModel();
                }
                return mainWindowViewModel;
            }
        }
    }
}
