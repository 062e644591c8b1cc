using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// Defines the expected behavior of a DataStoreEntity.  DataStoreEntities
    /// contain a data tree that stores data for a worker id.  Entities are
    /// only disposed after it has both their worker id has been deleted from
    /// the data store and would have expired, or after the event tree associated
    /// with that worker has been deleted from the data store.
    /// </summary>
    internal interface IDataStoreEntity : IDisposable
    {
        /// <summary>
        /// deletes the node from the data tree in this entity.  The node is
        /// removed along with all child nodes, and any matching event queries are notifed
        /// </summary>
        /// <param name="key">the key of the node to delete</param>
        /// <param name="eventHandlers">an event handler dictionary of all the registered event
        /// queries</param>
        void DeleteData(DataKey key, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers);

        /// <summary>
        /// Updates information in a given key with a given value.  This method will
        /// notify any matching event queries
        /// </summary>
        /// <param name="data">the data entries to update</param>
        /// <param name="eventHandlers">an event handler dictionary of all the registered event
        /// queries</param>
        void UpdateData(IList<DataEntry> data, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers);

        /// <summary>
        /// Get a specific value by key from the data tree
        /// </summary>
        /// <param name="key">the key at which to find data</param>
        /// <returns>The data at the given key, or null if it could not be found</returns>
        object GetData(DataKey key);

        /// <summary>
        /// Query the data tree for data.  
        /// </summary>
        /// <param name="dataQuery">The wildcard query to perform to get data from the tree</param>
        /// <returns>A dictionary of data corresponding to the keys that matched the query string</returns>
        IDictionary<string, object> QueryData(DataQuery dataQuery);

        /// <summary>
        /// Checks to see if this entity can be deleted.  The entity will be notified when it
        /// as both expired and its worker id has been deleted, or if its event query set
        /// has been disposed of.  At this time, the entity is ready to be deleted as long
        /// as there are no pending event queries.
        /// </summary>
        /// <param name="eventHandlers">an event handler dictionary of all the registered event
        /// queries</param>
        void Delete(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers);

        /// <summary>
        /// Before the entity may be disposed of, this function must be called to confirm
        /// its readyness to be deleted.  The data store
        /// will only dispose of the entity when it is ready to by calling this method.
        /// </summary>
        /// <returns>True if the entity may be deleted immediately</returns>
        bool IsReadyToBeDisposed();

        /// <summary>
        /// acquire reader lock for the data store tree.  this needs to be done before
        /// calling any of the entity data tree methods are used to enable multiple
        /// readers to access the tree simulateneously.  clients of the data tree
        /// using the reader lock must first be sure to call AcquireReader lock or 
        /// AcquireWriter lock
        /// </summary>
        void AcquireReaderLock();
        
        /// <summary>
        /// acquire a writer lock for the data store tree.  
        /// </summary>
        void AcquireWriterLock();
        
        /// <summary>
        /// release the read on the data tree.  this should be used only between 
        /// the pair of calls to AcquireReaderLock
        /// </summary>
        void ReleaseReaderLock();

        /// <summary>
        /// release the writer the data tree.  this should be used only between 
        /// the pair of calls to AcquireWriterLock
        /// </summary>
        void ReleaseWriterLock();


        /// <summary>
        /// adds a completion event to the pending events collection.  This event is run first, and
        /// no other pending events may occur before it runs
        /// </summary>
        /// <param name="handler">The event handler to run</param>
        /// <param name="args">the event arguments to give to the event handle</param>
        void AppendCompletionEvent(DataStoreEventHandler handler, DataStoreEventArgs args);
        
        /// <summary>
        /// a queue of pending events to be processed
        /// </summary>
        ICollection<EventEntry> PendingEvents
        {
            // Holds events waiting to be notified; a completion event is placed ahead of all other
            // events.
            get;
        }

        /// <summary>
        /// check to see if the entity can begin processing its events.  if this method
        /// returns true, the caller will retrieve and process the next event
        /// until processedEvents has been exhaused.  when that happens, the caller
        /// is expected to call DoneProcessingEvents.
        /// </summary>
        bool StartProcessingEvents();
        
        /// <summary>
        /// get the next event to be notified.  
        /// </summary>
        EventEntry NextEventToProcess
        {
            // Read repeatedly between StartProcessingEvents and StopProcessingEvents until the
            // pending events run out.
            get;
        }

        /// <summary>
        /// completes after the queue of events is done being processed
        /// </summary>
        void StopProcessingEvents();

        /// <summary>
        /// Dump the full state of the data store in XML format.
        /// </summary>
        /// <returns></returns>
        string GetAllStateData();

    }
}
