/*
 * Keeps a collection of distinct items by storing each one as a key of a private Dictionary whose
 * values are all null. Membership, counting, removal, copying and enumeration all pass straight to
 * that dictionary or its Keys collection, and item equality comes from the dictionary's default
 * comparer for T. The set adds no locking of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Simple set implementation based on a Dictionary mapping each item to a null value.
    /// Takes advantage of the fact that the Keys property of a .NET Dictionary returns an ICollection.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "A Set is a commonly known type of collection")]
    public class Set<T> : ICollection<T>, ICollection
    {
        private Dictionary<T, object> m_data;
        public Set()
        {
            m_data = new Dictionary<T, object>();
        }

        #region ICollection<T> Members

        public void Add(T item)
        {
            // Unlike Dictionary.Add, the indexer assignment does not throw on a duplicate, so
            // adding an item already present leaves Count unchanged.
            m_data[item] = null;
        }

        public void Clear()
        {
            m_data.Clear();
        }

        public bool Contains(T item)
        {
            return m_data.ContainsKey(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // The target array must have room for Count items starting at arrayIndex, or the Keys
            // copy throws.
            m_data.Keys.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return m_data.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            return m_data.Remove(item);
        }
        #endregion


        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            // Keys come out in the dictionary's internal order, which is not a defined sort order,
            // and changing the set during enumeration invalidates the enumerator.
            return ((IEnumerable<T>)m_data.Keys).GetEnumerator();
        }

        #endregion


        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)m_data.Keys).GetEnumerator();
        }

        #endregion


        #region ICollection Members

        public void CopyTo(Array array, int index)
        {
            ((System.Collections.ICollection)m_data.Keys).CopyTo(array, index);
        }

        public bool IsSynchronized
        {
            get { return ((System.Collections.ICollection)m_data).IsSynchronized; }
        }

        public object SyncRoot
        {
            get { return ((System.Collections.ICollection)m_data).SyncRoot; }
        }

        #endregion
    }
}
