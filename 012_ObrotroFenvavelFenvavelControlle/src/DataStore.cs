/*
 * Keeps each worker's data in memory and passes its changes to listeners. Registration, updates
 * and removal go to the worker's entity together with a snapshot of the listeners. The entity
 * queues itself here, and a pool thread drains its events, then disposes a deleted entity once it
 * reports it is ready. m_workers and m_deletedWorkers share one lock (m_workers), while the
 * listener map has its own lock. No method holds both locks at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// The in-memory data store: one WorkerEntity per worker id, and the worker event listeners
    /// shared by all of them (several listeners may share one query). Events are delivered on the thread pool, in order per worker.
    /// Deleted workers stay readable through QueryDeleted/GetDeletedWorkerData until their
    /// pending events have been delivered.
    /// </summary>
    public sealed class DataStore : IDataStore
    {
        /// <summary>
        /// Created once with the class; the private constructor keeps it the only instance.
        /// </summary>
        private static readonly DataStore m_instance = new DataStore();

        private readonly Dictionary<string, IDataStoreEntity> m_workers = new Dictionary<string, IDataStoreEntity>();

        /// <summary>
        /// Workers removed by RemoveWorkerRegistration wait here, keyed by id, until ProcessEvents
        /// disposes them; guarded by the m_workers lock, not a lock of its own.
        /// </summary>
        private readonly Dictionary<string, IDataStoreEntity> m_deletedWorkers = new Dictionary<string, IDataStoreEntity>();

        /// <summary>
        /// Listeners keyed by query; the value is a multicast delegate combining every handler
        /// added for an equal query.
        /// </summary>
        private readonly Dictionary<DataQuery, DataStoreEventHandler> m_eventHandlers = new Dictionary<DataQuery, DataStoreEventHandler>();

        private DataStore()
        {
        }

        /// <summary>
        /// The one data store of the process.
        /// </summary>
        public static DataStore Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Called by an entity when it has events waiting; a pool thread delivers them.
        /// </summary>
        internal void QueueEntityForEventProcessing(IDataStoreEntity entity)
        {
            ThreadPool.QueueUserWorkItem(state => ProcessEvents((IDataStoreEntity)state), entity);
        }

        private void ProcessEvents(IDataStoreEntity entity)
        {
            // When the entity does not start processing, this work item delivers nothing and also
            // skips the disposal check below.
            if (!entity.StartProcessingEvents())
            {
                return;
            }
            try
            {
                EventEntry entry;
                // Loops until NextEventToProcess yields null.
                while ((entry = entity.NextEventToProcess) != null)
                {
                    if (entry.EventHandler == null)
                    {
                        // An entry with no listeners is passed over.
                        continue;
                    }
                    // Each listener of the query is called, whatever the others do.
                    foreach (DataStoreEventHandler handler in entry.EventHandler.GetInvocationList())
                    {
                        try
                        {
                            handler(entry.EventArgs);
                        }
                        catch (Exception e)
                        {
                            // A failing listener is only traced; the loop goes on to the next
                            // listener and the next event.
                            System.Diagnostics.Trace.WriteLine("DataStore: event handler failed: " + e);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when getting an entry throws, so every successful
                // StartProcessingEvents is paired with StopProcessingEvents.
                entity.StopProcessingEvents();
            }

            lock (m_workers)
            {
                foreach (KeyValuePair<string, IDataStoreEntity> pair in m_deletedWorkers)
                {
                    // Matched by reference, so only this exact entity is disposed; one that is
                    // still live or not yet ready stays where it is.
                    if (pair.Value == entity && entity.IsReadyToBeDisposed())
                    {
                        // The break right after Remove is needed: continuing a foreach over a
                        // dictionary that was just changed would throw InvalidOperationException.
                        m_deletedWorkers.Remove(pair.Key);
                        entity.Dispose();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at live workers, so an id that was removed throws WorkerNotFoundException
        /// here as well.
        /// </summary>
        private IDataStoreEntity GetEntity(string workerId)
        {
            lock (m_workers)
            {
                IDataStoreEntity entity;
                if (!m_workers.TryGetValue(workerId, out entity))
                {
                    throw new WorkerNotFoundException(workerId);
                }
                return entity;
            }
        }

        /// <summary>
        /// A copy of the listeners, so that a listener added or removed during an update does
        /// not change the set that the update matches against.
        /// </summary>
        private IDictionary<DataQuery, DataStoreEventHandler> EventHandlers
        {
            get
            {
                lock (m_eventHandlers)
                {
                    return new Dictionary<DataQuery, DataStoreEventHandler>(m_eventHandlers);
                }
            }
        }

        public void AddWorkerRegistration(string workerId, IList<DataEntry> workerData, int softRegistrationCount)
        {
            IDataStoreEntity entity;
            lock (m_workers)
            {
                // Registering an id that already exists reuses its entity and keeps its data.
                if (!m_workers.TryGetValue(workerId, out entity))
                {
                    entity = new WorkerEntity(workerId);
                    m_workers.Add(workerId, entity);
                }
            }
            // Null or empty data registers the worker without raising any update; the update runs
            // after the lock is released.
            if (workerData != null && workerData.Count > 0)
            {
                entity.UpdateData(workerData, EventHandlers);
            }
        }

        public void RemoveWorkerRegistration(string workerId, DataStoreEventHandler completionHandler)
        {
            IDataStoreEntity entity;
            lock (m_workers)
            {
                // An unknown or already removed id throws before anything changes.
                if (!m_workers.TryGetValue(workerId, out entity))
                {
                    throw new WorkerNotFoundException(workerId);
                }
                m_workers.Remove(workerId);
                // The indexer replaces an earlier deleted entity with the same id that has not
                // been disposed yet, where Add would throw.
                m_deletedWorkers[workerId] = entity;
            }
            // Delete runs outside the lock, with the listener snapshot taken now.
            entity.Delete(EventHandlers);
            if (completionHandler != null)
            {
                DataStoreEventArgs args = new DataStoreEventArgs();
                args.Type = ChangeType.Delete;
                // The completion handler is appended after Delete, with only Type set on its
                // arguments.
                entity.AppendCompletionEvent(completionHandler, args);
            }
        }

        public void RemoveWorkerRegistration(string workerId)
        {
            RemoveWorkerRegistration(workerId, null);
        }

        public ICollection<string> WorkerIds
        {
            get
            {
                lock (m_workers)
                {
                    // A copy, so that callers such as Clear can remove workers while walking it.
                    return new List<string>(m_workers.Keys);
                }
            }
        }

        public void UpdateWorkerData(string workerId, string key, object value)
        {
            UpdateWorkerData(workerId, new DataEntry[] { new DataEntry(key, value) });
        }

        public void UpdateWorkerData(string workerId, IList<DataEntry> data)
        {
            GetEntity(workerId).UpdateData(data, EventHandlers);
        }

        public IDictionary<string, object> Query(string workerId, string dataQuery)
        {
            return GetEntity(workerId).QueryData(new DataQuery(dataQuery));
        }

        public IDictionary<string, object> QueryDeleted(string workerId, string dataQuery)
        {
            IDataStoreEntity entity;
            lock (m_workers)
            {
                m_deletedWorkers.TryGetValue(workerId, out entity);
            }
            // An id not among the deleted workers gives an empty dictionary rather than an
            // exception.
            return entity == null ? new Dictionary<string, object>() : entity.QueryData(new DataQuery(dataQuery));
        }

        public object GetWorkerData(string workerId, string key)
        {
            return GetData(GetEntity(workerId), key);
        }

        public object GetDeletedWorkerData(string workerId, string key)
        {
            IDataStoreEntity entity;
            lock (m_workers)
            {
                m_deletedWorkers.TryGetValue(workerId, out entity);
            }
            return entity == null ? null : GetData(entity, key);
        }

        private static object GetData(IDataStoreEntity entity, string key)
        {
            try
            {
                return entity.GetData(new DataKey(key));
            }
            catch (KeyNotFoundException)
            {
                // A missing key gives null, the same as a key whose value is null.
                return null;
            }
        }

        public void DeleteWorkerData(string workerId, string key)
        {
            GetEntity(workerId).DeleteData(new DataKey(key), EventHandlers);
        }

        public void AddWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData)
        {
            lock (m_eventHandlers)
            {
                DataQuery dataQuery = new DataQuery(keyElementIndex, query, opaqueData);
                DataStoreEventHandler registered;
                m_eventHandlers.TryGetValue(dataQuery, out registered);
                // With nothing registered yet, registered is null and null + handler is just
                // handler; adding the same handler twice makes it run twice per event.
                m_eventHandlers[dataQuery] = registered + handler;
            }
        }

        public void RemoveWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData)
        {
            lock (m_eventHandlers)
            {
                DataQuery dataQuery = new DataQuery(keyElementIndex, query, opaqueData);
                DataStoreEventHandler registered;
                if (m_eventHandlers.TryGetValue(dataQuery, out registered))
                {
                    // Removes the last occurrence of handler; a handler that was never added
                    // leaves the delegate unchanged.
                    registered -= handler;
                    if (registered == null)
                    {
                        // The entry is dropped with its last handler, so the map never holds a
                        // null delegate.
                        m_eventHandlers.Remove(dataQuery);
                    }
                    else
                    {
                        m_eventHandlers[dataQuery] = registered;
                    }
                }
            }
        }

        public void Clear()
        {
            // Each worker goes through RemoveWorkerRegistration, so listeners receive delete
            // events and the entities wait in m_deletedWorkers as usual.
            foreach (string workerId in WorkerIds)
            {
                RemoveWorkerRegistration(workerId);
            }
        }

        public string GetAllStateData(string workerId)
        {
            return GetEntity(workerId).GetAllStateData();
        }

        public void Dispose()
        {
            // Workers are removed before the listeners are cleared, so the delete events are
            // matched against the current listeners.
            Clear();
            lock (m_eventHandlers)
            {
                m_eventHandlers.Clear();
            }
        }
    }
}
