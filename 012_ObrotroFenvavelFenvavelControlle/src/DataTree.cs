using System;
using System.Collections.Generic;
using System.Text;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// The data tree contains all the information in the data store.  It is basically
    /// a multi-level map.  Each level in the tree represents a level in the key.  Values
    /// are only stored at leaf nodes, but children are not guaranteed.  This must be
    /// considered during a delete operation, since items being deleted could be part of an
    /// event query.  If this happens, we may need to generate events even where there are
    /// no children.
    /// </summary>
    class DataTree
    {
        /// <summary>
        /// the root key is always an empty string
        /// </summary>
        internal const string ROOT_KEY = "";

        /// <summary>
        /// the key of the node in the tree
        /// </summary>
        private DataKey m_key;

        /// <summary>
        /// the value associated with this node.  this can be null
        /// </summary>
        private object m_value;

        /// <summary>
        /// the collection of children indexed by the element at
        /// the next level of the tree
        /// </summary>
        private IDictionary<string, DataTree> m_children;

        /// <summary>
        /// The key is kept as given; it is used for the value key in query results and as the
        /// prefix when child keys are built.
        /// </summary>
        internal DataTree(DataKey key)
        {
            m_key = key;
        }

        /// <summary>
        /// collection of children indexed by the name of the next element
        /// in the tree.  this will be lazy created when the first child is
        /// added
        /// </summary>
        private IDictionary<string, DataTree> Children
        {
            get
            {
                // Created on first use, so leaf nodes carry no dictionary; DumpTree reads the
                // field directly to avoid creating one.
                if (m_children == null)
                {
                    m_children = new Dictionary<string, DataTree>();
                }
                return m_children;
            }
        }

        /// <summary>
        /// search the tree for all nodes matching the query.  any nodes matching the
        /// query are added as key/value pairs to the passed in matches dictionary
        /// </summary>
        /// <param name="dataQuery">A query that matches multiple keys</param>
        /// <returns>A dictionary containing all key/value pairs which match the query</returns>
        internal IDictionary<string, object> Query(DataQuery dataQuery)
        {
            if (dataQuery == null) 
            {
                throw new ArgumentNullException("query", "Query cannot be null");
            }

            // Each matched node's full key is added once; a query whose parts repeat a key would
            // try to add it twice and throw.
            IDictionary<string, object> matches = new Dictionary<string, object>();
            Query(dataQuery, 0, matches);
            return matches;
        }

        /// <summary>
        /// find the object with the exact key and return the associated data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal object Get(DataKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key", "Key cannot be null");
            }

            IDictionary<string, object> matches = new Dictionary<string, object>(1);
            // The key is cast to a query so the exact lookup reuses the wildcard walk.
            Query((DataQuery)key, 0, matches);
            // The indexer throws KeyNotFoundException when no node exists at the key, rather than
            // returning null.
            return matches[key.ToString()];
        }

        /// <summary>
        /// modify the tree with the given data entry collection and generate events for
        /// corresponding event queries.
        /// </summary>
        /// <param name="entries">the information to update to the tree</param>
        /// <param name="eventHandlers">the registered event handlers indexed by their event queries</param>
        /// <returns>the event entries to be notified, or null if there are none</returns>
        internal ICollection<EventEntry> Update(IList<DataEntry> entries, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            if (entries == null)
            {
                throw new ArgumentNullException("entries", "entries cannot be null");
            }

            // Checked up front so no part of the tree is changed before a null entry is found.
            if (entries.Contains(null))
            {
                throw new ArgumentException("entries", "entries cannot contain null");
            }

            IDictionary<DataQuery, EventEntry> eventEntries = new Dictionary<DataQuery, EventEntry>();
            // Starts at level 0 with justCreatedNode false, because the root always exists.
            Update(entries, 0, false, eventHandlers.Keys, eventEntries);
            // Returns null when no event query matched, so callers must allow for a null
            // collection.
            return FillInEventHandlers(eventHandlers, eventEntries);
        }

        /// <summary>
        /// The event entries used to delete an entity are never bound to an event handler.  This
        /// is because the event handler in the data store entity should be the responsibility of
        /// the entity itself.  We intercept calls to delete that and call this method.
        /// </summary>
        /// <param name="args"></param>
        private void DeleteCompletionEvent(DataStoreEventArgs args)
        {
            // OpaqueData was set to the tree that queued this completion event, so the deletion
            // runs on that tree, not on the one receiving the call.
            DataTree tree = (DataTree)args.OpaqueData;
            if (args.EventKeyElement != null)
            {
                // Events were gathered by the first pass, so this second pass only removes nodes
                // and collects nothing.
                tree.Delete(false, true, new DataKey(args.EventKeyElement), 0, null, null);
            }
            else
            {
                tree.DeleteAllChildren(false, true, 0, null, null);
            }
        }

        /// <summary>
        /// Delete a node with a matching key with the given data
        /// </summary>
        /// <param name="key">the key of the node to delete</param>
        /// <param name="eventHandlers">the registered event handlers indexed by their event queries</param>
        /// <returns>the resultant event entries to execute</returns>
        internal ICollection<EventEntry> Delete(DataKey key, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key", "key to delete cannot be null");
            }

            IDictionary<DataQuery, EventEntry> eventEntries = new Dictionary<DataQuery, EventEntry>();
            // First pass collects events only and removes nothing; the nodes stay in place until
            // the completion event runs, so listeners still see the data being deleted.
            Delete(true, false, key, 0, eventHandlers.Keys, eventEntries);
            ICollection<EventEntry> completeEventEntries = FillInEventHandlers(eventHandlers, eventEntries);
            DataStoreEventArgs completionArgs = new DataStoreEventArgs();
            
            //we use the opaque data in the event args to pass information down to the entity for when
            //the entity is called to delete
            completionArgs.OpaqueData = this;
            completionArgs.EventKeyElement = key.ToString();
            // The completion entry is always added, even when no listener matched, so a list is
            // made when FillInEventHandlers returned null.
            if (completeEventEntries == null)
            {
                completeEventEntries = new List<EventEntry>();
            }
            // The completion entry is added last, so it comes after the delete events gathered
            // above.
            completeEventEntries.Add(new EventEntry(new DataStoreEventHandler(DeleteCompletionEvent), completionArgs));
            return completeEventEntries;
        }

        internal ICollection<EventEntry> DeleteAllChildren(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            IDictionary<DataQuery, EventEntry> eventEntries = new Dictionary<DataQuery, EventEntry>();
            DeleteAllChildren(true, false, 0, eventHandlers.Keys, eventEntries);
            ICollection<EventEntry> completeEventEntries = FillInEventHandlers(eventHandlers, eventEntries);
            DataStoreEventArgs completionArgs = new DataStoreEventArgs();

            //we use the opaque data in the event args to pass information down to the entity for when
            //the entity is called to delete
            completionArgs.OpaqueData = this;
            // A null key element tells DeleteCompletionEvent to clear all children instead of one
            // key.
            completionArgs.EventKeyElement = null;
            if (completeEventEntries == null)
            {
                completeEventEntries = new List<EventEntry>();
            }
            completeEventEntries.Add(new EventEntry(new DataStoreEventHandler(DeleteCompletionEvent), completionArgs));
            return completeEventEntries;

        }


        #region private methods

        /// <summary>
        /// searches the tree for all nodes matching the query.  any nodes matching the
        /// query are added as key/value pairs to the passed in matches dictionary
        /// </summary>
        /// <param name="dataQuery">the data query to match against</param>
        /// <param name="level">the current level in the tree we are examining</param>
        /// <param name="matches">at output, a dictionary containing key/value pairs
        /// of the nodes that match the query</param>
        private void Query(DataQuery dataQuery, int level, IDictionary<string, object> matches)
        {
            // if this is the bottom of the query and the key matches, then the current
            // node is what we want, add it
            if (level >= dataQuery.Length)
            {
                // Nodes reached only as intermediate levels have a null value, and that null is
                // still added as a match.
                matches.Add(m_key.ToString(), m_value);
                return;
            }

            // the query is not at the bottom of the tree, so we have to search the
            // tree for all matching nodes at the next level
            DataQueryPart queryPart = dataQuery[level];
            level++;

            // A part that matches the literal "*" is treated as matching every child, so all
            // children are walked.
            if (queryPart.Matches("*"))
            {
                // the query part matches everything, so don't bother matching the
                // children
                foreach (KeyValuePair<string, DataTree> pair in Children)
                {
                    pair.Value.Query(dataQuery, level, matches);
                }
            }
            else
            {
                DataTree child;

                // it is more efficient to walk through the hash searching for each key
                // of the query in the child node, rather than going through the key of
                // the query at the current level of the tree and comparing it with the
                // key of the child node.  Search only for non-regex query parts
                foreach (string queryKey in queryPart)
                {
                    // Looks up each listed name directly, so the cost follows the number of names
                    // in the part, not the number of children.
                    if (Children.TryGetValue(queryKey, out child))
                    {
                        child.Query(dataQuery, level, matches);
                    }
                }
            }
        }

        /// <summary>
        /// modify the tree with the given data entry collection and generate events for
        /// corresponding event queries.
        /// </summary>
        /// <param name="dataEntries">the information to update to the tree</param>
        /// <param name="justCreatedNode">when set to true, this indicates that we have just created this
        /// node</param>
        /// <param name="eventQueries">queries for all events in the entity</param>
        /// <param name="eventEntries">event entries to be returned.  must be initialized as empty in the caller,
        /// this method will update the value</param>
        private void Update(IList<DataEntry> dataEntries, int level, bool justCreatedNode, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            IDictionary<string, IList<DataEntry>> partitionedUpdates = new Dictionary<string, IList<DataEntry>>();
            foreach (DataEntry dataEntry in dataEntries)
            {
                if (level >= dataEntry.Key.Length)
                {
                    // When several entries end at this node, the last one in the list decides the
                    // value.
                    m_value = dataEntry.Value;
                }
                else
                {
                    string nextLevelElement = dataEntry.Key[level];
                    IList<DataEntry> updatesForChild;
                    if (!partitionedUpdates.TryGetValue(nextLevelElement, out updatesForChild))
                    {
                        updatesForChild = new List<DataEntry>();
                        partitionedUpdates.Add(nextLevelElement, updatesForChild);
                    }

                    // Entries are grouped by their next key element so each child is visited once
                    // per update, with only the entries for it.
                    partitionedUpdates[nextLevelElement].Add(dataEntry);
                }
            }

            DataTree child;
            //
            // this implementation of NotifyEvents first loops through all the data updates
            // at the current node, to find all the event queries that could possibly match
            // any children that are updated.  It can do this very quickly by iterating over
            // the set of keys in the children updates collection, rather than iterating over
            // the set of keys in all the event queries.  it then stores the matched results in
            // the updateEventQueries collection.  this will significantly reduce the processing
            // so that only event queries that have a chance at matching will be processed
            //
            IDictionary<string, List<DataQuery>> updatedEventQueries = null;
            if (eventQueries != null)
            {
                // Runs before descending so the Add or Update type comes from whether this node
                // was just created.
                updatedEventQueries = MatchUpdateEventQueries(level, justCreatedNode, eventQueries, eventEntries);
            }
            level++;
            foreach (KeyValuePair<string, IList<DataEntry>> pair in partitionedUpdates)
            {
                List<DataQuery> childUpdateEventQueries = null;
                if (eventQueries != null && updatedEventQueries != null)
                {
                    updatedEventQueries.TryGetValue(pair.Key, out childUpdateEventQueries);

                    //if there is a wildcard event query, add it to all the children
                    List<DataQuery> wildcardQueries;
                    // Queries registered under "*" follow every child, whatever its name.
                    if (updatedEventQueries.TryGetValue("*", out wildcardQueries))
                    {
                        if (childUpdateEventQueries == null)
                        {
                            childUpdateEventQueries = wildcardQueries;
                        }
                        else
                        {
                            // AddRange changes the list stored in updatedEventQueries, so children
                            // visited later under the same name also see the wildcard queries
                            // added here.
                            childUpdateEventQueries.AddRange(wildcardQueries);
                        }
                    }
                }
                // The child's created flag sets whether events for queries that end there report
                // Add or Update.
                bool createdChild = FindOrCreateChildNode(pair.Key, out child);
                child.Update(pair.Value, level, createdChild, childUpdateEventQueries, eventEntries);
            }
        }


        /// <summary>
        /// For queries that end at or above this level, makes or updates one event entry per query;
        /// for longer queries, groups them by the name they need at this level, for the children.
        /// </summary>
        private IDictionary<string, List<DataQuery>> MatchUpdateEventQueries(int level, bool justCreatedNode, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            IDictionary<string, List<DataQuery>> updatedEventQueries = null;
            foreach (DataQuery eventQuery in eventQueries)
            {
                // if the query is longer that the key we have reached then
                // we don't need to do anything since the child being added
                // does not qualify this event query
                if (level >= eventQuery.Length)
                {
                    // if the query is already matched, true if there are
                    // multiple children being added.  since we keep
                    // multiple event entries for each event query
                    // but only want to post a single event, we will
                    // add the event argument to the current one to
                    // make this happen
                    EventEntry eventEntry;
                    // Only one entry per query is kept per update, so several matching changes
                    // post a single event.
                    if (!eventEntries.TryGetValue(eventQuery, out eventEntry))
                    {
                        DataStoreEventArgs eventArgs = new DataStoreEventArgs();
                        eventEntry = new EventEntry(eventArgs);
                        eventArgs.Type = justCreatedNode ? ChangeType.Add : ChangeType.Update;
                        eventArgs.OpaqueData = eventQuery.OpaqueData;
                        if (eventQuery.EventKeyElementIndex >= 0)
                        {
                            // The element is taken from this node's key; an index beyond the key
                            // length throws.
                            eventArgs.EventKeyElement = m_key[eventQuery.EventKeyElementIndex];
                        }
                        eventEntries.Add(eventQuery, eventEntry);
                    }
                    else
                    {
                        DataStoreEventArgs existingArgs = eventEntries[eventQuery].EventArgs;
                        // A mix of new and existing nodes is reported as Update, and Update never
                        // goes back to Add.
                        if (!justCreatedNode && existingArgs.Type == ChangeType.Add)
                        {
                            existingArgs.Type = ChangeType.Update;
                        }
                    }
                }
                else
                {
                    // we haven't matched the query yet, so need to continue
                    // the query for each child we are inserting.  we only do this
                    // to minimize the number of queries we need to process
                    // for each child at the next level when we iterate over
                    // them.  we add the query to a list indexed by
                    // the element at the corresponding level.
                    foreach (string nextLevelKey in eventQuery[level])
                    {
                        if (updatedEventQueries == null)
                        {
                            updatedEventQueries = new Dictionary<string, List<DataQuery>>();
                        }

                        List<DataQuery> childEventQueries;
                        if (!updatedEventQueries.TryGetValue(nextLevelKey, out childEventQueries))
                        {
                            childEventQueries = new List<DataQuery>();
                            updatedEventQueries.Add(nextLevelKey, childEventQueries);
                        }

                        updatedEventQueries[nextLevelKey].Add(eventQuery);
                    }
                }
            }
            return updatedEventQueries;
        }
         
        /// <summary>
        /// remove the nodes permutated on the given key and level from sub-tree
        /// </summary>
        /// <param name="key">the key to match</param>
        /// <param name="level">the current location in the key</param>
        /// <param name="eventQueries">a collection of event queries that must be satisfied</param>
        /// <param name="doDelete">if set to true, perform the actual deletion, else just collect and gather events</param>
        /// <param name="eventEntries">a collection of event entries for any deletions that match the queries</param>
        private void Delete(bool collectEvents, bool doDelete, DataKey key, int level, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            // determine if we need to recurse with a query that includes any access at the next 
            // level of the tree.  match when the query is null or when we match the key or if the key is at the root of the tree
            // since the root key does not make it to the event queries
            string nextLevelName = key[level];
            List<DataQuery> childDeleteEventQueries = null;

            //create a list of event queries for the child branches that satisfy their queries
            if (collectEvents && eventQueries != null)
            {
                foreach (DataQuery eventQuery in eventQueries)
                {
                    if (level < eventQuery.Length)
                    {
                        foreach (string nextLevelKey in eventQuery[level])
                        {
                            // Only queries naming this key element, or "*", are passed down to
                            // that branch.
                            if (nextLevelKey == "*" || nextLevelKey == nextLevelName)
                            {
                                if (childDeleteEventQueries == null)
                                {
                                    childDeleteEventQueries = new List<DataQuery>();
                                }
                                childDeleteEventQueries.Add(eventQuery);
                            }
                        }
                    }
                }
            }

            if (level >= key.Length - 1)
            {
                // if this is the bottom of the key, just do a deletion of all of our children
                Children[nextLevelName].DeleteAllChildren(collectEvents, doDelete, level + 1, childDeleteEventQueries, eventEntries);
                if (doDelete)
                {
                    // Removed only after the subtree is walked, so its events are gathered while
                    // the nodes are still there.
                    Children.Remove(nextLevelName);
                }
                return;
            }

            // else we need to recurse again.  we recurse with a new query only if the element in our query
            // at our current level in the tree corresponds to the current node or there are no more
            // queries.  being here in the bottom of the recursion means the query matched this node
            // if we didn't have NotifyDeleteEvents perform the query, we just pass along the null reference to the 
            // next level, telling it that our parent has retired the set of queries.  A null query matches everything
            Children[nextLevelName].Delete(collectEvents, doDelete, key, level + 1, childDeleteEventQueries, eventEntries);
        }


        /// <summary>
        /// remove the nodes permutated on the given key and level from sub-tree
        /// </summary>
        /// <param name="level">current next index to be deleted</param>
        /// <param name="eventQueries">a collection of event queries that must be satisfied</param>
        /// <param name="doDelete">if set to true, perform the actual deletion, else just collect and gather events</param>
        /// <param name="eventEntries">a collection of event entries for any deletions that match the queries</param>
        private void DeleteAllChildren(bool collectEvents, bool doDelete, int level, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            IDictionary<string, List<DataQuery>> childDeleteEventQueries = null;
            //
            //NotifyDeleteEvents will generate a dictionary of the query parts indexed by level.  This optimization allows
            // us to loop over the children and only follow the query parts that may match this node.  This is more efficient
            // than looping over the query parts and comparing the list against the matching node at that level
            //
            if (collectEvents && eventQueries != null)
            {
                foreach (DataQuery eventQuery in eventQueries)
                {
                    // if the query is longer that the key we have reached then
                    // we don't need to do anything since the child being added
                    // does not qualify this event query.  but if it is exactly the
                    // same length as what we've just deleted, then we know that
                    // that key must have been deleted
                    if (level >= eventQuery.Length)
                    {
                        EventEntry eventEntry;
                        // Unlike update, an existing entry is kept unchanged, since every change
                        // here is a delete.
                        if (!eventEntries.TryGetValue(eventQuery, out eventEntry))
                        {
                            DataStoreEventArgs eventArgs = new DataStoreEventArgs();
                            eventEntry = new EventEntry(eventArgs);
                            eventArgs.Type = ChangeType.Delete;
                            eventArgs.OpaqueData = eventQuery.OpaqueData;
                            if (eventQuery.EventKeyElementIndex >= 0)
                            {
                                eventArgs.EventKeyElement = m_key[eventQuery.EventKeyElementIndex];
                            }
                            eventEntries.Add(eventQuery, eventEntry);
                        }
                    }
                    else
                    {
                        // we haven't matched the query yet, so we need to continue
                        // the query.  we do this based on the key we are deleting
                        // so we only examine the children of the current node
                        // that could possibly match, rather than doing comparison
                        // and recursing over all the children
                        foreach (string nextLevelKey in eventQuery[level])
                        {
                            if (childDeleteEventQueries == null)
                            {
                                childDeleteEventQueries = new Dictionary<string, List<DataQuery>>();
                            }

                            List<DataQuery> childEventQueries;
                            if (!childDeleteEventQueries.TryGetValue(nextLevelKey, out childEventQueries))
                            {
                                childEventQueries = new List<DataQuery>();
                                childDeleteEventQueries.Add(nextLevelKey, childEventQueries);
                            }

                            childDeleteEventQueries[nextLevelKey].Add(eventQuery);
                        }
                    }
                }
            }



            //
            // we have exhausted our key, so this is the last level in the query.  we
            // remove all our children and expect that the weak reference will get
            // the object.  note this will only match deleted queries when we have
            // reached level N + 1, neverless will will return if there are no more children on our list
            // we don't remove children from the list if they are the last query in the key
            // since the last query is NOT added to the event queries list
            //
            List<DataQuery> updatedChildEventQueries;
            // Every child is walked even when no event query matched, so the whole subtree is
            // removed.
            foreach (KeyValuePair<string, DataTree> pair in Children)
            {
                updatedChildEventQueries = null;

                if (collectEvents && eventQueries != null && childDeleteEventQueries != null)
                {
                    childDeleteEventQueries.TryGetValue(pair.Key, out updatedChildEventQueries);

                    //if there is a wildcard event query, add it to all the children
                    List<DataQuery> wildcardQueries;
                    if (childDeleteEventQueries.TryGetValue("*", out wildcardQueries))
                    {
                        if (updatedChildEventQueries == null)
                        {
                            updatedChildEventQueries = wildcardQueries;
                        }
                        else
                        {
                            // Like the update path, AddRange changes the shared list stored under
                            // that name.
                            updatedChildEventQueries.AddRange(wildcardQueries);
                        }
                    }
                }

                pair.Value.DeleteAllChildren(collectEvents, doDelete, level + 1,
                    updatedChildEventQueries, eventEntries);
            }

            if (doDelete)
            {
                // Cleared after recursing, so children report their own events before they are
                // detached.
                Children.Clear();
            }
        }

        /// <summary>
        /// find a child node with the given name and create it if it's not there
        /// </summary>
        /// <param name="name">the name of the child node to find</param>
        /// <param name="child">at output, the found or create child</param>
        /// <returns>True if the node was created</returns>
        private bool FindOrCreateChildNode(string name, out DataTree child)
        {
            // create the node at this level for the given key
            bool childAlreadyExists = false;
            childAlreadyExists = Children.TryGetValue(name, out child);
            if (!childAlreadyExists)
            {
                // A child of the root takes just its name; deeper nodes join the parent key and
                // the name with a dot, so a child "b" of "a" gets key "a.b".
                DataKey childKey = (DataKey)(m_key.ToString() == DataTree.ROOT_KEY ? name : m_key + "." + name);
                child = new DataTree(childKey);
                Children.Add(name, child);
            }
            
            return !childAlreadyExists;
        }


        /// <summary>
        /// completes the event entries for the entity by patching the event handler
        /// from the event handler dictionary, and creates a new collection to store the
        /// event entries if there are any to process
        /// </summary>
        /// <param name="eventEntries">the entries to fill in</param>
        /// <param name="eventHandlers">the eventHandlers containing the currently registered handlers</param>
        /// <returns>a collection of fully formed event entries</returns>
        private static ICollection<EventEntry> FillInEventHandlers(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            //fill in the event handlers from the event handler dictionary
            ICollection<EventEntry> completeEntries = null;
            foreach (KeyValuePair<DataQuery, EventEntry> eventEntry in eventEntries)
            {
                // Every query that matched must still be in eventHandlers; a handler removed
                // during the update makes the indexer throw.
                eventEntry.Value.EventHandler = eventHandlers[eventEntry.Key];
                if (completeEntries == null)
                {
                    completeEntries = new List<EventEntry>();
                }
                completeEntries.Add(eventEntry.Value);
            }
            return completeEntries;
        }
        #endregion

        /// <summary>
        /// write the key and value of this node and of all nodes below it to the
        /// output, one line per node
        /// </summary>
        /// <param name="level">the current level in the tree</param>
        /// <param name="output">the builder receiving the dump</param>
        internal void DumpTree(int level, StringBuilder output)
        {
            // A null value shows as "-", so intermediate nodes can be told apart in the dump.
            output.AppendFormat("{0}, {1}\n", m_key, m_value == null ? "-" : m_value.ToString());
            if (m_children != null)
            {
                foreach (KeyValuePair<string, DataTree> pair in m_children)
                {
                    pair.Value.DumpTree(level + 1, output);
                }
            }
        }
    }
}
