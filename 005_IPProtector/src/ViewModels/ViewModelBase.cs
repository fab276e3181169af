/*
 * Base for view models that raise PropertyChanged by property name. Nothing is raised while no
 * handler is attached.
 */
using System.ComponentModel;
using System.Reflection;

namespace IPProtector.ViewModels
{
    [Obfuscation(Exclude = true)]
    abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
