/*
 * Base for view models: OnPropertyChanged raises PropertyChanged with the given name so that
 * bindings re-read that property, and does nothing while no handler is attached.
 */
using System.ComponentModel;

namespace ConfigApp.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
