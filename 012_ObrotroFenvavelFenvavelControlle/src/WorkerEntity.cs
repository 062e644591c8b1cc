using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// Stores the state of a worker
    /// </summary>
    class WorkerEntity : IDataStoreEntity, System.IDisposable
    {
        /// <summary>
        /// Id of the worker that this object stores state for
        /// </summary>
        private string m_workerId;
        public string WorkerId
        {
            get
            {
                return this.m_workerId;
            }
            set
            {
                this.m_workerId = value;
            }
        }

        /// <summary>
        /// State data of the worker
        /// </summary>
        private DataTree m_data;

        /// <summary>
        /// A reader-writer lock to avoid synchronization issues when handling included
        /// state data, when called from multiple threads
        /// </summary>
        private ReaderWriterLock m_readWriteLock;

        /// <summary>
        /// Flag to stop double computation on disposable object
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Events that have been queued for delivery
        /// </summary>
        private WorkerEventsCollection m_pendingEvents;
        
        /// <summary>
        /// Flag to indicate whether the worker has been deleted from the state data
        /// </summary>
        private bool m_isDeleted;

        /// <summary>
        /// A null or empty id is rejected because the id is stamped on every queued event.
        /// </summary>
        public WorkerEntity(string workerId)
        {
            if (string.IsNullOrEmpty(workerId))
            {
                throw new System.ArgumentException("WorkerId cannot be null or empty", "workerId");
            }

            this.m_workerId = workerId;
            this.m_data = new DataTree((DataKey)"");
            this.m_readWriteLock = new ReaderWriterLock();
            this.m_pendingEvents = new WorkerEventsCollection();
        }

        /// <summary>
        /// Queues the specified events for delivery to anyone listening to them.
        /// </summary>
        void QueueEvents(ICollection<EventEntry> events)
        {
            if (events == null)
            {
                return;
            }

            // Lock the collection
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                foreach (EventEntry eventInfo in events)
                {
                    // Set the worker id because the worker id is not set for
                    // these events when the event rules are checked
                    eventInfo.EventArgs.WorkerId = this.m_workerId;
                    // The entity is handed to the data store at most once per processing run.
                    // Events added while a thread is delivering stay here until
                    // StopProcessingEvents sees them and re-queues the entity.
                    this.m_pendingEvents.Enqueue(eventInfo);
                }

                // If we are not already processing events of this worker,
                // queue this entitiy for event processing
                if (!m_pendingEvents.m_EventsBeingProcessed)
                {
                    DataStore.Instance.QueueEntityForEventProcessing(this);
                }
            }
        }

        public void DeleteData(DataKey key, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            // Acquire the writer lock which is to be exclusive
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);

            try
            {
                // Lock the worker entity to avoid operations on the disposed worker
                if (!m_isDisposed)
                {
                    // If the worker entity is not disposed, do the delete operation
                    // on the data
                    ICollection<EventEntry> events = m_data.Delete(key, eventHandlers);

                    // Queue any queued events for delivery
                    QueueEvents(events);
                }
            }
            finally
            {
                // Release the reader-writer lock acquired earlier
                m_readWriteLock.ReleaseWriterLock();
            }
        }

        public void UpdateData(IList<DataEntry> data, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            // Acquire the writer lock which is to be exclusive
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);

            try
            {
                // Lock the worker entity to avoid operations on the disposed worker
                if (!m_isDisposed)
                {
                    // If the worker entity is not disposed, do the update operation
                    // on the data
                    ICollection<EventEntry> events = m_data.Update(data, eventHandlers);

                    // Queue any queued events for delivery
                    QueueEvents(events);
                }
            }
            finally
            {
                // Release the reader-writer lock acquired earlier
                m_readWriteLock.ReleaseWriterLock();
            }
        }

        public object GetData(DataKey key)
        {
            // Acquire the reader lock
            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);

            object result;

            try
            {
                // Lock the worker entity to avoid operations on the disposed worker
                if (m_isDisposed)
                {
                    throw new WorkerNotFoundException(this.m_workerId);
                }

                // If the worker entity is not disposed, do the get operation
                // on the data
                result = m_data.Get(key);
            }
            finally
            {
                // Release the reader-writer lock acquired earlier
                m_readWriteLock.ReleaseReaderLock();
            }

            return result;
        }

        public IDictionary<string, object> QueryData(DataQuery dataQuery)
        {
            // Acquire the reader lock
            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);

            IDictionary<string, object> result;

            try
            {
                // Lock the worker entity to avoid operations on the disposed worker
                if (m_isDisposed)
                {
                    throw new WorkerNotFoundException(this.m_workerId);
                }

                // If the worker entity is not disposed, do the get operation
                // on the data
                result = m_data.Query(dataQuery);
            }
            finally
            {
                // Release the reader-writer lock acquired earlier
                m_readWriteLock.ReleaseReaderLock();
            }

            return result;
        }

        public void Delete(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            // Acquire the writer lock
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);

            try
            {
                // Lock the worker entity to avoid operations on the disposed worker
                if (!m_isDisposed)
                {
                    // If the worker entity is not disposed, do the delete operation
                    // on the data
                    ICollection<EventEntry> events = m_data.DeleteAllChildren(eventHandlers);

                    // Queue any queued events for delivery
                    QueueEvents(events);
                }
            }
            finally
            {
                // This is set in finally, so the worker counts as deleted even if
                // DeleteAllChildren throws or the entity was already disposed.
                m_isDeleted = true;

                // Release the reader-writer lock acquired earlier
                m_readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns true only when Delete has run, no events are waiting and no thread is still
        /// delivering them. The reader lock keeps this check from overlapping Delete, which sets
        /// the flag under the writer lock.
        /// </summary>
        public bool IsReadyToBeDisposed()
        {
            bool result = false;

            // Acquire a reader lock
            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                // Check if the worker has been deleted
                if (m_isDeleted)
                {
                    // Check if there are any pending events queued
                    lock (((ICollection)m_pendingEvents).SyncRoot)
                    {
                        bool hasPendingEvents = false;
                        if (m_pendingEvents.m_EventsBeingProcessed)
                        {
                            hasPendingEvents = true;
                        }
                        else if (m_pendingEvents.Count > 0)
                        {
                            hasPendingEvents = true;
                        }

                        result = !hasPendingEvents;
                    }
                }
            }
            finally
            {
                // Release the reader lock
                m_readWriteLock.ReleaseReaderLock();
            }

            return result;
        }

        public void AppendCompletionEvent(DataStoreEventHandler handler, DataStoreEventArgs args)
        {            
            // Queue the event for delivery ahead of the events already pending
            EventEntry[] events = new EventEntry[] { new EventEntry(handler, args) };
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                EventEntry[] pending = m_pendingEvents.ToArray();
                m_pendingEvents.Clear();
                this.QueueEvents(events);
                foreach (EventEntry eventInfo in pending)
                {
                    m_pendingEvents.Enqueue(eventInfo);
                }
            }
        }

        public ICollection<EventEntry> PendingEvents
        {
            get
            {
                lock (((ICollection)m_pendingEvents).SyncRoot)
                {
                    return new List<EventEntry>(this.m_pendingEvents);
                }
            }
        }

        /// <summary>
        /// Only one thread may deliver this worker's events at a time. A false result means another
        /// thread already owns delivery, and the caller must not call NextEventToProcess or
        /// StopProcessingEvents.
        /// </summary>
        public bool StartProcessingEvents()
        {
            // Lock the worker entity
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                if (m_pendingEvents.m_EventsBeingProcessed)
                {
                    // We were already processing events, don't process any more 
                    return false;
                }
                m_pendingEvents.m_EventsBeingProcessed = true;
            }

            return true;
        }

        public EventEntry NextEventToProcess
        {
            // Returns null once the queue is empty. The processing flag stays set until
            // StopProcessingEvents is called.
            get
            {
                // Lock the worker entity
                lock (((ICollection)m_pendingEvents).SyncRoot)
                {
                    if (m_pendingEvents.Count > 0)
                    {
                        return m_pendingEvents.Dequeue();
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Must follow every StartProcessingEvents call that returned true. Otherwise the flag
        /// stays set, new events never get the entity queued again, and IsReadyToBeDisposed keeps
        /// returning false.
        /// </summary>
        public void StopProcessingEvents()
        {
            // Lock the worker entity
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                m_pendingEvents.m_EventsBeingProcessed = false;

                // If there are more pending events, queue this worker entity for processing
                if (m_pendingEvents.Count > 0)
                {
                    DataStore.Instance.QueueEntityForEventProcessing(this);
                }
            }
        }

        #region IDataStoreEntity Members

        /// <summary>
        /// These calls wait with no timeout. ReaderWriterLock tracks ownership per thread, so each
        /// release must be made on the thread that did the acquire.
        /// </summary>
        public void AcquireReaderLock()
        {
            this.m_readWriteLock.AcquireReaderLock(Timeout.Infinite);
        }

        public void AcquireWriterLock()
        {
            this.m_readWriteLock.AcquireWriterLock(Timeout.Infinite);
        }

        public void ReleaseReaderLock()
        {
            this.m_readWriteLock.ReleaseReaderLock();
        }

        public void ReleaseWriterLock()
        {
            this.m_readWriteLock.ReleaseWriterLock();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Take this class off the finalization queue. It doesn't need to 
            // be finalized, because the dispose happened when intended, deterministically.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This only sets the flag that the data operations check. The lock, the tree and any
        /// queued events are left as they are.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            // If Dispose(bool isDisposing) has already been called once, don't do it again
            if (m_isDisposed)
            {
                return;
            }
            m_isDisposed = true;
        }

        #endregion

        /// <summary>
        /// No lock is taken here. A caller who needs a consistent dump can hold AcquireReaderLock
        /// around the call.
        /// </summary>
        public string GetAllStateData()
        {
            // Dump the tree and return the string
            StringBuilder debugString = new StringBuilder();
            m_data.DumpTree(0, debugString);

            return debugString.ToString();
        }

        /// <summary>
        /// A structure to store the events to be queued for delivery, and a flag
        /// indicating whether any thread is currently sending these events out
        /// Also adds an EventsBeingProcessed flag to the Queue
        /// </summary>
        private class WorkerEventsCollection : Queue<EventEntry>
        {
            /// <summary>
            /// This flag must only be read or written while holding the queue's SyncRoot lock.
            /// </summary>
            public bool m_EventsBeingProcessed;

            public WorkerEventsCollection()
            {

            }
        }
    }
}
