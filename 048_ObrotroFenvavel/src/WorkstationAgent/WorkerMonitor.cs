namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
    using Obrotro.Fenvavel.DorraZo;
    using Obrotro.Fenvavel.Protocol.Controller;
    using Obrotro.Fenvavel.Protocol.Worker;

    /// <summary>
    /// Interface for the Workstation Agent data notification component.
    /// </summary>
    public class WorkerMonitor : IWorkerMonitor, IDisposable
    {
        private const string SessionQueryPrefix = @"Session.*";         

        /// <summary>
        /// Constant containing the minimum timespan to wait.
        /// The timer APIs we use work in milliseconds, so our minimum timespan
        /// is 1ms.
        /// </summary>
        private const int MinTimeoutMs = 1;

        /// <summary>
        /// Holds the worker state cache.
        /// </summary>
        private IWorkerStateCache m_cache;

        /// <summary>
        /// The collection of persistent requests.
        /// </summary>
        private Dictionary<string, PersistentRequest> m_queries;

        /// <summary>
        /// The timer factory.
        /// </summary>
        private ITimerFactory m_timerFactory;

        /// <summary>
        /// Holds the handle to the notification event.  The notifier thread waits
        /// on this object.
        /// </summary>
        private AutoResetEvent m_notifyEvent;

        /// <summary>
        /// Holds the handle to the nofication thread Slept event
        /// Only used for testing
        /// </summary>
        private AutoResetEvent m_notificationThreadSleptEvent;

        /// <summary>
        /// Holds the notification thread
        /// </summary>
        private Thread m_notificationThread;

        /// <summary>
        /// Becomes true when unwinding so the nofification thread will exit
        /// </summary>
        private bool m_isTerminating;

        /// <summary>
        /// Initializes a new instance of the WorkerMonitor class.
        /// </summary>
        /// <param name="cache">The handle to the worker cache.</param>
        public WorkerMonitor(IWorkerStateCache cache)
            : this(cache, new Win32TimerFactory())
        {
        }

        /// <summary>
        /// Initializes a new instance of the WorkerMonitor class.
        /// </summary>
        /// <param name="cache">The handle to the worker cache.</param>
        /// <param name="timer">The handle to the timer to use.</param>
        internal WorkerMonitor(IWorkerStateCache cache, ITimerFactory timer)
        {
            // The timer factory is not checked here. The dispatcher thread and SendNotification
            // both rely on it.
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }
            this.m_cache = cache;
            this.m_queries = new Dictionary<string, PersistentRequest>();
            this.m_timerFactory = timer;
            this.m_notifyEvent = new AutoResetEvent(false);
            this.m_notificationThreadSleptEvent = new AutoResetEvent(false);
        }

        #region Properties

        /// <summary>
        /// Gets the event which is set when the notification thread has resumed
        /// sleeping.
        /// </summary>
        [SuppressMessage(@"Microsoft.Performance", @"CA1811:AvoidUncalledPrivateCode",
          Justification = "It is used in unit test")]
        internal WaitHandle NotificationSleep
        {
            get { return this.m_notificationThreadSleptEvent; }
        }

        #endregion

        #region WorkerMonitor methods

        /// <summary>
        /// Start running the notification dispatcher thread.
        /// Must be called when this interface is ready for use and prior
        /// to adding the first data query.
        /// </summary>
        public void StartMonitoring()
        {
            // The thread is a foreground thread by default, so Dispose must run before the process
            // can exit normally.
            this.m_notificationThread =
                new Thread(new ParameterizedThreadStart(NotificationDispatcherThreadBody));
            this.m_notificationThread.Name = "Monitor notification dispatcher";
            this.m_notificationThread.Start();
        }

        /// <summary>
        /// Adds data to be monitored.
        /// </summary>
        /// <param name="request">The request to monitor.</param>
        public void AddDataToBeMonitored(GetRequest request)
        {
            Log.TraceEntryExit(@"WorkerMonitor.AddDataToBeMonitored - entry");

            // Validate first, so an invalid request throws while any existing query with this id
            // is still registered.
            PersistentRequest.Validate(request);

            // remove the first if one exists already with the same QueryID
            RemoveDataToBeMonitored(request.QueryId);

            PersistentRequest newPersistentRequest = null;

            lock (this.m_queries)
            {
                newPersistentRequest = new PersistentRequest(request);

                this.m_queries.Add(request.QueryId, newPersistentRequest);
            }
            Log.TraceMsg(
                @"WorkerMonitor.AddDataToBeMonitored - request '{0}' with " +
                    "{1} properties",
                request.QueryId,
                newPersistentRequest.Query.Properties.Count);

            foreach (string property in newPersistentRequest.Query.Properties)
            {
                if (property == null)
                {
                    //
                    // This property was requested but not published on the
                    // datastore
                    //
                    continue;
                }

                QueryKey key = new QueryKey(request.QueryId, property);

                // Session pattern properties register with a different argument than the others.
                // RemoveDataToBeMonitored must pass the same property, handler, argument and key,
                // or the listener is not found.
                if (property.StartsWith(SessionQueryPrefix, StringComparison.Ordinal))
                {
                   // this is a per-session query
                   this.m_cache.AddDataChangedListener(property,
                       this.OnDataChanged,
                       1,
                       key);
                }
                else
                {
                    //
                    // Register the event handler for data changed event
                    //
                    this.m_cache.AddDataChangedListener(property,
                                                        this.OnDataChanged,
                                                        -1,
                                                        key);
                }
            }

            //
            // Now go through and check if we must subscribe to a special user notification
            //
            if (newPersistentRequest.IsSessionUserRequest)
            {
                // This runs after the request is in m_queries because OnDataChanged drops events
                // for unknown query ids.
                Log.TraceMsg("WorkerMonitor.AddDataToBeMonitored - This is special case user request, generate fake update");
                foreach (string propertyName in newPersistentRequest.Query.Properties)
                {
                    if (PersistentRequest.IsSessionUserQueryPattern(propertyName))
                    {
                        // Fake a call to the change handler to "force" an update over
                        // IWA for all the active sessions
                        foreach (string sessionId in this.m_cache.SessionIds)
                        {
                            DataStoreEventArgs args = new DataStoreEventArgs();
                            args.EventKeyElement = sessionId;
                            args.OpaqueData = new QueryKey(newPersistentRequest.QueryId,
                                                           propertyName);
                            args.Type = ChangeType.Update;
                            this.OnDataChanged(args);
                        }
                    }
                }
            }

            //
            // Wake up the notification dispatcher thread which runs immediately
            // to ensure that a notification happens as soon as possible if all requested
            // properties are already known.
            //
            this.m_notifyEvent.Set();

            Log.TraceEntryExit(@"WorkerMonitor.AddDataToBeMonitored - exit");
        }

        /// <summary>
        /// Removes data to be monitored.
        /// </summary>
        /// <param name="queryId">The ID of the data query to remove.</param>
        public void RemoveDataToBeMonitored(string queryId)
        {
            Log.TraceEntryExit(@"WorkerMonitor.RemoveDataToBeMonitored - entry for query '{0}'",
                queryId);

            PersistentRequest outReq = null;
            bool foundRequest = false;

            lock (this.m_queries)
            {
                // TryGetValue throws ArgumentNullException for a null id. An unknown id is simply
                // a no-op.
                if (this.m_queries.TryGetValue(queryId, out outReq))
                {
                    foundRequest = true;
                    this.m_queries.Remove(queryId);
                }
            }

            if (foundRequest)
            {
                Log.TraceMsg(
                    @"WorkerMonitor.RemoveDataToBeMonitored - found query with {0} properties",
                    outReq.Query.Properties.Count);

                foreach (string property in outReq.Query.Properties)
                {
                    Log.TraceMsg("remove watch on property '{0}'", property);

                    if (property == null)
                    {
                        continue;
                    }

                    // A listener that is not registered is logged and skipped, so the remaining
                    // properties are still unregistered.
                    try
                    {
                        QueryKey key = new QueryKey(queryId, property);
                        if (property.StartsWith(SessionQueryPrefix, StringComparison.Ordinal))
                        {
                            // this is a per-session query
                            this.m_cache.RemoveDataChangedListener(property,
                                                                   this.OnDataChanged,
                                                                    1,
                                                                    key);
                        }
                        else
                        {
                            this.m_cache.RemoveDataChangedListener(property,
                                OnDataChanged,
                                -1,
                                key);
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        Log.TraceErr(
                            "Attemped to remove listener for property '{0}' "+
                            "which was not registered",
                            property);
                    }
                }
            }

            Log.TraceEntryExit(@"WorkerMonitor.RemoveDataToBeMonitored - exit");
        }

        /// <summary>
        /// Gets a persistent request.
        /// </summary>
        /// <param name="queryId">The query Id.</param>
        /// <returns>The persistent request associated with the query Id.</returns>
        public PersistentRequest GetPersistentRequest(string queryId)
        {
            PersistentRequest req;

            lock (this.m_queries)
            {
                // The indexer throws KeyNotFoundException for an unknown id. Unlike
                // RemoveDataToBeMonitored, there is no silent miss.
                req = this.m_queries[queryId];
            }
            return req;
        }

        /// <summary>
        /// The notification dispatcher loop which sends callbacks
        /// </summary>
        [SuppressMessage(@"Microsoft.Design", @"CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Do not want any exception while communicating with the controller to kill this thread")]
        private void NotificationDispatcherThreadBody(object state)
        {
            // Caps each sleep, so the loop checks the requests at least once per second while any
            // wake time is set.
            int defaultTimeout = 1000;
            while ( ! this.m_isTerminating)
            {
                //
                // The earliest time the next dispatch should occur
                //
                DateTime nextWakeUpTime = DateTime.MaxValue;

                PersistentRequest[] requests = null;

                // Copy the requests under the lock and walk the copy. SendNotification can call
                // RemoveDataToBeMonitored when the controller cancels, which would change the
                // dictionary during enumeration, and the lock must not be held across network
                // calls.
                lock (this.m_queries)
                {
                    requests = new PersistentRequest[this.m_queries.Count];
                    this.m_queries.Values.CopyTo(requests, 0);
                }

                //
                // How long to sleep in the next iteration
                //
                int msSleepTime = -1;

                // "now" must be retrieved before calling SendNotification
                //   otherwise we can run into a condition where we log an error
                //   notification that as soon as the notification call ended
                //   a new dispatch notification must be sent out
                //   (since the notification thread was blocked waiting and the
                //    data store events came in during the blocked phase)
                DateTime now = this.m_timerFactory.Now;

                //
                // Walk through the persistent requests and determine which notifications
                // must be performed.
                //
                foreach (PersistentRequest request in requests )
                {
                    Log.TraceMsg(
                        @"NotificationDispatcherThreadBody: deal with {0} request,"
                            + " nextWakeUpTime is {1}",
                        request.QueryId, nextWakeUpTime);
                    // Any failure is contained to this request, so the other requests still get
                    // their turn and the dispatcher thread keeps running.
                    try
                    {
                        // The same lock is taken in OnDataChanged. This stops cache events from
                        // changing PropertiesChanged or PropertiesRemoved while SendNotification
                        // reads and extends them.
                        lock (request)
                        {
                            //
                            // If none of the properties have changed but it is time for
                            // a keepalive message then send it now.
                            //
                            if (request.PropertiesChanged.Count == 0 &&
                                request.PropertiesRemoved.Count == 0 &&
                                request.SendKeepAliveMessage)
                            {
                                //
                                // Work out the earliest that the next keep alive
                                // must be sent
                                //
                                DateTime nextKeepAlive = request.LastNotificationSent +
                                                         request.KeepAlivePeriod;
                                //
                                // Now check does it need sending now?
                                //
                                if (now >= nextKeepAlive)
                                {
                                    this.SendNotification(request);
                                }

                                // nextKeepAlive was computed before any send in this pass. After a
                                // send it is already at or before "now", so the sleep drops to 0
                                // and the next pass recomputes with the values the send left
                                // behind.
                                nextWakeUpTime = Min(nextWakeUpTime, nextKeepAlive);
                            }
                            else
                            {
                                //
                                // Work out the earliest time when the next notification
                                // can occur - note we must send it at least after the
                                // minimum delay between callbacks period.
                                //
                                DateTime triggerTime = DateTime.MaxValue;
                                if (request.FirstEventReceived != null)
                                {
                                    // Worked example: first event at 10:00:00 plus a 2 s callback
                                    // delay gives 10:00:02, and last send at 09:59:59 plus a 5 s
                                    // minimum gap gives 10:00:04. The later time, 10:00:04, wins,
                                    // so both the delay and the minimum gap are honoured.
                                    triggerTime = Max(((DateTime)request.FirstEventReceived +
                                                          request.CallbackDelay),
                                                      (request.LastNotificationSent +
                                                          request.MinimumDelayBetweenCallbacks));
                                }
                                else
                                {
                                    //
                                    // When the event is triggered by the keepalive period
                                    // limiter but there is no outstanding event the
                                    // callback delay should be discarded (since no event
                                    // was received this has nothing to do with keepalive).
                                    //
                                    triggerTime = request.LastNotificationSent +
                                                  request.MinimumDelayBetweenCallbacks;
                                }
                                //
                                // The update thread must wake up more frequently than the
                                // smallest callback time of any query
                                //
                                defaultTimeout = Math.Max(defaultTimeout,
                                                          request.MinimumDelayBetweenCallbacks.Milliseconds);

                                //
                                // Now check is it time to send the notification now
                                //
                                Log.TraceMsg(
                                    @"NotificationDispatcherThreadBody: trigger test , currentTime is {0}, "
                                     + @"triggerTime is {1}",
                                    now, triggerTime);

                                // If it is not yet time, the request's trigger time joins the
                                // earliest wake time. After a send nothing is added, so the wait
                                // can become unbounded until the next event.
                                if (now >= triggerTime)
                                {
                                    this.SendNotification(request);
                                }
                                else  // Or else dispatch it later
                                {
                                    nextWakeUpTime = Min(nextWakeUpTime, triggerTime);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr(@"Failed to dispatch data query change notification to " +
                           @"controller: Exception {0} ", ex);
                    }
                }

                //
                // Work out how long until the next notification
                // (or wait forever (-1) if there are no outstanding requests).
                //
                TimeSpan duration = (nextWakeUpTime - now);
                // The difference from DateTime.MaxValue runs far past int.MaxValue milliseconds
                // (about 24.8 days), so a request set with nothing pending ends in -1, a wait with
                // no timeout that only m_notifyEvent can end.
                if (duration.TotalMilliseconds > int.MaxValue)
                {
                    msSleepTime = -1;
                }
                else
                {
                    // Worked example: a wake time 2.5 s ahead gives 2500, which is cut to
                    // defaultTimeout (1000), so the loop checks again after one second. A wake
                    // time already past gives 0 and the loop runs again at once.
                    msSleepTime = (int)duration.TotalMilliseconds;
                    if (msSleepTime < 0)
                    {
                        msSleepTime = 0;
                    }
                    else if (msSleepTime < WorkerMonitor.MinTimeoutMs)
                    {
                        msSleepTime = WorkerMonitor.MinTimeoutMs;
                    }
                    else if (msSleepTime > defaultTimeout)
                    {
                        // just a check to make sure the current timeout will never exceed the default threshold
                        msSleepTime = defaultTimeout;
                    }
                }

                //
                // Now go to sleep until the next notification time.
                //
                Log.TraceMsg(
                    @"NotificationDispatcherThreadBody: sleep for {0}ms",
                    msSleepTime);

                //
                // Wait for the event machinery to wake this thread up either after it
                // has sent out an event or because we have determined that we need to
                // sent out an event at a later time using the m_notifyEvent notification
                //
                this.m_timerFactory.SignalAndWait(this.m_notificationThreadSleptEvent,
                                                  this.m_notifyEvent,
                                                  msSleepTime);
                Log.TraceMsg(@"NotificationDispatcherThreadBody: woken up");
            }
        }

        /// <summary>
        /// Sends a notification to the controller notifing that data has changed
        /// for a given request.
        /// </summary>
        /// <param name="request">The request.</param>
        private void SendNotification(PersistentRequest request)
        {
            Log.TraceEntryExit(
                @"WorkerMonitor.SendNotification - entry for request '{0}'",
                request.QueryId);

            IServerConnectionManager scm = this.m_cache.ServerConnectionManager;
            // When not connected nothing is sent and PostNotificationUpdates is not called. The
            // pending changes stay on the request for a later pass.
            if (scm.IsConnected == true)
            {
                NotifyRequest notifyRequest = new NotifyRequest();
                // This timestamp is reported as TimeStamp now and later stored through
                // PostNotificationUpdates. The next notification then sends it back as
                // PreviousTimeStamp.
                DateTime thisTimeStamp = this.m_timerFactory.Now;

                notifyRequest.ControllerData = request.ControllerData;
                // Ticks are 100 ns units, written as invariant digits so the text does not depend
                // on the machine culture.
                notifyRequest.PreviousTimeStamp =
                    request.LastNotificationSent.Ticks.ToString(CultureInfo.InvariantCulture);
                notifyRequest.TimeStamp =
                    thisTimeStamp.Ticks.ToString(CultureInfo.InvariantCulture);
                notifyRequest.QueryId = request.QueryId;

                // if this is datastore query for session user, get the token
                WindowsIdentity userTokenForSessionUserQuery = null;

                List<KeyValuePair<string, string>> changedProperties =
                    new List<KeyValuePair<string, string>>();

                //
                // Because brokering doesn't subscribe directly for the session controller
                // identity
                //
                if (request.IsSessionUserRequest == false)
                {
                    // Each running session's controller session id is added to the changed set.
                    // The Contains check keeps repeated sends from adding it twice. Any failure
                    // here is swallowed, and the notification goes out without these entries.
                    try
                    {
                        // Add the ControllerSessionID for each currently running session
                        foreach (string sessionId in this.m_cache.SessionIds)
                        {
                            string controllerSessionProperty =
                                KeyName.SessionProperty(sessionId, "Brokering.ControllerSessionID");

                            if (!request.PropertiesChanged.Contains(controllerSessionProperty))
                            {
                                request.PropertiesChanged.Add(controllerSessionProperty);
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                //
                // Now go through the list of all properties which have changed
                //
                foreach (string property in request.PropertiesChanged)
                {
                    // One property name can yield several entries, for example one per session
                    // when a pattern is queried.
                    IDictionary<string, object> dictionary = this.m_cache.QueryData(property);

                    foreach (var entry in dictionary)
                    {
                        //
                        // This property is never transferable accross IWA
                        //
                        bool skipProperty = (entry.Value is WindowsIdentity);

                        // Null values are not sent, so a null in the cache is indistinguishable
                        // from absence. Only PropertiesRemoved yields null, meaning deleted.
                        if (entry.Value != null && skipProperty == false)
                        {
                            // Converting the property to its string representation
                            KeyValuePair<string, string> kvPair =
                                new KeyValuePair<string, string>(
                                    entry.Key, Convert.ToString(entry.Value, CultureInfo.InvariantCulture));

                            changedProperties.Add(kvPair);
                        }

                        //
                        // Check if this is a request for login user token update
                        //
                        if (request.IsSessionUserRequest)
                        {
                            // This is the one & only property we trying to search for
                            if (skipProperty == true)
                            {
                                userTokenForSessionUserQuery = entry.Value as WindowsIdentity;
                            }
                        }
                    }
                }

                // process removed properties
                foreach (string property in request.PropertiesRemoved)
                {
                    //
                    // The removed property is directly copied to the request, no need
                    // to query local cache
                    //
                    changedProperties.Add(new KeyValuePair<string, string>(property, null));
                }

                //
                // Now check: Are we dealing with special user token query?
                // If so we must perform special impersonation - this code is similar to
                // mapi util & worker caps
                //
                if (request.IsSessionUserRequest && (userTokenForSessionUserQuery == null))
                {
                    Log.TraceMsg("Session user request but no user impersonation token");

                    //
                    // Performing special sign & wait on session creds event, when the service wakes up
                    //   signaled Re-run the datastore query for login user token update = stops race condition
                    //
                    RequestUserToken();
                }
                else
                {
                    notifyRequest.Properties = changedProperties.ToArray();

                    IDynamicDataSink sink = null;
                    WindowsImpersonationContext impersonationContext = null;

                    // Impersonation spans only channel creation, and finally undoes it even if
                    // creation throws. Notify itself runs under the service's own identity.
                    try // Guarantee impersonation undo
                    {
                        bool supportMultipleForest = this.m_cache.SupportMultipleForestEnvironment;
                        // Do Impersonation with logged-in user creds.
                        if (request.IsSessionUserRequest && userTokenForSessionUserQuery != null)
                        {
                            Log.TraceMsg("Using impersonation token to impersonate logged in user");

                            // Impersonating forces the multiple forest flag on, whatever the cache
                            // setting is.
                            impersonationContext = userTokenForSessionUserQuery.Impersonate();

                            // Force re-set the query for MFE support (mostly slower, but needed)
                            supportMultipleForest = true;
                        }

                        //
                        // NOTE:
                        //   Since impersonation will impact both the worker process and
                        //   all underlying threads, we need to finish connecting to
                        //   the controlling here. Any extra work which will also impact
                        //   on all threads of the process *MUST* also be performed here.
                        //   (lucky msg sending is the only thing we wish to perform within this scope)
                        //
                        sink = this.m_cache.ControllerChannelFactory.CreateControllerChannel<IDynamicDataSink>(
                                                    request.SinkServices,
                                                    supportMultipleForest);

                        Log.TraceMsg(
                            @"=========>>>>> Created IDynamicDataSink Channel");


                    }
                    finally
                    {
                        //
                        // Undo the notification impersonation
                        //
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                        }
                    }

                    if (sink != null)
                    {
                        // If the channel is not an IClientChannel, it is neither closed nor
                        // aborted here.
                        IClientChannel clientSink = sink as IClientChannel;
                        bool abortSink = false;
                        try
                        {
                            Log.TraceMsg(@"  Notification.QueryId           : {0}", notifyRequest.QueryId);
                            Log.TraceMsg(@"  Notification.TimeStamp         : {0}", notifyRequest.TimeStamp);
                            Log.TraceMsg(@"  Notification.PreviousTimeStamp : {0}", notifyRequest.PreviousTimeStamp);

                            if (notifyRequest.Properties == null || notifyRequest.Properties.Length == 0)
                            {
                                Log.TraceMsg(@"  Notification.Properties        : Empty");
                            }
                            else
                            {
                                Log.TraceMsg(@"  Notification.Properties");
                                foreach (var property in notifyRequest.Properties)
                                {
                                    Log.TraceMsg(@"      {0} : {1}",
                                                   property.Key,
                                                   property.Value == null ? "Deleted" : property.Value);
                                }
                            }

                            NotifyReply reply = sink.Notify(notifyRequest);
                            // After a cancel the query is gone from m_queries, but
                            // PostNotificationUpdates still runs on this detached request object.
                            if (reply.CancelRegistration == true)
                            {
                                this.RemoveDataToBeMonitored(request.QueryId);
                            }
                            request.PostNotificationUpdates(thisTimeStamp,
                                                            reply.KeepAlivePeriod);

                            if (clientSink != null)
                            {
                                //
                                // Note: The worker spec mentioned that a new channel
                                // factory must be created for each client so it is
                                // NOT a bug to create a channel each time even though
                                // multiple creation attempts of the same type to the
                                // same service within a process is not desirable.
                                //
                                clientSink.Close();
                            }
                        }
                        catch (FaultException<Obrotro.Fenvavel.Protocol.Controller.Fault> fe)
                        {
                            Log.TraceErr("Error occured while sending notification Message: {0}, Reason: {1}", fe.Message, fe.Reason);
                            abortSink = true;
                        }
                        catch (CommunicationException ce)
                        {
                            Log.TraceErr("Comms error occured while sending notification Exception: {0}", ce);
                            abortSink = true;
                        }
                        catch (TimeoutException)
                        {
                            Log.TraceErr("Timeout occured while sending notification");
                            abortSink = true;
                        }

                        // A channel that has failed is aborted, not closed, because Close on a
                        // faulted WCF channel throws again.
                        if (abortSink && (clientSink != null))
                        {
                            //
                            // The triple A method to prevent any resource leaks
                            // (http://msdn.microsoft.com/en-us/library/aa355056.aspx):
                            // Close The ClientInCaseOfError reduced to clientSink.Abort()
                            //
                            clientSink.Abort();
                        }
                    }
                    else
                    {
                       Log.TraceErr(@"No valid sink service was found, notification not sent");
                    }
                }
            }
            else
            {
                Log.TraceErr("The VDA is not registered; notifications will not be sent to the Broker.");
            }
            Log.TraceEntryExit(
                @"WorkerMonitor.SendNotification - exit for request '{0}'",
                request.QueryId);
        }

        // An event handler for data changed
        internal void OnDataChanged(DataStoreEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // Events whose opaque data is not a QueryKey were not registered by this class and are
            // ignored.
            QueryKey key = args.OpaqueData as QueryKey;

            if (key == null)
            {
                //
                // This is an event we did not subscribe for and/or are not interested in
                //
                return;
            }

            Log.TraceEntryExit("WorkerMonitor.OnDataChanged entry, query '{0}'", key.QueryId);

            //
            // See if this query is still around; ignore the event if it's not; it's probably
            // an overdue event which sneaked through immediately after removing the query.
            //

            PersistentRequest request;
            lock (this.m_queries)
            {
                // A query removed after its listener fired is no longer in the dictionary, so its
                // late events are dropped.
                if (!this.m_queries.TryGetValue(key.QueryId, out request))
                {
                    return;
                }
            }

            string propertyName = key.Property;
            // Worked example: the pattern "Session.*.Foo" with EventKeyElement "3" becomes
            // "Session.3.Foo". With no EventKeyElement the pattern name is kept unchanged.
            if ((args.EventKeyElement != null) && (propertyName.StartsWith(SessionQueryPrefix, StringComparison.Ordinal)))
            {
                propertyName = "Session." + args.EventKeyElement +
                     propertyName.Substring(SessionQueryPrefix.Length);
            }

            lock (request)
            {
                //
                // Record the time the first event was received (used to delay notification)
                //
                if (request.FirstEventReceived == null)
                {
                    // Set only while it is null, so a burst of events keeps the time of the first
                    // one, and the callback delay is measured from that event.
                    request.FirstEventReceived = (DateTime?)this.m_timerFactory.Now;
                }

                switch (args.Type)
                {
                    case ChangeType.Add: //Intentional fall to next case
                    case ChangeType.Update:
                        request.PropertiesChanged.Add(propertyName);
                        break;
                    case ChangeType.Delete:
                        // A removal is recorded only when the watched property is exactly the
                        // "Session.*" pattern and a session is named. Every other removal is
                        // dropped and never reaches the controller.
                        if (args.EventKeyElement != null && key.Property == WorkerMonitor.SessionQueryPrefix)
                        {
                            request.PropertiesRemoved.Add(propertyName);
                        }
                        break;
                    default:
                        // This should not happen.
                        Log.TraceErr("An data store event of unknown type was received");
                        break;
                }
            }

            //
            // Wake up the notification dispatcher thread which runs within a
            // short timespan to investigate this.
            //
            this.m_notifyEvent.Set();

            Log.TraceEntryExit("WorkerMonitor.OnDataChanged exit");
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Gets the minimum of two dates.
        /// </summary>
        /// <param name="value1">The first date.</param>
        /// <param name="value2">The second date.</param>
        /// <returns>The earliest of the two.</returns>
        private static DateTime Min(DateTime value1, DateTime value2)
        {
            return value1 < value2 ? value1 : value2;
        }

        /// <summary>
        /// Gets the maximum of two dates.
        /// </summary>
        /// <param name="value1">The first date.</param>
        /// <param name="value2">The second date.</param>
        /// <returns>The latest of the two.</returns>
        private static DateTime Max(DateTime value1, DateTime value2)
        {
            return value1 > value2 ? value1 : value2;
        }
        
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //
                // The destructor is called (the host is shutting down); shut down the
                // notification dispatcher (which is normally waiting in a WaitForMultiple
                // call).
                //
                this.m_isTerminating = true;
                if (this.m_notificationThread != null)
                {
                    this.m_notifyEvent.Set();
                    // Join waits for any SendNotification in progress to finish. The events below
                    // are closed only after this, so the thread never waits on a closed handle.
                    this.m_notificationThread.Join();
                    this.m_notificationThread = null;
                }

                // The null checks make a second Dispose a no-op.
                if (this.m_notifyEvent != null)
                {
                    this.m_notifyEvent.Close();
                    this.m_notifyEvent = null;
                }

                if (this.m_notificationThreadSleptEvent != null)
                {
                    // Signalled before closing, so a test waiting on NotificationSleep is released
                    // rather than left waiting.
                    this.m_notificationThreadSleptEvent.Set();
                    this.m_notificationThreadSleptEvent.Close();
                    this.m_notificationThreadSleptEvent = null;
                }
            }
        }

        #endregion

        #region Token request for FMA code

        /// <summary>
        /// Requests the Windows security token for the interactive user whose session
        /// created this process.
        /// Applicable to client session-1 or single-process client windows platform.
        /// (FMA specific)
        /// </summary>
        private static void RequestUserToken()
        {
            Log.TraceEntryExit("WorkerMonitor.RequestUserToken entry. ");
            
            EventWaitHandle renewToken = null; // this should never be null

            try
            {
                Log.TraceMsg("Now opening CTX_SessionIdentity_EVENT.");
                // Modify rights are enough to Set the event. Only "not found", "access denied" and
                // I/O errors are logged and swallowed; any other exception reaches the caller.
                renewToken =
                    EventWaitHandle.OpenExisting(@"Global\CTX_SessionIdentity_EVENT",
                    EventWaitHandleRights.Modify);

                Log.TraceMsg("Now signaling the event.");
                renewToken.Set();

                Log.TraceMsg("Now closing the event handle.");
                renewToken.Close();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Log.TraceMsg("CTX_SessionIdentity_EVENT was not found.");
            }
            catch (UnauthorizedAccessException uae)
            {
                Log.TraceMsg("CTX_SessionIdentity_EVENT event exists, but unauthorized access: {0}", uae.Message);
            }
            catch (System.IO.IOException ioe)
            {
                // Should not fail
                Log.TraceMsg("WIN32 IO exception occured when opening CTX_SessionIdentity_EVENT event: {0}", ioe.Message);
            }

            Log.TraceEntryExit("WorkerMonitor.RequestUserToken exit");

        }

        #endregion

        /// <summary>
        /// A subclass just for publicly visible query identification
        /// </summary>
        internal class QueryKey : IEquatable<QueryKey>
        {
            private string m_queryId;
            private string m_property;

            public QueryKey(string queryId, string property)
            {
                this.m_queryId = queryId;
                this.m_property = property;
            }

            public string QueryId
            {
                get
                {
                    return m_queryId;
                }
            }

            public string Property
            {
                get
                {
                    return m_property;
                }
            }

            #region IEquatable<QueryKey> Members
            public bool Equals(QueryKey other)
            {
                // upon me, i can not compare with null, this would return a immediate false
                if (other == null)
                {
                    return false;
                }

                // Both fields are compared with ordinal string equality, and two null fields count
                // as equal.
                return ((this.m_queryId == other.m_queryId) && (this.m_property == other.m_property));
            }
            #endregion
        }
    }
}
