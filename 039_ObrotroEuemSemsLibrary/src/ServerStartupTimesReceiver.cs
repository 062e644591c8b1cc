/*
 * Collects server startup timings and application launch timings for one session and publishes
 * them as events. RecordStartupMetric feeds numbered metrics into a startup event that is created
 * on first use. It turns START_/END_ pairs into durations. INIT_COMPLETE then publishes the event
 * at once, or after a delay so that a heavyweight reconnection can cancel it. Launch tracking runs
 * from RecordApplicationLaunchStart, through child-process notifications, to
 * RecordProcessInputIdle, which publishes one launch event per process that reaches input idle. A
 * callback must be registered before launches are recorded, and the session-activity events
 * subscribed in the constructor drive the discard and final publish of the held event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.Library.MethodCallProcessing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach this object
    /// through a proxy rather than a copy.
    /// </summary>
    internal class ServerStartupTimesReceiver : MarshalByRefObject, IServerStartupReceiver, IServerStartupMetrics
    {
        #region Timeout-related constants
        public const uint ApplicationLaunchTimeoutClientDisableValue = 0; // Value that means the client ignores the timeout for launches.

        public const uint ApplicationLaunchTimeoutLowestValueInSeconds = 1; // Lowest allowed timeout value for Application Launch activity.

        public const uint ApplicationLaunchTimeoutDefaultValueInSeconds = 600; // Default timeout value for Application Launch activity.

        public const uint ApplicationLaunchTimeoutHighestValueInSeconds = 3600; // Highest allowed timeout value for Application Launch activity.

        /// <summary>
        /// GetLaunchTimeLimit turns this value into ApplicationLaunchTimeoutClientDisableValue
        /// before handing it to the callback.
        /// </summary>
        public const uint ApplicationLaunchTimeoutDisableValue = UInt32.MaxValue; // Set the value to this to disable the timeout so process is never timed-out.

        public const String ApplicationLaunchTimeoutKeyName = "ApplicationLaunchTimeout"; // The hive name that the per-machine registry override value is stored in.

        #endregion

        /// <summary>
        /// Default for minServerStartupMS, which StartupTimesReconnectTimeoutMS can override.
        /// </summary>
        private const uint MinServerStartupMS = 10000;

        #region LaunchInProgress implementation

        /// <summary>
        /// Tracks one application launch: its cookie, plus the processes (the root and any reported
        /// children) that have not yet reached input idle.
        /// </summary>
        private class LaunchInProgress
        {
            /// <summary>
            /// Shared by every instance, so cookies are unique across all receivers in the process:
            /// the first launch gets 0, the next 1, and so on.
            /// </summary>
            private static uint nextLaunchCookieValue = 0;

            private uint cookie;

            private uint launchProcessId;

            private string applicationName;

            private DateTime creationTime;

            /// <summary>
            /// Null when no queued LAUNCH_REQUEST_TIME was waiting at launch start.
            /// </summary>
            private DateTime? requestTime;

            /// <summary>
            /// Starts with the root process; AddProcess adds children, and ProcessComplete removes
            /// each one as it goes idle.
            /// </summary>
            private List<uint> nonIdleProcesses;

            public uint Cookie
            {
                get { return cookie; }
            }

            /// <summary>
            /// True once every tracked process has gone idle; RecordProcessInputIdle then retires
            /// the launch.
            /// </summary>
            public Boolean IsCompleted
            {
                get { return nonIdleProcesses.Count == 0; }
            }

            public Boolean IsKnownProcess(uint processId)
            {
                return nonIdleProcesses.Contains(processId);
            }

            public LaunchInProgress(uint processId, String name, DateTime creationTime, DateTime? requestTime)
            {
                // The counter is static, so launches built by different receivers on different
                // threads share it; the lock stops two launches from getting the same cookie.
                lock (cookieLock)
                {
                    cookie = nextLaunchCookieValue++;
                }
                launchProcessId = processId;
                this.applicationName = name;
                this.creationTime = creationTime;
                this.requestTime = requestTime;
                this.nonIdleProcesses = new List<uint>();
                this.nonIdleProcesses.Add(processId);
            }

            public void AddProcess(uint processId)
            {
                nonIdleProcesses.Add(processId);
            }

            /// <summary>
            /// Takes the process out of the pending set and builds its launch event; List.Remove
            /// does nothing if the process is no longer in the list.
            /// </summary>
            public SemsApplicationLaunchEventArgs ProcessComplete(uint sessionId, string semsSessionId, uint processId, DateTime idleTime, DateTime publishTime, String processPath)
            {
                nonIdleProcesses.Remove(processId);

                DateTime? creationTimeArgValue = null;
                // Only the root process event carries the creation time; child events pass null
                // there.
                if (launchProcessId == processId)
                {
                    creationTimeArgValue = creationTime;
                }

                return new SemsApplicationLaunchEventArgs(publishTime, sessionId, semsSessionId, cookie, processId, applicationName, processPath, requestTime, creationTimeArgValue, idleTime);
            }

#region Member Variables
            private static Object cookieLock = new Object(); // Dedicated lock object for cookie allocation.
#endregion
        }

#endregion
        private readonly ISemsTrace trace;


        private readonly ITimestampSource timestampSource;


        private readonly ISemsMetricsPublisher publisher;


        private readonly IProcessNotificationSupport processNotification;

        private readonly String winstationName;


        private string semsSessionId;

        private uint sessionId;

        private ISmcSession smcSession;

        private ISemsServerStartupCallback callback;

        private ISessionActivity sessionActivity;


        /// <summary>
        /// OS major version, read once per instance; CASD handling depends on whether it exceeds 5.
        /// </summary>
        private int WinVer = Environment.OSVersion.Version.Major;
        private ISemsObjectFactory factory;


        /// <summary>
        /// storedLsesd, storedCosd and storedPlsd hold a START_ value until the matching END_
        /// arrives; null means no start is pending.
        /// </summary>
        private uint? storedLsesd = null;

        private uint? storedCosd = null;

        /// <summary>
        /// Sums CASD values until END_COSD, which subtracts the total from the COSD span and
        /// reports the total as Casd.
        /// </summary>
        private uint? storedCasd = null;

        private uint? storedPlsd = null;

        /// <summary>
        /// Holds the END_SCSD value on the branch where connect time is only read at INIT_COMPLETE.
        /// </summary>
        private uint storedEndScsd;

        /// <summary>
        /// FIFO of LAUNCH_REQUEST_TIME values; each new launch takes the oldest one as its request
        /// time.
        /// </summary>
        private Queue<uint> storedLaunchRequestTimes;

        /// <summary>
        /// Connect time read from smcSession, the base for Scsd and Sssd; it stays zero until
        /// END_SCSD or INIT_COMPLETE reads it.
        /// </summary>
        private uint connectTime;
        /// <summary>
        /// Startup duration below which publishing is delayed to wait for a reconnection;
        /// StartupTimesReconnectTimeoutMS can change it.
        /// </summary>
        private uint minServerStartupMS = MinServerStartupMS;
        /// <summary>
        /// Set by SessionReconnectedHandler; while it is true, publishEvent drops the held event
        /// instead of publishing it.
        /// </summary>
        private bool reconnectionInProgress;


        /// <summary>
        /// Created by the startupTimesEvent getter and cleared by publishEvent or by a disconnect
        /// during reconnection; CopyData replaces it.
        /// </summary>
        private SemsServerStartupTimesEventArgs storedEvent = null;

        private readonly Object storedEventLock = new Object(); // Guards storedEvent and reconnectionInProgress across threads.

        /// <summary>
        /// Active launches keyed by cookie; an entry leaves when all its processes go idle, or when
        /// the callback is deregistered.
        /// </summary>
        private Dictionary<uint, LaunchInProgress> currentActiveLaunches;


        /// <summary>
        /// RecordStartupMetric casts the incoming int straight to this enum, so declaration order
        /// fixes each metric's number: END_SCSD is 0, COSD is 1, and so on through END_PLSD at 15.
        /// </summary>
        private enum ServerStartupMetric
        {
            END_SCSD,
            COSD,
            CONSD,
            CASD,
            PLSD,
            START_LSESD,
            END_LSESD,
            DMSD,
            PCSD,
            INIT_COMPLETE,
            LAUNCH_REQUEST_TIME,
            PNCOSD,
            START_COSD,
            END_COSD,
            START_PLSD,
            END_PLSD
        }

        /// <summary>
        /// Every reference argument is checked for null, but sessionId is not. The constructor
        /// subscribes to three session-activity events, and SessionTerminatedHandler removes those
        /// subscriptions again.
        /// </summary>
        internal ServerStartupTimesReceiver(
           ISemsObjectFactory factory,
           ISemsMetricsPublisher publisher,
           ITimestampSource timestampSource,
           ISessionActivity sessionActivity,
           IProcessNotificationSupport processNotification,
           uint sessionId,
           string semsSessionId,
           string winstationName)
        {
            if (factory == null) { throw new ArgumentNullException("factory"); }
            if (publisher == null) { throw new ArgumentNullException("publisher"); }
            if (timestampSource == null) { throw new ArgumentNullException("timestampSource"); }
            if (sessionActivity == null) { throw new ArgumentNullException("sessionActivity"); }
            if (processNotification == null) { throw new ArgumentNullException("processNotification"); }
            if (winstationName == null) { throw new ArgumentNullException("winstationName"); }
            if (semsSessionId == null) { throw new ArgumentNullException("semsSessionId"); }

            this.factory = factory;
            this.trace = factory.CreateISemsTrace();
            this.timestampSource = timestampSource;
            this.publisher = publisher;
            this.processNotification = processNotification;
            this.sessionActivity = sessionActivity;
            this.sessionId = sessionId;
            this.semsSessionId = semsSessionId;
            this.winstationName = winstationName;

            // For every product type except the one tested here, smcSession is created now; for
            // that type, INIT_COMPLETE creates it on first use.
            if (ProductInformation.Product != ProductType.XenDesktop)
            {
                smcSession = factory.CreateSmcSession(sessionId);
            }

            storedLaunchRequestTimes = new Queue<uint>();
            currentActiveLaunches = new Dictionary<uint, LaunchInProgress>();

            this.sessionActivity.ClientDisconnectionEventHandler += new EventHandler<SemsClientDisconnectionNotificationEventArgs>(ClientDisconnectionHandler);
            this.sessionActivity.SessionTerminationEventHandler += new EventHandler<SemsSessionTerminationNotificationEventArgs>(SessionTerminatedHandler);
            this.sessionActivity.SessionReconnectionEventHandler += new EventHandler<SemsSessionReconnectionNotificationEventArgs>(SessionReconnectedHandler);
        }

        /// <summary>
        /// A disconnect during a reconnection discards the held event, since the reconnection will
        /// bring new startup times; the flag is cleared either way.
        /// </summary>
        internal void ClientDisconnectionHandler(object sender, EventArgs e)
        {
            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "ClientDisconnectionHandler: called for session {0}", SessionId);
            lock (storedEventLock)
            {
                if (reconnectionInProgress)
                {
                    trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "ClientDisconnectionHandler: discarding saved event due to reconnect status");
                    storedEvent = null;
                }

                reconnectionInProgress = false;
            }
        }

        /// <summary>
        /// Only raises the flag; the held event is dropped by the next disconnect or publish while
        /// the flag stays set.
        /// </summary>
        internal void SessionReconnectedHandler(object sender, EventArgs e)
        {
            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "SessionReconnectedHandler: Startup collection notified that a heavyweight reconnection is occuring.");
            lock (storedEventLock)
            {
                reconnectionInProgress = true;
            }
        }

        /// <summary>
        /// Does a final publish of anything still held, then detaches from sessionActivity.
        /// Removing with new delegate instances works because delegates compare equal by target and
        /// method.
        /// </summary>
        internal void SessionTerminatedHandler(object sender, EventArgs e)
        {
            publishEvent();

            sessionActivity.ClientDisconnectionEventHandler -= new EventHandler<SemsClientDisconnectionNotificationEventArgs>(ClientDisconnectionHandler);
            sessionActivity.SessionTerminationEventHandler -= new EventHandler<SemsSessionTerminationNotificationEventArgs>(SessionTerminatedHandler);
            sessionActivity.SessionReconnectionEventHandler -= new EventHandler<SemsSessionReconnectionNotificationEventArgs>(SessionReconnectedHandler);
        }

        /// <summary>
        /// Creates the event on first access after each publish or discard, so every metric written
        /// in RecordStartupMetric goes to the same instance until it is published.
        /// </summary>
        private SemsServerStartupTimesEventArgs startupTimesEvent
        {
            get
            {
                lock (storedEventLock)
                {
                    if (storedEvent == null)
                    {
                        storedEvent = new SemsServerStartupTimesEventArgs(sessionId, semsSessionId);
                    }
                    return storedEvent;
                }
            }
        }

        /// <summary>
        /// Publishes only when an event exists and no reconnection is flagged, and stamps it first.
        /// The event is cleared in every case, so later metrics start a new one. Callers that
        /// already hold storedEventLock can call this method because the lock is re-entrant.
        /// </summary>
        private void publishEvent()
        {
            lock (storedEventLock)
            {
            trace.WriteLine(SemsTraceComponent.MetricProcessing, SemsTraceMetric.Startup, "publishEvent: stored event = {0}, reconnection = {1}", storedEvent, reconnectionInProgress);
            if (storedEvent != null && !reconnectionInProgress)
            {
                storedEvent.Timestamp = timestampSource.Timestamp;
                publisher.Publish(this, storedEvent);
            }

            storedEvent = null;
            }
        }

        /// <summary>
        /// Pairs the launch with the oldest queued request time, if there is one, and registers it;
        /// Dictionary.Add throws if the cookie is already present.
        /// </summary>
        private uint InitLaunchCookieState(uint launchProcessId, String applicationName, DateTime creationTime)
        {
            DateTime? requestTime = null;
            if (storedLaunchRequestTimes.Count > 0)
            {
                requestTime = timestampSource.TimestampFor(storedLaunchRequestTimes.Dequeue());
            }

            LaunchInProgress launch = new LaunchInProgress(launchProcessId, applicationName, creationTime, requestTime);
            currentActiveLaunches.Add(launch.Cookie, launch);
            return launch.Cookie;
        }

        /// <summary>
        /// Entry point for startup metrics. A metricId outside the enum reaches the default case
        /// and throws ArgumentOutOfRangeException. Plain values overwrite the matching field;
        /// START_ values are held, and the matching END_ stores the difference.
        /// </summary>
        public void RecordStartupMetric(int metricId, uint metricValue)
        {
            ServerStartupMetric serverStartupMetric = (ServerStartupMetric)metricId;
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup, "ServerStartup: Session {0}, winstation {1}, received {2} for {3}",
                sessionId, 
                winstationName, 
                metricValue, 
                serverStartupMetric);
            uint? cosdValue;

            switch (serverStartupMetric)
            {
                case ServerStartupMetric.END_SCSD:
                    // Note: ICA start is taken from the OS, but the server is not yet ready until fully connected and logged on.
                    if (ProductInformation.Product != ProductType.XenDesktop)
                    {
                        // Scsd is the END_SCSD time minus connect time, and StartTime is that
                        // connect time converted to a DateTime.
                        connectTime = smcSession.ConnectTime;
                        startupTimesEvent.Scsd = metricValue - connectTime;
                        startupTimesEvent.StartTime = timestampSource.TimestampFor(connectTime);

                    }
                    else
                    {
                        // Held until INIT_COMPLETE, which reads connect time and computes Scsd
                        // from it.
                        storedEndScsd = metricValue;
                    }
                    break;

                case ServerStartupMetric.COSD:
                    startupTimesEvent.Cosd = metricValue;
                    // A direct COSD value replaces any pending START_COSD.
                    storedCosd = null;
                    break;

                case ServerStartupMetric.START_COSD:
                    storedCosd = metricValue;
                    break;

                case ServerStartupMetric.END_COSD:
                    if (storedCosd != null)
                    {
                        // Example: START_COSD 1000, CASD 200 and 300, then END_COSD 4000 gives
                        // 3000 minus 500, so Cosd is 2500 and Casd is 500.
                        cosdValue = metricValue - storedCosd;
                        storedCosd = null;
                        if (storedCasd != null)
                        {
                            startupTimesEvent.Casd = storedCasd;
                            cosdValue -= storedCasd;
                            storedCasd = null;
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "Couldn't report CASD because it is null. Reported COSD may be invalid.");
                        }
                        startupTimesEvent.Cosd = cosdValue;
                    }
                    else
                    {
                        trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "Received END_COSD with no corresponding START_COSD");
                    }
                    break;

                case ServerStartupMetric.PNCOSD:
                    startupTimesEvent.Pncosd = metricValue;
                    break;

                case ServerStartupMetric.CONSD:
                    startupTimesEvent.Consd = metricValue;
                    break;

                case ServerStartupMetric.CASD:
                    // When the OS major version exceeds 5 and the product check passes, CASD
                    // values are summed for END_COSD to use; otherwise each value is reported
                    // directly.
                    if ((WinVer > 5) && (ProductInformation.Product == ProductType.XenApp))
                    {
                        if (storedCasd == null)
                            storedCasd = 0;
                        storedCasd += metricValue;
                    }
                    else
                    {
                        startupTimesEvent.Casd = metricValue;
                    }
                    break;

                case ServerStartupMetric.PLSD:
                    startupTimesEvent.Plsd = metricValue;
                    // A direct PLSD value replaces any pending START_PLSD.
                    storedPlsd = null;
                    break;

                case ServerStartupMetric.START_PLSD:
                    storedPlsd = metricValue;
                    break;

                case ServerStartupMetric.END_PLSD:
                    if (storedPlsd != null)
                    {
                        // Example: START_PLSD 5000 and END_PLSD 7500 give Plsd 2500.
                        startupTimesEvent.Plsd = metricValue - storedPlsd;
                        storedPlsd = null;
                    }
                    else
                    {
                        trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "Received END_PLSD with no corresponding START_PLSD");
                    }
                    break;

                case ServerStartupMetric.START_LSESD:
                    storedLsesd = metricValue;
                    break;

                case ServerStartupMetric.END_LSESD:
                    if (storedLsesd != null)
                    {
                        startupTimesEvent.Lsesd = metricValue - storedLsesd;
                        storedLsesd = null;
                    }
                    else
                    {
                        trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "Received END_LSESD with no corresponding START_LSESD");
                    }
                    break;

                case ServerStartupMetric.DMSD:
                    startupTimesEvent.Dmsd = metricValue;
                    break;

                case ServerStartupMetric.PCSD:
                    startupTimesEvent.Pcsd = metricValue;
                    break;

                case ServerStartupMetric.INIT_COMPLETE:
                {
                    // On this branch smcSession is created if it is absent, and Scsd uses
                    // storedEndScsd; if END_SCSD never arrived, that value is zero.
                    if (ProductInformation.Product == ProductType.XenDesktop)
                    {
                        if (null == smcSession)
                        {
                            smcSession = factory.CreateSmcSession(sessionId);
                        }

                        connectTime = smcSession.ConnectTime;
                        startupTimesEvent.Scsd = storedEndScsd - connectTime;
                        startupTimesEvent.StartTime = timestampSource.TimestampFor(connectTime);
                    }
                    // Sssd spans the whole startup, from connect time to INIT_COMPLETE.
                    startupTimesEvent.Sssd = metricValue - connectTime;
                    startupTimesEvent.EndTime = timestampSource.TimestampFor(metricValue);

                    // In the event that we get disconnected at this point, we delay publishing the startup times event to 
                    // see if a reconnect occurs. If it does, we don't publish the event at all since we have a heavyweight
                    // reconnection and so have new startup times.
                    if (startupTimesEvent.Sssd < minServerStartupMS)
                    {
                        // Example: with minServerStartupMS at 10000 and Sssd at 3000, publishing
                        // waits 7000 ms.
                        uint delayInMs = minServerStartupMS - (uint)startupTimesEvent.Sssd;
                        trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup, "Delaying publishing of server startup event for {0}ms in case reconnecting", delayInMs);

                        // The delayed publish runs on a pool thread; it publishes only if the
                        // held event is still the one stored when the delay began.
                        SemsServerStartupTimesEventArgs pendingEvent = startupTimesEvent;
                        ThreadPool.QueueUserWorkItem(
                            delegate(object ignore)
                            {
                                Thread.Sleep((int)delayInMs);
                                lock (storedEventLock)
                                {
                                    // The held event no longer matches after a disconnect during
                                    // reconnection, after an earlier publish, or after CopyData
                                    // has replaced it.
                                    if (storedEvent == pendingEvent)
                                    {
                                        publishEvent();
                                    }
                                }
                            }
                        );
                    }
                    else
                    {
                        // At or above the threshold the event is published at once, still subject
                        // to the reconnection flag in publishEvent.
                        publishEvent();
                    }

                    break;
                }
                case ServerStartupMetric.LAUNCH_REQUEST_TIME:
                    // Queued for InitLaunchCookieState, which takes one value per launch in
                    // arrival order.
                    storedLaunchRequestTimes.Enqueue(metricValue);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("metricId", metricId, "Valid range: ServerStartupMetric");
            }
        }

        /// <summary>
        /// Raised by processNotification for a child of a tracked launch. An unknown cookie throws;
        /// otherwise the child joins the launch's pending set and the callback is told to watch it.
        /// </summary>
        private void NewChildProcessHandler(object sender, SemsNewChildProcessEventArgs args)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup, "Requesting that the euem app for session {0} monitor process {1} until it is input idle",
                sessionId, 
                args.ChildProcessId);
            if (!currentActiveLaunches.ContainsKey(args.Cookie))
            {
                throw new EuemInvalidProcessNotificationCookieException("unknown cookie used for new process notification");
            }

            LaunchInProgress launch = currentActiveLaunches[args.Cookie];
            launch.AddProcess(args.ChildProcessId);

            callback.ProcessStarted(args.Cookie, args.ChildProcessId);

        }

        /// <summary>
        /// Needs a registered callback, because callback is dereferenced after child notifications
        /// are requested. Converts the creation time, creates the launch and its cookie, and asks
        /// processNotification to report children under that cookie.
        /// </summary>
        public void RecordApplicationLaunchStart(uint processId, String appName, uint creationStartTimeInMs)
        {
            DateTime creationTime = timestampSource.TimestampFor(creationStartTimeInMs);
            uint cookie = InitLaunchCookieState(processId, appName, creationTime);
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup, "Application Launch: Session {0}, winstation {1}, application {2} started root process {3} at {4} ({5}) cookie is {6}",
                sessionId, 
                winstationName, 
                appName, 
                processId,
                creationStartTimeInMs, 
                creationTime, 
                cookie);

            processNotification.RequestNewChildCallbacks(cookie, processId, new EventHandler<SemsNewChildProcessEventArgs>(NewChildProcessHandler));

            callback.ProcessStarted(cookie, processId);
        }

        /// <summary>
        /// One product branch always uses the disable value; the other reads the registry with a
        /// default of 600. UInt32.MaxValue becomes 0 for the client, and anything outside 1 to 3600
        /// falls back to 600. Examples: 0 gives 600, 4000 gives 600, and 120 stays 120.
        /// </summary>
        private uint GetLaunchTimeLimit()
        {
            uint launchTimeLimit;
            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                launchTimeLimit = ApplicationLaunchTimeoutDisableValue;
            }
            else
            {
                launchTimeLimit = factory.RegistryAccess.GetDwordEntry(ApplicationLaunchTimeoutKeyName, ApplicationLaunchTimeoutDefaultValueInSeconds);
            }

            if (launchTimeLimit == ApplicationLaunchTimeoutDisableValue)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.Startup, "Application launch limit value (taken from registry for XenApp) {0} is equal to the disable special value.", launchTimeLimit);
                launchTimeLimit = ApplicationLaunchTimeoutClientDisableValue;
            }
            else if ((launchTimeLimit < ApplicationLaunchTimeoutLowestValueInSeconds) || (launchTimeLimit > ApplicationLaunchTimeoutHighestValueInSeconds))
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.Startup, "Application launch limit value taken from registry {0} was outside boundaries {1} to {2} so using default value of {3}.", launchTimeLimit, ApplicationLaunchTimeoutLowestValueInSeconds, ApplicationLaunchTimeoutHighestValueInSeconds, ApplicationLaunchTimeoutDefaultValueInSeconds);
                launchTimeLimit = ApplicationLaunchTimeoutDefaultValueInSeconds;
            }
            else
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.Startup, "Application launch limit value taken from registry {0} is valid.", launchTimeLimit);
            }

            return launchTimeLimit;
        }

        [QueuedMethod(false)]
        public void RegisterStartupCallback(ISemsServerStartupCallback callbackToRegister)
        {
            if (callbackToRegister == null) { throw new ArgumentNullException("callbackToRegister"); }

            // Replaces any existing callback without deregistering it, then sends the new one the
            // launch time limit.
            callback = callbackToRegister;
            // Read and set the launch timeout value here so smc can use it correctly during threshold checks.
            callback.SetApplicationLaunchTimeLimit(GetLaunchTimeLimit());
        }

        /// <summary>
        /// Does nothing when no callback is registered. A different callback throws; the matching
        /// one stops child notifications for all active launches and drops them.
        /// </summary>
        [QueuedMethod(false)]
        public void DeregisterStartupCallback(ISemsServerStartupCallback callbackToDeregister)
        {
            if (callbackToDeregister == null) { throw new ArgumentNullException("callbackToDeregister"); }

            if (callback != null)
            {
                if (callbackToDeregister != callback)
                {
                    throw new InvalidOperationException("callback mismatch on deregister");
                }

                foreach (LaunchInProgress launch in currentActiveLaunches.Values)
                {
                    processNotification.SuppressNewChildCallbacks(launch.Cookie);
                }

                currentActiveLaunches.Clear();

                callback = null;
            }
        }

        /// <summary>
        /// Unknown cookies return quietly, but a process not tracked under a known cookie throws.
        /// Each idle process publishes its own launch event; once none remain, child notifications
        /// stop and the launch is removed.
        /// </summary>
        public void RecordProcessInputIdle(uint cookie, uint processId, uint inputIdleTime)
        {
            if (!currentActiveLaunches.ContainsKey(cookie))
            {
                return; // fail silently since callbacks can linger
            }

            LaunchInProgress launch = currentActiveLaunches[cookie];

            if (!launch.IsKnownProcess(processId))
            {
                // we're seeing a process which we didn't expect, but we are being notified it's input idle
                throw new InvalidOperationException("unrecognised process during launch");
            }

            DateTime idleTime = timestampSource.TimestampFor(inputIdleTime);
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup, "Process seen as InputIdle: Session {0}, winstation {1}, semsSessionId  {2}, process {3} cookie {4} at {5} ({6})", 
                sessionId, 
                winstationName,
                semsSessionId,
                processId,
                cookie,inputIdleTime,
                idleTime);
            SemsApplicationLaunchEventArgs appEvent = launch.ProcessComplete(sessionId, semsSessionId, processId, idleTime, timestampSource.Timestamp,
                processNotification.GetDirectProcessExecutionPath(processId));
            publisher.Publish(this, appEvent);

            if (launch.IsCompleted)
            {
                processNotification.SuppressNewChildCallbacks(cookie);
                currentActiveLaunches.Remove(cookie);
            }
        }

        public ISemsServerStartupCallback Callback
        {
            get
            {
                return callback;
            }
        }
        /// <summary>
        /// Takes over startup values from another receiver, which must be a
        /// ServerStartupTimesReceiver holding a stored event. Only connect time, Scsd, StartTime,
        /// Cosd, Pncosd, Consd and Casd are copied, and all pending START_ and summed CASD values
        /// are cleared.
        /// </summary>
        public void CopyData(IServerStartupReceiver copyFrom)
        {
            ServerStartupTimesReceiver that = copyFrom as ServerStartupTimesReceiver;
            storedEvent = new SemsServerStartupTimesEventArgs(sessionId, semsSessionId);
            connectTime = that.connectTime;
            storedEvent.Scsd = that.storedEvent.Scsd;
            storedEvent.StartTime = that.storedEvent.StartTime;
            storedEvent.Cosd = that.storedEvent.Cosd;
            storedEvent.Pncosd = that.storedEvent.Pncosd;
            storedEvent.Consd = that.storedEvent.Consd;
            storedEvent.Casd = that.storedEvent.Casd;
            storedLsesd = null;
            storedCosd = null;
            storedCasd = null;
            storedPlsd = null;
        }


        /// <summary>
        /// Count of request times not yet paired with a launch.
        /// </summary>
        public int LaunchRequestTimeQueueLength
        {
            get
            {
                return storedLaunchRequestTimes.Count;
            }
        }

        public uint SessionId
        {
            get
            {
                return sessionId;
            }
        }

        /// <summary>
        /// Write-only; overrides the 10000 ms default threshold used at INIT_COMPLETE.
        /// </summary>
        public uint StartupTimesReconnectTimeoutMS
        {
            set
            {
                minServerStartupMS = value;
            }
        }

    }
}
