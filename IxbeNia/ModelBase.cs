/*
 * Base class for bindable models. Its ref setter stores the value and then raises PropertyChanged,
 * every time, using the caller's property name supplied by CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxbeNia
{
    public class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void OnPropertyChanged<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            storage = value;
            OnPropertyChanged(propertyName);
        }
    }
}
