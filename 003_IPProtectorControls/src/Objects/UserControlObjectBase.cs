/*
 * Base for bindable objects: a subclass calls OnPropertyChanged with a property's name after
 * changing it, and bound views then read that property again.
 */
using System.ComponentModel;

namespace IPProtectorControls.Objects
{
    public abstract class UserControlObjectBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the event to a local first keeps the null check and the call on the same
            // handler list.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
