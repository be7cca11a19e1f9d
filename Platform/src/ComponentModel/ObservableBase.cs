/*
 * Raises PropertyChanging and PropertyChanged around field updates, and the argument objects carry
 * the old and new values. Each SetPropertyValue overload compares values with Object.Equals and
 * returns false with no events when they are equal. Otherwise it runs the OnPropertyChange hook,
 * the changing event, the store and the changed event, in that order. The third overload also
 * raises events for one dependent property, whose value it reads before and after the store.
 */
namespace Platform.ComponentModel
{
    using Platform;
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public class ObservableBase : INotifyPropertyChanged, INotifyPropertyChanging
    {
        public event PropertyChangingEventHandler PropertyChanging;

        protected virtual void OnPropertyChanging(object sender, PropertyChangingEventArgs args)
        {
            PropertyChanging?.Invoke(this, args);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// The name defaults to the calling property's name through CallerMemberName. Example:
        /// setting Count from 1 to 2 calls the hook with 1 and 2, raises Changing with OldValue 1,
        /// stores 2, raises Changed and returns true.
        /// </summary>
        protected virtual bool SetPropertyValue<T>(ref T value, T newvalue, [CallerMemberName] String name = null)
        {
            if (Object.Equals(value, newvalue))
            {
                return false;
            }
            // Both argument objects are built before the store, so they keep the old value.
            var changingargs = new PropertyValueChangingEventArgs(name, value, newvalue);
            var changedargs = new PropertyValueChangedEventArgs(name, value, newvalue);
            OnPropertyChange(name, value, newvalue);
            OnPropertyChanging(this, changingargs);
            value = newvalue;
            OnPropertyChanged(this, changedargs);
            return true;
        }

        protected virtual bool SetPropertyValue<T>(T oldvalue, T newvalue, String name, Action<T> setter)
        {
            if (Object.Equals(oldvalue, newvalue))
            {
                return false;
            }
            var changingargs = new PropertyValueChangingEventArgs(name, oldvalue, newvalue);
            var changedargs = new PropertyValueChangedEventArgs(name, oldvalue, newvalue);
            OnPropertyChange(name, oldvalue, newvalue);
            OnPropertyChanging(this, changingargs);
            // With a null setter nothing is stored and only the events are raised; the third
            // overload calls it this way for the dependent property.
            if (setter != null)
            {
                setter(newvalue);
            }
            OnPropertyChanged(this, changedargs);
            return true;
        }

        protected virtual bool SetPropertyValue<T, U>(ref T value, T newvalue, String name, string depend1, Func<U> getter1)
        {
            if (Object.Equals(value, newvalue))
            {
                return false;
            }
            var changingargs = new PropertyValueChangingEventArgs(name, value, newvalue);
            var changedargs = new PropertyValueChangedEventArgs(name, value, newvalue);
            OnPropertyChange(name, value, newvalue);
            // This is read before the store so it can be compared with the recomputed value
            // afterwards; if the two are equal, no dependent events are raised.
            var oldvalue1 = getter1();
            OnPropertyChanging(this, changingargs);
            value = newvalue;
            OnPropertyChanged(this, changedargs);
            // depend1
            SetPropertyValue(oldvalue1, getter1(), depend1, null);
            return true;
        }

        protected virtual void OnPropertyChange<T>(string name, T oldvalue, T newvalue)
        {
        }
    }
}
