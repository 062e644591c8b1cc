using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Globalization;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// This class provides the implementation of the IDynamicDataQuery interface.
    /// It answers queries from a datasink and registers the query for later change notifications.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DataQueryService : IDynamicDataQuery
    {
        /// <summary>
        /// Reserved QueryId used to identify queries about the FTA information
        /// </summary>
        private const string FtaQueryId = "FTAQuery";

        #region Private data

        /// <summary>
        /// The static object we can use to cache the agent's instance
        /// </summary>
        private static IWorkerStateCache cache;

        /// <summary>
        /// The static object we can use to create timers
        /// </summary>
        private static ITimerFactory timerFactory;

        #endregion

        #region Public methods

        /// <summary>
        /// Called once at service startup by Program.Main()
        /// This hands off the external state object that we want the runtime instances of this service to use.
        /// </summary>
        /// <param name="cache">agent state object, which we also expose as a public APIs.</param>
        public static void Initialize(IWorkerStateCache cache)
        {
            Initialize(cache, new Win32TimerFactory());
        }

        /// <summary>
        /// This variant of the Initialize routine is used by unit tests, since it allows the timer factory to be mocked up.
        /// for unit testing purposes.
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="timerFactory"></param>
        internal static void Initialize(IWorkerStateCache cache, ITimerFactory timerFactory)
        {
            DataQueryService.cache = cache;
            DataQueryService.timerFactory = timerFactory;
        }

        #endregion

        #region IDynamicDataQuery Members

        /// <summary>
        /// Reads the data. This is called in response to a request from a data sink for information
        /// about the current machine, session, policy, etc.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The reply.</returns>
        public GetReply Get(GetRequest request)
        {
            Log.TraceEntryExit("WorkerMonitor.Get - entry");

            try
            {
                // Any null request or null property name fails here with a ParseError fault before
                // anything is logged or cached. A null Query is replaced by an empty one, which
                // makes the reply an empty bootstrap answer.
                ValidateRequest(request);

                Log.TraceMsg("=========>>>>> WorkerMonitor.Get - query '{0}', {1} properties", request.QueryId,
                    request.Query.Properties.Count);

                // The property list is always created, so callers get an empty list rather than
                // null when nothing matches.
                GetReply reply = new GetReply();
                reply.Properties = new List<KeyValuePair<string, string>>();

                //If this query is for the Workstation Agent FTA information,
                //return a completely different response
                if (FtaQueryId == request.QueryId)
                {
                    // The FTA query skips caching, monitoring and controller-contact notification.
                    // It returns one property whose value is the whole XML document built from the
                    // registry at this moment.
                    var ftaData = new FtaModel();
                    reply.Properties.Add(
                        new KeyValuePair<string, string>("Fta Query Results", ftaData.ToString())
                        );
                    Log.TraceEntryExit("WorkerMonitor.Get - exit");
                    return reply;
                }


                // For all the properties being asked for, for now synchronously get the current data from the in-memory performance data cache
                DateTime queryTimestamp = timerFactory.Now;
                // The QueryExpression reference is taken before ReplaceWildcard runs.
                // ReplaceWildcard swaps in a new Properties list on this same object, so the loop
                // below sees the expanded list.
                QueryExpression qe = request.Query;

                // we convert 'Session.*' into a set of wildcard queries to DSS to maintain legacy behavior
                ReplaceWildcard(request);
                
                // Each requested name can yield many cache entries, for example a wildcard. All of
                // them go into the reply.
                foreach (string property in qe.Properties)
                {
                    Log.TraceMsg("    property '{0}' synchronous result:", property);

                    IDictionary<string, object> propertyValues = 
                        cache.QueryData(property);

                    foreach (KeyValuePair<string, object> kvp in propertyValues)
                    {
                        // Null values are dropped rather than sent. A null value in the reply is
                        // reserved for deleted properties, which are added further down.
                        if (kvp.Value != null)
                        {
                            // Values are formatted with the invariant culture, so numbers and
                            // dates read the same whatever the machine's locale is.
                            var keyValue = new KeyValuePair<string, string>(
                                kvp.Key, Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));

                            reply.Properties.Add(keyValue);

                            Log.TraceMsg("          {0} : {1}", keyValue.Key, keyValue.Value);
                        }
                    }
                }

                // Send any deleted items queued due to a notification failure
                // (do this in a try/catch since we're only rejoicing in the fact that DSS is up and running again - don't want to
                // pollute with spurious error messages, for the cases when the query came from a DS that we have no prior records of.)
                try
                {
                    // A QueryId with no persistent request shows up as ArgumentNullException or
                    // KeyNotFoundException. Both are swallowed below, so a first-time or unknown
                    // sink still gets a normal reply.
                    var persistentRequest = cache.WorkerMonitor.GetPersistentRequest(request.QueryId);
                    // Lock around iteration/PostNotificationUpdates to ensure that no new deleted properties are added while we modify the query.
                    // See also WorkerMonitor.MasterCollector.TransmitNotificationForChangedProperties()
                    lock (persistentRequest)
                    {
                        Log.TraceMsg(
                            "Found previously registered persistent request, reading deleted properties which have not been sent to the data sink service");
                        foreach (string value in persistentRequest.PropertiesRemoved)
                        {

                            // A null value marks the key as deleted for the receiver.
                            var kvp = new KeyValuePair<string, string>(value, null);
                            reply.Properties.Add(kvp);
                            Log.TraceMsg("          {0} : Deleted", kvp.Key);
                        }
                        // This is called under the same lock as the read of PropertiesRemoved, so
                        // removals added concurrently cannot slip between being sent and being
                        // cleared.
                        persistentRequest.PostNotificationUpdates(queryTimestamp, request.KeepAlivePeriod);
                    }
                }
                catch (ArgumentNullException)
                {
                    // no queued notification failures for this datastore
                }
                catch (KeyNotFoundException)
                {
                    // no queued notification failures for this datastore
                }

                //Send the request to the monitor for async processing
                SendRequestToMonitor(request, queryTimestamp);

                //(dataquery serves info to the dss, thereby indicating that controller is contacting this WA. )
                // only notify Servercm. when not bootstrap Query.
                if (request.Query.Properties.Count != 0)
                {
                    // A query with no properties counts as a bootstrap query and does not count as
                    // controller contact. A query that was null becomes empty in ValidateRequest,
                    // so it is also treated as bootstrap.
                    cache.ServerConnectionManager.NotifyContactedByController();
                }

                // Entry timestamp.
                reply.Timestamp = queryTimestamp.Ticks.ToString(CultureInfo.InvariantCulture);

                // The timestamp is the moment taken before the cache was read. Notifications are
                // monitored from this same instant, so changes after it are not lost.
                Log.TraceEntryExit("WorkerMonitor.Get - exit");
                return reply;
            }
            catch (Exception exp)
            {
                // The exception is logged and rethrown unchanged, so WCF still sees the original
                // fault or exception.
                Log.TraceMsg(
                    "DataQueryService.Get: Exception thrown during service action:\n{0}", exp);
                throw;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Validates the request.
        /// </summary>
        /// <param name="request">The request.</param>
        private static void ValidateRequest(GetRequest request)
        {
            // One Fault instance is shared by every check. Only the first failing check fills it
            // in and throws.
            Fault f = new Fault();

            if (request == null)
            {
                Log.TraceErr("DataQueryService.ValidateRequest - request is null");
                {
                    f.Message = "request is null";
                    f.Reason = ErrorType.ParseError;
                    throw new FaultException<Fault>(f);
                }
            }

            if (request.Query == null)
            {
                // A missing query is treated as an empty one, not as an error.
                request.Query = new QueryExpression();
                request.Query.Properties = new List<string>();
            }

            if (request.Query.Properties == null)
            {
                Log.TraceErr("DataQueryService.ValidateRequest - request's query properties is null");
                {
                    f.Message = "Request's Query Expression's Property is null";
                    f.Reason = ErrorType.ParseError;
                    throw new FaultException<Fault>(f);
                }
            }

            foreach (string property in request.Query.Properties)
            {
                if (property == null)
                {
                    Log.TraceErr("DataQueryService.ValidateRequest - request's query properties contains null");
                    {
                        f.Message = "Request's Query Expression contains Property which is null";
                        f.Reason = ErrorType.ParseError;
                        throw new FaultException<Fault>(f);
                    }
                }
            }
        }

        /// <summary>
        /// Replace 'Session.*' with a set of wildcard querys to DSS (this preserves the legacy behavior)
        /// </summary>
        /// <param name="request"></param>
        private static void ReplaceWildcard(GetRequest request)
        {
            IList<string> properties = new List<string>(request.Query.Properties);

            // The loop runs over the original list and edits the copy, because removing from the
            // list being enumerated would throw InvalidOperationException. Each "Session.*"
            // becomes four patterns of one to four levels. A duplicate entry is expanded twice.
            foreach (string property in request.Query.Properties)
            {
                if (property == "Session.*")
                {
                    properties.Remove(property);
                    properties.Add("Session.*");
                    properties.Add("Session.*.*");
                    properties.Add("Session.*.*.*");
                    properties.Add("Session.*.*.*.*");
                }
            }

            request.Query.Properties = properties;
        }

        /// <summary>
        /// Sends the request to monitor properties.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="startTime">Only send notifications for changes occurring after this time.</param>
        private static void SendRequestToMonitor(GetRequest request, DateTime startTime)
        {
            Log.TraceEntryExit("SendRequestToMonitor - entry");

            //If the request contains sinkServices, monitor the data for notifications being sent to the 
            //sink services asynchronously, else remove it from the worker monitor
            if (HasSinkServices(request))
            {
                // The start time is stored as ticks in invariant format, matching the reply
                // timestamp, so monitoring begins exactly where this reply ends.
                request.StartFromTimestamp = startTime.Ticks.ToString(CultureInfo.InvariantCulture);
                cache.WorkerMonitor.AddDataToBeMonitored(request);
            }
            else
            {
                // With no sinks, an existing subscription is dropped. An empty QueryId has nothing
                // to drop, so the removal is skipped.
                if (!string.IsNullOrEmpty(request.QueryId))
                {
                    cache.WorkerMonitor.RemoveDataToBeMonitored(request.QueryId);
                }
            }

            Log.TraceEntryExit("SendRequestToMonitor - exit");
        }


        /// <summary>
        /// Tells us whether a Request object has an SinkServices property set.
        /// </summary>
        /// <param name="request">Request object.</param>
        /// <returns>True if the IWorker object has an SinkServices collection property set, false otherwise.</returns>
        private static bool HasSinkServices(GetRequest request)
        {
            if (request == null)
            {
                return false;
            }

            if (request.SinkServices == null)
            {
                return false;
            }

            // An empty sink list counts the same as none.
            return request.SinkServices.Count > 0;
        }

        #endregion
    }

}
