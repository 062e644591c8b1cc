namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// This class represents a part of a DataQuery. It can be either a single value or a list of alternative values.
    /// </summary>
    [DebuggerDisplay("{m_stringRepresentation,nq}")]
    internal class DataQueryPart : IEnumerable<string>
    {
        #region Private fields

        string m_stringRepresentation;
        string[] m_parts;

        #endregion

        #region Private Methods

        IList<string> Parts
        {
            get
            {
                if (m_parts == null)
                {
                    // Only a part that is wrapped in parentheses is treated as a list of
                    // alternatives. "(a|b)" gives "a" and "b", "()" gives one empty alternative,
                    // and "a|b" without parentheses is a single literal value.
                    if (m_stringRepresentation.StartsWith("(") && m_stringRepresentation.EndsWith(")"))
                    {
                        m_parts = m_stringRepresentation.Substring(1, m_stringRepresentation.Length - 2).Split('|');
                    }
                    else
                    {
                        m_parts = new[] { m_stringRepresentation };
                    }
                }
                return m_parts;
            }
        }
        #endregion
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="queryPart">represents the query part as a string.</param>
        public DataQueryPart(string queryPart)
        {
            if (queryPart == null)
            {
                throw new ArgumentNullException("queryPart", "queryPart cannot be null");
            }
            m_stringRepresentation = queryPart;
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the value at index.
        /// </summary>
        /// <param name="index">The index of the value to retrieve.</param>
        public string this[int index]
        {
            get
            {
                return this.Parts[index];
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// String representation of DataQueryPart.
        /// </summary>
        /// <returns>string representation of DataQueryPart.</returns>
        public override string ToString()
        {
            return m_stringRepresentation;
        }

        /// <summary>
        /// HashCode of DataQueryPart.
        /// </summary>
        /// <returns>hashcode of DataQueryPart</returns>
        public override int GetHashCode()
        {
            return m_stringRepresentation.GetHashCode();
        }


        /// <summary>
        /// The test is an exact, case-sensitive comparison against each alternative. There is no
        /// wildcard handling here, so "*" matches only the literal "*". A null pattern never
        /// matches.
        /// </summary>
        public bool Matches(string pattern)
        {
            if (pattern != null)
            {
                bool matched = false;
                // The loop stops at the first alternative that matches.
                for (int i = 0; i < Parts.Count && !matched; i++)
                {
                    matched = matched || Parts[i].Equals(pattern);
                }
                return matched;
            }
            return false;
        }

        #endregion
        #region IEnumerable<string> members

        /// <summary>
        /// Gets an enumarator for the components of this DataQueryPart.
        /// </summary>
        /// <returns>The enumerator</returns>
        public IEnumerator<string> GetEnumerator()
        {
            return Parts.GetEnumerator();
        }

        #endregion

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Parts.GetEnumerator();
        }
    }
}
