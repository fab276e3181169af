/*
 * Base for objects that raise PropertyChanged. The handler is copied to a local first, so an
 * unsubscribe between the null check and the call cannot make it null.
 */
using System.ComponentModel;

namespace IPProtector.Scanner.Objects
{
    abstract class BaseObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
