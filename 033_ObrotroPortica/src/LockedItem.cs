using System;
using System.Security.AccessControl;

namespace Obrotro.Portica
{
    /// <summary>
    /// A simple object that provides an obj that can have a lock taken out on it and has members that can
    /// be used to safely swap the object that underlies the wrapper. This should be used
    /// for references to a single object that is swapped out over time and requires locking like 
    /// RpcChannels. For a list of locked items, use an IEnumerable and a lock object because you 
    /// will never be reallocating the list.
    /// </summary>
    class LockedContainer<T>
    {
        object m_lock;
        T m_item;

        public LockedContainer() : this (default(T))
        {
        }
        public LockedContainer(T item)
        {
            m_lock = new object();
            m_item = item;
        }

        public void SetItem(T item)
        {
            lock (m_lock)
            {
                m_item = item;
            }
        }
        public LockedItem<T> GetLockedItem()
        {
            // Read under the lock; returns null rather than a holder when empty, so callers must
            // check for null before using it.
            lock (m_lock)
            {
                if (m_item == null)
                    return null;
                return new LockedItem<T>(m_item, m_lock);
            }
        }
        public bool IsEmpty()
        {
            if (m_item == null)
                return true;
            return false;
        }
    }
    /// <summary>
    /// Use the LockedItem to take a lock on the lockable item enclosed
    /// </summary>
    class LockedItem<T> : IDisposable
    {

        public LockedItem(T item, object lockObj)
        {
            m_item = item;
            m_lockObj = lockObj;

            // Let's not use a using statement, because then if we give someone a locked item at the end of a function
            // it gets unlocked when they step out of the funtion...
            System.Threading.Monitor.Enter(m_lockObj);
        }

        #region Dispose/Finalize
        ~LockedItem()
        {
            // Monitor.Exit from the finalizer thread would throw, because that thread does not own the
            // lock, so it is skipped here; only an explicit Dispose on the locking thread releases it.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                    System.Threading.Monitor.Exit(m_lockObj);
                m_disposed = true;
            }
        }
        #endregion

        public T Item
        {
            get
            {
                return m_item;
            }
        }

        #region Members
        T m_item;
        object m_lockObj;

        bool m_disposed = false;
        #endregion
    }
}
