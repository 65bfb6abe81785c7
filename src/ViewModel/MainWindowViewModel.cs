/*
 * Holds the screen shown in the main window. SwitchView is the only way to change it, and it
 * raises a change notice so the bound content updates.
 */
namespace Setup.ViewModel
{
    class MainWindowViewModel : ViewModelBase
    {
        private object currentView;

        public object CurrentView
        {
            get { return currentView; }
            private set
            {
                currentView = value;
                OnPropertyChanged();
            }
        }

        public void SwitchView(object view)
        {
            CurrentView = view;
        }
    }
}
