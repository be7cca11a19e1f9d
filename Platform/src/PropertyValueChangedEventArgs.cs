/*
 * A PropertyChangedEventArgs that also carries the old and new values as objects; ObservableBase
 * builds it before the store, so OldValue keeps the prior value.
 */
namespace Platform
{
    using System.ComponentModel;

    public class PropertyValueChangedEventArgs : PropertyChangedEventArgs
    {
        private object _NewValue;
        private object _OldValue;

        public PropertyValueChangedEventArgs(string name, object oldvalue, object newvalue) : base(name)
        {
            _OldValue = oldvalue;
            _NewValue = newvalue;
        }

        public object NewValue => _NewValue;

        public object OldValue => _OldValue;
    }
}
