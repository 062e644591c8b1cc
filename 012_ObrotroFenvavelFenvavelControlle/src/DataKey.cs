namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    using System;
    using System.Text;

    /// <summary>
    /// Represents a key that is associated with a Data Item.
    /// </summary>
    internal class DataKey : IEquatable<DataKey>
    {
        #region Private fields

        /// <summary>
        /// These are the characters that give a query its pattern syntax, so a key that holds any
        /// of them is rejected and can never be read as a pattern.
        /// </summary>
        static readonly char[] m_reservedChar = new[] {'*', '(', ')', '|'};
        string m_stringRepresentation;
        string[] m_keyParts;

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the key parts, split by (period). The parts are computed once and cached.
        /// </summary>
        /// <returns>key parts as an array</returns>
        string[] GetKeyParts()
        {
            // The split is done lazily on first use. The string representation is set only in the
            // constructor, so the cached parts stay valid.
            if (m_keyParts == null)
            {
                // Empty entries are kept, so "a..b" gives three parts with an empty middle one,
                // and "" gives one empty part. DataQuery drops empty entries instead, so the two
                // can differ in Length for the same text.
                m_keyParts = m_stringRepresentation.Split('.');
            }
            return m_keyParts;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor - takes a string key as input.
        /// </summary>
        /// <param name="key">key for the DataKey object</param>
        public DataKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // Only reserved characters are checked. Empty strings, empty parts and leading or
            // trailing periods are all accepted.
            ThrowIfInvalid(key);
            m_stringRepresentation = key;
        }

        #endregion

        #region Error Checking

        static void ThrowIfInvalid(string pattern)
        {
            if (pattern.IndexOfAny(m_reservedChar) != -1)
            {
                // The message lists every reserved character, each in quotes and separated by
                // commas, for example '*','(',')','|'.
                StringBuilder errorMsg = new StringBuilder("Key should not contains reserved characters");

                for (int i = 0; i < m_reservedChar.Length; i++)
                {
                    errorMsg.AppendFormat("'{0}'", m_reservedChar[i]);
                    if (i != m_reservedChar.Length - 1)
                    {
                        errorMsg.Append(',');
                    }
                }
                throw new FormatException(errorMsg.ToString());
            }
        }
        #endregion

        #region Public Methods - Operators

        /// <summary>
        /// Gets the value of <paramref name="index"/> key part.
        /// </summary>
        /// <param name="index">Index of the key part to retrieve.</param>
        /// <returns>The individual parts of the DataKey split by (period). e.g. DataKey ("fenvavel.installation.1") will yield three parts ("fenvavel", "installation" and "1") when indexed.</returns>
        public string this[int index]
        {
            get
            {
                return GetKeyParts()[index];
            }
        }

        /// <summary>
        /// Gets the number of parts of this DataKey.
        /// </summary>
        public int Length
        {
            get
            {
                return GetKeyParts().Length;
            }
        }

        /// <summary>
        /// Being implicit, this lets a string be passed wherever a DataKey is expected. A null or
        /// invalid string then throws at the point of conversion.
        /// </summary>
        static public implicit operator DataKey(string key)
        {
            return new DataKey(key);
        }

        static public explicit operator string(DataKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            return key.m_stringRepresentation;
        }

        /// <summary>
        /// String representation of the DataKey.
        /// </summary>
        /// <returns>the DataKey as a string.</returns>
        public override string ToString()
        {
            return m_stringRepresentation;
        }

        /// <summary>
        /// HashCode of the DataKey.
        /// </summary>
        /// <returns>HashCode of the DataKey.</returns>
        public override int GetHashCode()
        {
            // Hashing and equality both use the exact, case-sensitive string, so keys that differ
            // only in case are different keys.
            return m_stringRepresentation.GetHashCode();
        }

        /// <summary>
        /// Compare with other object.
        /// </summary>
        /// <param name="other">The object to compare to.</param>
        /// <returns>true if the datakeys are equal.</returns>
        public bool Equals(DataKey other)
        {
            if (other == null)
            {
                return false;
            }
            return m_stringRepresentation.Equals(other.m_stringRepresentation);
        }

        #endregion
    }
}
