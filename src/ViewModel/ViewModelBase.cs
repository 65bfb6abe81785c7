/*
 * Base for view models that raises PropertyChanged. The compiler supplies the caller's member
 * name, so a Progress setter notifies "Progress" without spelling it out.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Setup.ViewModel
{
    class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
