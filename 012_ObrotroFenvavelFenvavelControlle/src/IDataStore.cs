using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// A handler for <see cref="DataStoreEventArgs"/>
    /// </summary>
    /// <param name="args">The event arguments</param>
    public delegate void DataStoreEventHandler(DataStoreEventArgs args);

    /// <summary>
    /// An in-memory data store.  The data store will store the supplied objects briefly if any remain, during which
    /// all other subscribers will have access to the data.  In addition, subscribers may register event listeners to receive
    /// notification when changes occur.  This data store is intended to support clusters.
    /// </summary>
    public interface IDataStore : IDisposable
    {

        /// <summary>
        /// Registers a worker with the data store.  The worker will remain active on the data store as long as the worker
        /// is still alive in the cluster.
        /// </summary>
        /// <param name="workerId">The worker id to register</param>
        /// <param name="workerData">Data associated with this worker that other subscribers can see</param>
        /// <param name="softRegistrationCount">indicates the number of times the addition registration will be added after
        /// the first registration</param>
        void AddWorkerRegistration(string workerId, IList<DataEntry> workerData, int softRegistrationCount);

        /// <summary>
        /// Triggers the data store to remove the worker registration.  Other subscribers connected to this
        /// data store may or may not see this registration as having been removed, depending on their
        /// arrival for and activity with this updated data.
        /// </summary>
        /// <param name="workerId">The worker id for which to remove the registration</param>
        /// <param name="completionHandler">A completion handler to notify when all internal updates have completed for
        /// this delete operation</param>
        void RemoveWorkerRegistration(string workerId, DataStoreEventHandler completionHandler);

        /// <summary>
        /// Triggers the data store to remove the worker registration.  Other subscribers connected to this
        /// data store may or may not see this registration as having been removed, depending on their
        /// arrival for and activity with this updated data.
        /// 
        /// This call does not notify when the delete has completed and should not be called when there
        /// is sensitivity to when the delete occurs.
        /// </summary>
        /// <param name="workerId">The worker id for which to remove the registration</param>
        void RemoveWorkerRegistration(string workerId);

        /// <summary>
        /// Gets an enumeration of all the worker ids in the data store
        /// </summary>
        ICollection<string> WorkerIds
        {
            // Returns every worker id currently registered in the store.
            get;
        }

        /// <summary>
        /// Used to add or update data for a worker.  If the entry with the specified key
        /// does not exist, it will be added to the data store.  If it does exist, it will
        /// be updated to the supplied value.
        /// </summary>
        /// <param name="workerId">The worker id of the data store entry to update</param>
        /// <param name="key">The key path to the data</param>
        /// <param name="value">The data to be stored at the supplied key path</param>
        void UpdateWorkerData(string workerId, string key, object value);

        /// <summary>
        /// Used to add or update data for a worker.  If the entry with the specified key
        /// does not exist, it will be added to the data store.  If it does exist, it will
        /// be updated to the supplied value.
        /// </summary>
        /// <param name="workerId">The worker id of the data store entry to update</param>
        /// <param name="data">a list of key,value pairs that will be entered into the
        /// data store at the worker's key path</param>
        void UpdateWorkerData(string workerId, IList<DataEntry> data);

        /// <summary>
        /// Performs a wildcard query on the data store for a particular worker.
        /// </summary>
        /// <param name="workerId">The worker id of the data store to query</param>
        /// <param name="dataQuery">The data query</param>
        /// <returns>A dictionary of (key, value) pairs that match the data query</returns>
        IDictionary<string, object> Query(string workerId, string dataQuery);

        /// <summary>
        /// Performs a wildcard query on the data store for all deleted or expired entries for a particular worker.
        /// </summary>
        /// <param name="workerId">The worker id of the data store to query</param>
        /// <param name="dataQuery">The data query</param>
        /// <returns>A dictionary of (key, value) pairs that match the data query</returns>
        IDictionary<string, object> QueryDeleted(string workerId, string dataQuery);

        /// <summary>
        /// Retrieves a specific data element from the data store
        /// </summary>
        /// <param name="workerId">The worker id</param>
        /// <param name="key">The key where the data can be found</param>
        /// <returns>The value of the key, or null if the data element is not found</returns>
        object GetWorkerData(string workerId, string key);

        /// <summary>
        /// Retrieves a specific deleted or expired data element from the data store
        /// </summary>
        /// <param name="workerId">The worker id</param>
        /// <param name="key">The key where the data can be found</param>
        /// <returns>The value of the key, or null if the data element is not found</returns>
        object GetDeletedWorkerData(string workerId, string key);

        /// <summary>
        /// Deletes a data element and all associated child elements for a particular worker from the data store
        /// </summary>
        /// <param name="workerId">The worker id</param>
        /// <param name="key">They key of the data element to delete</param>
        void DeleteWorkerData(string workerId, string key);

        /// <summary>
        /// Constructs a worker event to notify the event listener of events that occur in the worker's key space in the data store.
        /// Events are specified with wildcard queries and subscribers will be notified when a matching item is added, updated,
        /// deleted, or expires from the data store.
        /// 
        /// The keyElementIndex may be specified to identify an element in the matching event key to be populated in the 
        /// event arguments.  By convention, keys are sent into the data store for each worker as the first element of the
        /// key, meaning the key element index would be 0.  However, this may be useful when plugging in wildcard elements
        /// into the query.
        /// </summary>
        /// <param name="query">The wildcard query to match events against</param>
        /// <param name="keyElementIndex">The index ot the event key element to store in the matching event arguments;
        /// pass -1 to indicate not to specify the element</param>
        /// <param name="opaqueData">Opaque data to return in the event args in the event handler</param>
        /// <param name="handler">The event handler to notify when the event is triggered</param>
        void AddWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData);


        /// <summary>
        /// Removes a listener of a worker event registration query; other listeners of the query stay
        /// </summary>
        /// <param name="query">The wildcard query that matches the worker event being deregistered</param>
        /// <param name="handler">The event handler that was registered</param>
        /// <param name="keyElementIndex">The index ot the event key element to store in the matching event arguments;
        /// pass -1 to indicate not to specify the element</param>
        /// <param name="opaqueData">Opaque data to return in the event args in the event handler</param>
        void RemoveWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData);

        /// <summary>
        /// Clear any and all entities from the data store.
        /// </summary>
        void Clear();

        /// <summary>
        /// Dump the full state of the data store in XML format.  For each worker id,
        /// the data for the worker is dumped.  Expired or deleted entries which persist
        /// to temporarily service clients are included in the dump output
        /// </summary>
        /// <returns></returns>
        string GetAllStateData(string workerId);
    }
}
