/*
 * Keeps named values in a System.Data PropertyCollection (a Hashtable) and raises PropertyChanged
 * only when a stored value really changes. Set compares the old and new values with Equals, writes
 * only when they differ, and then notifies unless the internal overload turns the event off. Get
 * casts the stored object back to T and returns default for missing or null entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Obrotro.GroupPolicy.Accessors
{
    public class PropertyBag : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly PropertyCollection _propertyCollection = new PropertyCollection();

        private readonly object _owner;

        public PropertyBag(object owner)
        {
            // A null owner makes the bag itself the event sender.
            _owner = owner ?? this;
        }

        public void Set<T>(string name, T value)
        {
            Set(name, value, true);
        }

        internal void Set<T>(string name, T value, bool emitChangeEvent)
        {
            var oldValue = _propertyCollection[name];
            var oldValueIsNull = oldValue == null;
            var valueIsNull = value == null;
            // Both directions are checked so that null on either side still counts as a change,
            // for example old 5 and new null; null replacing null is skipped.
            if ((!oldValueIsNull && !oldValue.Equals(value)) || (!valueIsNull && !value.Equals(oldValue)))
            {
                _propertyCollection[name] = value;
                if (emitChangeEvent)
                {
                    OnPropertyChanged(name);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter",
            Justification =
                "There is no way to specify this with a type parameter, and leaving it up to the caller to cast makes handling value types problematic"
        )]
        public T Get<T>(string name)
        {
            var value = _propertyCollection[name];
            if (value == null)
            {
                return default (T);
            }
            // Unboxing needs the exact stored type: an int read as long throws
            // InvalidCastException.
            return (T) (value);
        }

        public bool ContainsKey(string name)
        {
            return _propertyCollection.ContainsKey(name);
        }

        public ICollection Keys
        {
            get { return _propertyCollection.Keys; }
        }

        protected virtual void OnPropertyChanged(string name)
        {
            // With no subscribers nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(_owner, new PropertyChangedEventArgs(name));
            }
        }
    }
}
