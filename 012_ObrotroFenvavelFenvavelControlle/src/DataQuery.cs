namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// Represents a query. Query string is split by ".".
    /// e.g. DataQuery "fenvavel.installation.*" has 3 parts ( ["fenvavel"], ["installation"], ["*"] )
    /// </summary>
    [DebuggerDisplay("{m_stringRepresentation,nq}")]
    internal class DataQuery : IEquatable<DataQuery>
    {
        #region Private fields

        int m_eventKeyElementIndex = -1;
        string m_stringRepresentation;
        IList<DataQueryPart> m_queryParts;
        object m_opaqueData;

        #endregion

        #region Private Methods

        IList<DataQueryPart> QueryParts
        {
            get
            {
                if (m_queryParts == null)
                {
                    // Empty entries are removed, so "a..b" and "a.b." both give two parts. The
                    // part count, and with it the range allowed for the event key index, comes
                    // from the string after this trimming.
                    string[] parts = m_stringRepresentation.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    m_queryParts = new DataQueryPart[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        m_queryParts[i] = new DataQueryPart(parts[i]);
                    }
                }
                return this.m_queryParts;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the Position of part of the Query string that encapsulates the Key of the DataEvents that match the Query.
        /// </summary>
        public int EventKeyElementIndex
        {
            get
            {
                return m_eventKeyElementIndex;
            }
        }

        /// <summary>
        /// Gets the object that associated with this query instance. This object is returned to the subscriber when notification is required.
        /// </summary>
        public object OpaqueData
        {
            get
            {
                return m_opaqueData;
            }
        }

        #endregion

        #region Constructors

        public DataQuery(int eventKeyIndex, string query, object opaqueData)
        {
            // The fields are assigned before the range check because QueryParts reads
            // m_stringRepresentation. A null query throws when it is split.
            m_eventKeyElementIndex = eventKeyIndex;
            m_stringRepresentation = query;
            m_opaqueData = opaqueData;

            // Check to make sure that eventKeyIndex is valid.
            if (QueryParts.Count <= eventKeyIndex)
            {
                throw new ArgumentOutOfRangeException("eventKeyIndex");
            }
        }

        public DataQuery(string query)
            : this(-1, query, null)
        {
        }

        public DataQuery(int eventKeyIndex, params DataQueryPart[] parts)
        {
            if (parts == null)
            {
                throw new ArgumentNullException("parts");
            }
            // As in the string constructor, only the upper bound is checked here. An empty parts
            // array still allows -1.
            if (eventKeyIndex >= parts.Length)
            {
                throw new ArgumentException("Event Key Index should be between 0 and parts.Length or -1", "eventKeyIndex");
            }
            m_eventKeyElementIndex = eventKeyIndex;
            for (int i = 0; i < parts.Length; i++)
            {
                // The parts are joined with periods, so parts "fenvavel" and "(a|b)" give "fenvavel.(a|b)".
                // With no parts the string stays null, and ToString and GetHashCode are then
                // affected by that.
                if (i > 0)
                {
                    m_stringRepresentation += ".";
                }
                m_stringRepresentation += parts[i].ToString();
            }
            // Cache this conversion
            m_queryParts = parts;
        }

        #endregion

        #region Public Methods - Operators

        /// <summary>
        /// Gets the value of <paramref name="index"/> query part.
        /// </summary>
        /// <param name="index">Index of the query part to retrieve.</param>
        public DataQueryPart this[int index]
        {
            get
            {
                return this.QueryParts[index];
            }
        }
        /// <summary>
        /// Gets the number of parts of this DataQuery.
        /// </summary>
        public int Length
        {
            get
            {
                return this.QueryParts.Count;
            }
        }

        static public implicit operator DataQuery(string key)
        {
            return new DataQuery(key);
        }

        static public implicit operator DataQuery(DataKey key)
        {
            // Only the key text is carried over. The new query has event key index -1 and no
            // opaque data.
            return new DataQuery(key.ToString());
        }

        static public explicit operator string(DataQuery key)
        {
            if (key == null)
            {
                // Unlike DataKey's conversion, a null query converts to null rather than throwing.
                return null;
            }
            return key.m_stringRepresentation;
        }

        /// <summary>
        /// String representation of DataQuery.
        /// </summary>
        /// <returns>string representation of DataQuery.</returns>
        public override string ToString()
        {
            return m_stringRepresentation;
        }

        /// <summary>
        /// HashCode of DataQuery.
        /// </summary>
        /// <returns>hashcode of DataQuery</returns>
        public override int GetHashCode()
        {
            return m_stringRepresentation.GetHashCode();
        }

        /// <summary>
        /// Compares two DataQuery.
        /// </summary>
        /// <param name="other">DataQuery to compare.</param>
        /// <returns>true if the argument object refers to an equal object; otherwise, false.</returns>
        public bool Equals(DataQuery other)
        {
            if (other == null)
            {
                return false;
            }
            // The opaque data is compared by reference, so two queries with the same text and
            // index but different data objects are not equal. GetHashCode uses only the text,
            // which keeps it consistent with this.
            return m_stringRepresentation == other.m_stringRepresentation
                    && m_eventKeyElementIndex == other.m_eventKeyElementIndex
                    && m_opaqueData == other.m_opaqueData;
        }

        #endregion
    }
}
