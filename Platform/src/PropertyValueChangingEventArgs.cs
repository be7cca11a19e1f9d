/*
 * A PropertyChangingEventArgs extended with old and new values, so PropertyChanging handlers can
 * see the incoming value before ObservableBase stores it.
 */
namespace Platform
{
    using System.ComponentModel;

    public class PropertyValueChangingEventArgs : PropertyChangingEventArgs
    {
        private object _NewValue;
        private object _OldValue;

        public PropertyValueChangingEventArgs(string name, object oldvalue, object newvalue) : base(name)
        {
            _OldValue = oldvalue;
            _NewValue = newvalue;
        }

        public object NewValue => _NewValue;

        public object OldValue => _OldValue;
    }
}
