using System;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// Represents a single key/value entry to be stored in the data store.
    /// </summary>
    public class DataEntry
    {
        /// <summary>
        /// The key where this data should be stored in the data store
        /// </summary>
        private DataKey m_key;

        /// <summary>
        /// The value of the data to be stored
        /// </summary>
        private object m_dataValue;

        /// <summary>
        /// Creates a new instance of the DataEntry object
        /// </summary>
        /// <param name="key">The key where this data should be stored</param>
        /// <param name="dataValue">The value of the data to be stored</param>
        public DataEntry(string key, object dataValue)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // A null value is refused, so a null value in the tree only ever comes from an
            // intermediate node.
            if (dataValue == null)
            {
                throw new ArgumentNullException("dataValue");
            }

            m_key = new DataKey(key);
            m_dataValue = dataValue;
        }

        /// <summary>
        /// A <see cref="DataKey"/> to get or set
        /// </summary>
        internal DataKey Key
        {
            get
            {
                return m_key;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Key in DataEntry cannot be null");
                }
                m_key = value;
            }
        }

        /// <summary>
        /// Gets or sets the data stored
        /// </summary>
        internal object Value
        {
            get
            {
                return m_dataValue;
            }
            set
            {
                // This checks the current value, not the new one, so a null can still be assigned
                // here.
                if (m_dataValue == null)
                {
                    throw new ArgumentNullException("value");
                }
                m_dataValue = value;
            }
        }

        /// <summary>
        /// Overriden; see <see cref="System.Object.Equals(Object)"/> for details
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            DataEntry entry = obj as DataEntry;
            if (entry == null)
            {
                return false;
            }

            // Both key and value take part in equality, so the same key with a different value is
            // a different entry.
            return m_key.Equals(entry.m_key) && m_dataValue.Equals(entry.m_dataValue);
        }

        /// <summary>
        /// Overriden; see <see cref="System.object.GetHashCode"/> for details
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Combined with a bitwise OR, which is consistent with Equals but sets more bits,
            // giving more collisions.
            return m_key.GetHashCode() | m_dataValue.GetHashCode();
        }
    }
}
