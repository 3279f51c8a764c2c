/*
 * Base for bindable models: subclasses call NotifyPropertyChanged with a property's name after
 * setting it.
 */
using System.ComponentModel;

namespace IxbeTor.Model
{
    /// <summary>
    /// Raises PropertyChanged for the bindings of the pages.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Read once into a local, so an unsubscribe between the check and the call cannot make
            // it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
