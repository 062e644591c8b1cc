/*
 * Runs the workstation agent as a Windows service. OnStart builds the shared WorkerStateCache from
 * two registry keys, checks that the process runs as NetworkService, creates the components for
 * the current operation mode and starts a background thread. That thread walks the
 * AgentServiceState stages and advances the state after each one. When a stage throws, it rolls
 * everything back through ClosedownService and retries after a random delay, until CleanUp signals
 * startupEvent. Data-change listeners copy selected cache values into registry subkeys, a timer
 * polls the computer's parent OU, and power and session events are passed to the connection
 * manager and stack controller.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Dispatcher;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using Obrotro.Fenvavel.ADSupport;
    using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
    using Obrotro.Fenvavel.DorraZo;
    using Obrotro.Fenvavel.DorraZo.EventLogManagement;
    using Obrotro.FENVAVEL.EventLog;
    using Microsoft.Win32;

    /// <summary>
    /// The service component for the worker agent.
    /// </summary>
    public class AgentService : ServiceBase
    {
        #region Private static data

        /// <summary>
        /// Default handed to GetValue for the debug startup delay, so a missing registry value
        /// gives Thread.Sleep(0) and no real pause.
        /// </summary>
        private const int delayDefaultValueMs = 0;
        private const int DefaultThrottleThreshold = 3;
        private const int DefaultThrottleThresholdPeriod = 2;
        private const int DefaultRemoveThrottleIdlePeriod = 10;

        /// <summary>
        /// Local state during the start up process.
        /// </summary>
        enum AgentServiceState
        {
            /// <summary>
            /// Stages are listed in the order the startup thread reaches them, and ClosedownService
            /// walks back down this list one value at a time. A new stage therefore has to sit at
            /// its place in the sequence and needs both a start step in StartWorkerAgentThread and
            /// an undo block in ClosedownService.
            /// </summary>
            NotStarted,
            ExternalMonitorsStarted,
            /// <summary>
            /// Set once the first host opens and kept when a later host fails. The next pass then
            /// enters DoAgentStartWcfServices again and opens only the hosts not yet in
            /// serviceHosts.
            /// </summary>
            SomeWcfServicesStarted,
            AllWcfServicesStarted,
            /// <summary>
            /// In non-brokered mode the startup thread goes from NotStarted straight to this value,
            /// skipping the monitor and WCF stages.
            /// </summary>
            SessionIdentityReceiverStarted,
            /// <summary>
            /// Final state of a full brokered startup. From here, further passes of the startup
            /// loop match no stage and only wait on startupEvent.
            /// </summary>
            ServerConnectionManagerStarted,
        }

        /// <summary>
        /// Services that are retrieved from ServiceController
        /// </summary>
        enum ServiceId
        {
            /// <summary>
            /// Enum.GetValues returns these in declaration order, which is the order
            /// DoAgentStartWcfServices opens the hosts: Launcher first, SessionManager last.
            /// </summary>
            Launcher,
            DataQueryService,
            ConfigurationManager,
            SessionManager,
        }

        #endregion

        #region Private data

        private const int NoDDCSourceFoundRetryTimeoutMilliseconds = 30 * 1000;
        /// <summary>
        /// Used both to register the NT event source in OnStart and to name the EventLogManager
        /// built by SetupEventLogGroup.
        /// </summary>
        private const string EventLogSource = "Obrotro Desktop Service";

        /// <summary>
        /// Dictionary (id, serviceHost) of hosted services
        /// id is one of enum ServiceId
        /// </summary>
        private Dictionary<ServiceId, ServiceHostBase> serviceHosts;

        /// <summary>
        /// Kept apart from serviceHosts. Null means no stack controller host is open, which is the
        /// test InitAndStartStackControlWcfService uses before building one; ClosedownService sets
        /// it back to null after closing or aborting it.
        /// </summary>
        private ServiceHost StackControllerServiceHost;
        
        /// <summary>
        /// Both query strings are built once per instance by the static builders below. The same
        /// strings register the data-change listeners in OnStart and read the values back in the
        /// two handlers.
        /// </summary>
        private readonly string WorkerStateCacheQuery = ConstructWorkerStateQueryString();
        private readonly string WorkerStatePolicyCacheQuery = ConstructWorkerStatePolicyQueryString();

        /// <summary>
        /// Shared state for the whole agent. It is created in OnStart and holds the components each
        /// stage uses; the startup thread, the OU timer callback and the data-change handlers all
        /// read it, and CleanUp disposes it and sets the field to null.
        /// </summary>
        private WorkerStateCache workerStateCache;

        /// <summary>
        /// Created in OnStart and used for the parent OU lookup at startup and on each OuTimer
        /// tick; disposed through IDisposable in CleanUp.
        /// </summary>
        private Obrotro.Fenvavel.ADSupport.IADSupportProvider adProvider;

        /// <summary>
        /// startupThread runs StartWorkerAgentThread; startupEvent is what CleanUp sets to end that
        /// thread's retry loop.
        /// </summary>
        private Thread startupThread;
        private AutoResetEvent startupEvent;
        /// <summary>
        /// Changed only by the startup thread, through the stage methods and ClosedownService.
        /// </summary>
        private AgentServiceState state;
        /// <summary>
        /// Chosen again before each pass of the startup loop and used as that pass's wait on
        /// startupEvent.
        /// </summary>
        private int startUpRetryTimeoutMilliseconds;
        /// <summary>
        /// Created in brokered mode the first time the session identity stage runs.
        /// ClosedownService leaves it running across rollbacks; only CleanUp stops it.
        /// </summary>
        private System.Timers.Timer OuTimer;
        /// <summary>
        /// Built by SetupEventLogGroup in OnStart, also handed to workerStateCache, and disposed
        /// last in Dispose.
        /// </summary>
        private IEventLogManager m_eventLogManager;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Agent is running in brokered operational mode
        /// </summary>
        private bool m_InBrokeredOperationalMode = true;

        #endregion

        #region Protected methods

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Usage",
            "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "EventLog is usable in constructor")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId = "Obrotro.Fenvavel.WorkstationAgent.AgentService.ReportError(System.String)",
            Justification = "TODO: localize messages")]
        public AgentService()
        {
            // Runs when the service object is built, before OnStart. It only sets capabilities,
            // the initial state and the crash handler; all real setup waits for OnStart.
            Log.TraceEntryExit("AgentService() - entry. Agent version: {0} ", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            try
            {
                InitializeComponent();

                // These flags let the service control manager deliver the notifications handled by
                // OnPowerEvent, OnSessionChange and OnShutdown.
                this.CanHandlePowerEvent = true;
                this.CanHandleSessionChangeEvent = true;
                this.CanShutdown = true;

                this.state = AgentServiceState.NotStarted;

                // The handler only traces the exception. When IsTerminating is true the process
                // still ends afterwards, and the traced text says so.
                AppDomain.CurrentDomain.UnhandledException += ((sender, args) =>
                {
                    Log.TraceEntryExit("UnhandledException event handler - entry");
                    var exit = args.IsTerminating ? " The service will now terminate." : string.Empty;
                    Log.TraceMsg("An unhandled exception was not caught in the Obrotro Desktop service.{0} Exception details:\n {1}", exit, args.ExceptionObject);
                    Log.TraceEntryExit("UnhandledException event handler - exit");
                });
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception while starting worker agent. Worker agent will now stop. Exception: {0}", e);
                NTEventLog.LogError(MessageEnum.ExceptionCaught, e.Message, e.GetType());
                // Rethrown after logging so a failure still stops construction of the service
                // object.
                throw;
            }

            Log.TraceEntryExit("AgentService() - exit");
        }

        #endregion

        #region OnStart

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "Do not want any exceptions to crash the service")]
        private void StartWorkerAgentThread()
        {
            // Converts the configured seconds to milliseconds and clamps negative products to 0.
            // With StartupRetryDelayInSeconds 30 and MaxStartupRetryDelayDeltaInSeconds 60,
            // minTimeout is 30000 and maxTimeout is 60000.
            int minTimeout = Math.Max(0, workerStateCache.StartupRetryDelayInSeconds * 1000);
            int maxTimeout = Math.Max(0, workerStateCache.MaxStartupRetryDelayDeltaInSeconds * 1000);

            // Upper bound of the random retry window: 30000 + 60000 gives 90000. A sum that
            // overflows goes negative and is replaced by int.MaxValue, so rand.Next never receives
            // an upper bound below minTimeout, which would throw.
            var maxValue = minTimeout + maxTimeout;

            if (maxValue < 0)
            {
                maxValue = int.MaxValue;
            }

            Random rand = new Random();

            // Midpoint of the window, used only in the warning text. (30000 + 90000) / 2 is 60000
            // ms, which is 1 minute. A midpoint under half a minute rounds to 0 and is raised to 1
            // by the Math.Max. It is computed once, so every warning from this thread carries the
            // same figure.
            double logTimeoutMilliseconds = ((double)minTimeout + (double)maxValue) / 2.0;

            double logTimeoutMinutesValue = TimeSpan.FromMilliseconds(logTimeoutMilliseconds).TotalMinutes;

            int logTimeoutMinutes = Math.Max(1, (int)Math.Round(logTimeoutMinutesValue));

            // Each pass advances through as many stages as it can. The if blocks are not
            // exclusive, so a stage that sets the state lets the next block run in the same pass.
            // After the pass the thread waits on startupEvent for the chosen time; a timeout
            // starts another pass, and only a signal ends the loop.
            do
            {
                try
                {
                    // rand.Next returns a value in [minTimeout, maxValue), or minTimeout itself
                    // when both bounds are equal; with the example above each wait falls between
                    // 30 and 90 seconds.
                    this.startUpRetryTimeoutMilliseconds = rand.Next(minTimeout, maxValue);

                    // Set in OnStart from the operation mode. Brokered modes run all four stages;
                    // other modes run only the stack controller and session identity stage.
                    if (m_InBrokeredOperationalMode)
                    {
                        //
                        // 1. Start external monitor objects.
                        //
                        if (this.state == AgentServiceState.NotStarted)
                        {
                            this.DoAgentNotStarted();
                        }

                        //
                        // 2. Brokered: Start WCF services
                        //
                        if ((this.state == AgentServiceState.ExternalMonitorsStarted) ||
                            (this.state == AgentServiceState.SomeWcfServicesStarted))
                        {
                            // A WCF failure is handled inside DoAgentStartWcfServices and does not
                            // throw here. The state therefore stays at ExternalMonitorsStarted or
                            // SomeWcfServicesStarted, and the later stages are skipped until a
                            // later pass has every host open.
                            DoAgentStartWcfServices();
                        }

                        //
                        // 3. Start stack control WCF service and Session identity receiver
                        //
                        if (this.state == AgentServiceState.AllWcfServicesStarted)
                        {
                            this.DoAgentStartStackControllerSessionIdentityReceiveer();
                        }

                        //
                        // 4. Start server connection manager
                        //
                        if (this.state == AgentServiceState.SessionIdentityReceiverStarted)
                        {
                            this.DoAgentStarted();
                        }
                    }
                    else
                    {
                        //
                        // 1. MCS: Start stack control WCF service and Session identity receiver
                        //
                        DoAgentStartStackControllerSessionIdentityReceiveer();
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("An exception has occured while attempting to start: {0}", e);
                    // Goes to the AgentStartUpErrors group, which SetupEventLogGroup may give a
                    // repeat-suppression filter. logTimeoutMinutes is fixed for the thread's life,
                    // so repeated failures with the same message produce identical arguments.
                    m_eventLogManager.DetectedWarning("AgentStartUpErrors", MessageEnum.AgentStartUpException, logTimeoutMinutes, e.Message, e.GetType());

                    //
                    // agent will roll back changs that is corresponding to each start up stage
                    //
                    this.ClosedownService();
                }
                
                Log.TraceMsg("Start up thread will sleep for {0} ms", this.startUpRetryTimeoutMilliseconds);
            }
            while (!this.startupEvent.WaitOne(this.startUpRetryTimeoutMilliseconds));  // startup thread waits signal or time out.

            //
            // startup thread signal that it needs to closedown the service.
            //
            this.ClosedownService();
        }

        /// <summary>
        /// Enables the external monitors with the shared cache. The state moves to
        /// ExternalMonitorsStarted only after EnableMonitors returns, so a throw leaves NotStarted
        /// and the loop's catch runs ClosedownService.
        /// </summary>
        private void DoAgentNotStarted()
        {
            Log.TraceMsg("StartWorkerAgentThread: Starting external monitors");

            try
            {
                MonitorManagement.EnableMonitors(this.workerStateCache);
            }
            catch (Exception e)
            {
                // Only the stack trace is traced here; the full exception is logged by the startup
                // loop's catch after the rethrow.
                Log.TraceMsg("External monitors startup threw an exception: {0}", e.StackTrace);
                throw;
            }

            this.state = AgentServiceState.ExternalMonitorsStarted;
        }

        /// <summary>
        /// Opens each ServiceId host not yet in serviceHosts and records it. Hosts opened on
        /// earlier passes are kept, so a retry repeats only the ones that failed. Any exception is
        /// logged to the Wcf group and swallowed, which leaves the state short of
        /// AllWcfServicesStarted and holds back the later stages.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "We want to identify specific failure for this service state")]
        private void DoAgentStartWcfServices()
        {
            Log.TraceMsg("StartWorkerAgentThread: Setting up WCF services");
            try
            {

                foreach (ServiceId serviceId in Enum.GetValues(typeof(ServiceId)))
                {
                        ServiceHost serviceHost;
                    // The key check lets retries resume. If Launcher and DataQueryService opened
                    // and ConfigurationManager threw, the next pass builds only
                    // ConfigurationManager and SessionManager.
                    if (!this.serviceHosts.ContainsKey(serviceId))
                    {
                        // Throws if the host cannot be built or opened. InitAndStartWcfService has
                        // already aborted it, so nothing is added to the cache or the dictionary
                        // for this id.
                        serviceHost = InitAndStartWcfService(serviceId);

                        this.state = AgentServiceState.SomeWcfServicesStarted;

                        // If we are here, we successfully instantiated the service
                        // add it to the data store so that the WorkstationAgentComponent can
                        // find and activate it as desired
                        workerStateCache.AddService(serviceHost.Description);

                        // Added only after the cache has its description; ClosedownService closes
                        // every host held in this dictionary.
                        this.serviceHosts.Add(serviceId, serviceHost);
                    }
                }
                
                Log.TraceMsg("StartWorkerAgentThread: WCF services started");
                m_eventLogManager.DetectedInfo("Wcf", MessageEnum.WCFStackLaunched);

                Log.TraceMsg("StartWorkerAgentThread: Stack Controller WCF services started");
                // Reached only when every id has a host, whether opened on this pass or an earlier
                // one.
                this.state = AgentServiceState.AllWcfServicesStarted;
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception starting WCF services; make sure the UrlAcl has been properly applied to the correct port: ({0})", e);
                m_eventLogManager.DetectedError(
                                                "Wcf",
                                                MessageEnum.ExceptionInWCF,
                                                e.Message,
                                                e.GetType());
                //
                // It is possible to have a worker service that is running, but that it is not accessible from the outside world (e.g. because the
                // Service Principal Name (SPN) is not populated correctly and Kerberos is therefore broken, or because WCF cannot bind to the
                // endpoints because the URL ACLs have not been applied.
                //
            }
        }

        /// <summary>
        /// Opens the stack controller host if needed and starts pipe listening. In brokered mode it
        /// also records the parent OU and starts the OU poll timer the first time. The state
        /// advances only when all of this returns without throwing.
        /// </summary>
        private void DoAgentStartStackControllerSessionIdentityReceiveer()
        {
            Log.TraceEntryExit("DoAgentAllWcfServicesStarted - entry; operation mode {0}",
                               this.workerStateCache.VdaEnvironment.VdaOperationModeValue.ToString());

            // Throws on failure, which the startup loop turns into a full rollback through
            // ClosedownService.
            InitAndStartStackControlWcfService();

            Log.TraceMsg("StartWorkerAgentThread: Starting Session Identity Receiver");
            workerStateCache.SessionIdentityReceiver.StartPipeListening();

            // The null test stops a retried pass from creating a second timer, because
            // ClosedownService never stops this one.
            if (this.m_InBrokeredOperationalMode && this.OuTimer == null)
            {
                // Baseline OU string that TimedOuUpdateCallback compares against on each tick.
                workerStateCache.VdaOUGuid = this.adProvider.FindThisComputerParentOU().ToString();

                // The interval is in milliseconds. With AutoReset the timer fires repeatedly until
                // CleanUp stops and disposes it.
                this.OuTimer = new System.Timers.Timer(workerStateCache.DesktopOUTimerInterval);
                this.OuTimer.AutoReset = true;
                this.OuTimer.Elapsed += TimedOuUpdateCallback;
                this.OuTimer.Start();
            }
            
            this.state = AgentServiceState.SessionIdentityReceiverStarted;

            Log.TraceEntryExit(
                "DoAgentAllWcfServicesStarted - exit, state = {0}",
                this.state.ToString());
        }

        /// <summary>
        /// Opens the server connection manager. If Open throws, the state stays at
        /// SessionIdentityReceiverStarted and the loop's catch rolls every stage back.
        /// </summary>
        private void DoAgentStarted()
        {
            // Getting this far is sufficient to say that we are up and started
            // Ready to register with a controller

            Log.TraceMsg("StartWorkerAgentThread: Starting service connection manager");
            workerStateCache.ServerConnectionManager.Open();

            Log.TraceMsg("StartWorkerAgentThread: Service connection manager started");

            this.state = AgentServiceState.ServerConnectionManagerStarted;
            Log.TraceMsg("StartWorkerAgentThread: Start up sequence completed");
        }

        /// <summary>
        /// Runs on a timer thread. It looks up the parent OU again and, when the string differs
        /// from VdaOUGuid, stores the new one. Lookup errors are only traced, and the next tick
        /// tries again.
        /// </summary>
        private void TimedOuUpdateCallback(object obj, ElapsedEventArgs args)
        {
            Log.TraceMsg("TimedOuUpdateCallback: timer fired, checking for change of Desktop OU");

            try
            {
                var newOUGuid = this.adProvider.FindThisComputerParentOU().ToString();
                if (this.workerStateCache.VdaOUGuid.CompareTo(newOUGuid) != 0)
                {
                    Log.TraceMsg("TimedOuUpdateCallback: Desktop OU changed from {0} to {1}", this.workerStateCache.VdaOUGuid, newOUGuid);
                    // Workstation.StateValues.DesktopOU is one of the names in the policy query,
                    // so when background policy evaluation is on this write can reach
                    // WorkerStateCachePolicyDataChangedHandler.
                    this.workerStateCache.SetData("Workstation.StateValues.DesktopOU", newOUGuid);
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("TimedOuUpdateCallback: exception thown: {0}", e);
            }
        }
        #endregion

        #region ClosedownService

        //
        // Starup thread will call this function, when
        //   1. Start process fail and need to roll back.
        // On ClosedownService, we have to undo what successfully started only based on states.
        //
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "Do not want any exceptions to crash the service")]
        private void ClosedownService()
        {
            // Each block undoes one stage and lowers the state by one, so the blocks fall through.
            // From ServerConnectionManagerStarted all four run; from ExternalMonitorsStarted only
            // the last one runs.
            try
            {
                if (this.state == AgentServiceState.ServerConnectionManagerStarted)
                {
                    Log.TraceMsg("Stopping Service connection manager");
                    if (workerStateCache.ServerConnectionManager != null)
                    {
                        workerStateCache.ServerConnectionManager.Close();
                    }
                    this.state = AgentServiceState.SessionIdentityReceiverStarted;
                }

                if (this.state == AgentServiceState.SessionIdentityReceiverStarted)
                {
                    Log.TraceMsg("Stopping Session Identity Receiver");

                    workerStateCache.SessionIdentityReceiver.StopPipeListening();

                    this.state = AgentServiceState.AllWcfServicesStarted;
                }

                // SomeWcfServicesStarted is included so hosts opened on a partly successful pass
                // are closed as well.
                if ((this.state == AgentServiceState.AllWcfServicesStarted) ||
                    (this.state == AgentServiceState.SomeWcfServicesStarted))
                {
                    if (workerStateCache.StackController != null)
                    {
                        try
                        {
                            // Uninitialize errors are ignored so the hosts below are still closed.
                            workerStateCache.StackController.Uninitialize();
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }

                    // Close can end in CommunicationException or TimeoutException. Either way the
                    // host is aborted and the loop moves on to the next one.
                    foreach (var serviceHost in serviceHosts.Values)
                    {
                        Log.TraceMsg("Stopping {0} WCF service", serviceHost.Description.Name);

                        if (serviceHost != null)
                        {
                            try
                            {
                                serviceHost.Close();
                            }
                            catch (CommunicationException e)
                            {
                                Log.TraceMsg("Failed to close WCF service, aborting the WCF service: {0}", e);
                                serviceHost.Abort();
                            }
                            catch (System.TimeoutException e)
                            {
                                Log.TraceMsg("Timeout while closing WCF service, aborting the WCF service: {0}", e);
                                serviceHost.Abort();
                            }
                        }
                    }
                    // Emptied so the next startup pass builds every host again.
                    serviceHosts.Clear();

                    if (StackControllerServiceHost != null)
                    {
                        try
                        {
                            StackControllerServiceHost.Close();
                        }
                        catch (CommunicationException e)
                        {
                            Log.TraceMsg("Failed to close Stack Controller WCF service, aborting the WCF service: {0}", e);
                            StackControllerServiceHost.Abort();
                        }
                        catch (System.TimeoutException e)
                        {
                            Log.TraceMsg("Timeout while closing Stack Controller WCF service, aborting the WCF service: {0}", e);
                            StackControllerServiceHost.Abort();
                        }

                        // This reference is cleared after Close or Abort, so
                        // InitAndStartStackControlWcfService creates a new host on the next pass.
                        StackControllerServiceHost = null;
                    }

                    // The WCF block ends at ExternalMonitorsStarted so the monitor block right
                    // below also runs.
                    this.state = AgentServiceState.ExternalMonitorsStarted;
                }

                if (this.state == AgentServiceState.ExternalMonitorsStarted)
                {
                    Log.TraceMsg("Shutting down external monitors");
                    MonitorManagement.DisableMonitors();

                    this.state = AgentServiceState.NotStarted;
                }
            }
            catch (Exception e)
            {
                // An exception ends the cascade at whichever block threw; the state is then forced
                // to NotStarted below.
                Log.TraceErr("An exception has occured while attempting to roll back controller from {0} state. Exception {1}",
                    this.state,
                    e);
            }

            // Set in every case, so after any rollback the startup loop begins again from the
            // first stage.
            this.state = AgentServiceState.NotStarted;
        }
        #endregion

        #region OnStart
        /// <summary>
        /// Does all the synchronous setup and then hands the staged startup to a background thread,
        /// so OnStart returns without waiting for WCF hosts or controller connections. Any
        /// exception is logged to the NT event log and rethrown, which fails the start.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Globalization",
                "CA1303:DoNotPassLiteralsAsLocalizedParameters",
                MessageId = "Obrotro.Fenvavel.WorkstationAgent.AgentService.ReportError(System.String)",
                Justification = "TODO: localize messages")]
        protected override void OnStart(string[] args)
        {
            // For easier debugging
            DebugSupport.WaitForDebuggerAttached();

            Log.TraceEntryExit("AgentService.OnStart entered");

            // Registered before anything else so that a failure below can still be written with
            // NTEventLog.
            NTEventLog.RegisterEventSource(EventLogSource);
            NTEventLog.LogInfo(MessageEnum.WkstAgentStarting);

            try
            {
                var win32registry = new Win32Registry();
                var localMachine = win32registry.LocalMachine;
                // Either key may be null when it is absent. Both are passed as they are into
                // WorkerStateCache, and only agentKey is checked here.
                var agentKey = localMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent");
                var policyKey = localMachine.OpenSubkey(@"Software\Policies\Obrotro\VirtualDesktopAgent");

                //If a registry value exists, use it to delay the worker agent service during the startup,
                //so that developer can attach the worker agent to the debugger
                if (agentKey != null)
                {
                    // A missing value gives delayDefaultValueMs, which is 0. A value of 15000
                    // stalls OnStart for 15 seconds before any component is created. A value
                    // Convert.ToInt32 cannot parse throws into the catch below and fails the
                    // start.
                    var startupDelayValue = agentKey.GetValue(@"WorkerAgentDebugStartupDelayMS", delayDefaultValueMs);
                    if (startupDelayValue != null)
                    {
                        var startupDelay = Convert.ToInt32(startupDelayValue, CultureInfo.InvariantCulture);
                        Log.TraceMsg("Delaying for {0} ms before starting workstation agent service", startupDelay);
                        Thread.Sleep(startupDelay);
                    }
                }

                // Created before the cache and the startup thread, which use it for the OU
                // lookups.
                this.adProvider = ADSupport.CreateProvider();

                // Not only calls the constructor which initializes the cache, but also
                // get all persistent data(Product edition etc) from registry
                //
                workerStateCache = new WorkerStateCache(agentKey, policyKey);

                Log.TraceEntryExit("AgentService Computer Info: Dns Name: {0}, IP addresses {1}, Worker SID: {2}",
                    this.workerStateCache.ComputerDnsName,
                    this.workerStateCache.ComputerIPAddressList,
                    this.workerStateCache.ComputerSID.ToString());


                // Create a dynamic data store listener so that we can update
                // the registry as appropriate whenever the cache updates
                FullArmorHelper.Initialize(workerStateCache);

                // Calls WorkerStateCacheDataChangedHandler for changes that match
                // WorkerStateCacheQuery, so those values are copied into the State registry
                // subkey.
                workerStateCache.AddDataChangedListener(
                        this.WorkerStateCacheQuery,
                        this.WorkerStateCacheDataChangedHandler);

                // Policy values are copied to the registry only when background policy evaluation
                // is enabled.
                if (workerStateCache.BackgroundPolicyEval)
                {
                    workerStateCache.AddDataChangedListener(
                            this.WorkerStatePolicyCacheQuery,
                        this.WorkerStatePolicyCacheQuery == null ? null : (DataStoreEventHandler)this.WorkerStateCachePolicyDataChangedHandler);
                }

                // InitializeComponent may have already initialized the event log.
                if (m_eventLogManager == null)
                {
                    // SetupEventLogGroup reads suppression flags from workerStateCache, so it has
                    // to run after the cache is built.
                    SetupEventLogGroup();
                }

                System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.SecurityIdentifier networkServiceSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null);
                // When the service runs under any identity other than NetworkService, it logs an
                // error and stops before any startup thread or WCF host is created. CleanUp then
                // runs with startupThread still null.
                // Mono has no WindowsIdentity.User (NotImplementedException), so the check runs on .NET only.
                if (Type.GetType("Mono.Runtime") == null && !windowsIdentity.User.Equals(networkServiceSid))
                {
                    // Worker service should runs on NetworkService.
                    m_eventLogManager.DetectedError(
                                                    "AgentStartUpErrors",
                                                    MessageEnum.RunsAsWrongIdentity,
                                                    windowsIdentity.Name);
                    Stop();

                    return; 
                }

                // Handed to the cache before the components below are constructed with it.
                workerStateCache.EventLogManager = m_eventLogManager;
                
                // These three are built in every mode, because the stack controller stage runs in
                // both the brokered and the non-brokered startup path.
                workerStateCache.ControllerChannelFactory = new ControllerConnectionFactory();
                workerStateCache.VdaEnvironment = new VdaEnvironmentClass(this.workerStateCache);
                workerStateCache.StackController = new StackController(this.workerStateCache);

                // Brokered and BrokeredHA get the full stage sequence and the extra brokered
                // components. Every other mode skips the monitors, the four WCF hosts and the
                // connection manager.
                if (workerStateCache.VdaEnvironment.VdaOperationModeValue == VdaEnvironmentClass.VdaOperationMode.Brokered ||
                    workerStateCache.VdaEnvironment.VdaOperationModeValue == VdaEnvironmentClass.VdaOperationMode.BrokeredHA)
                {
                    m_InBrokeredOperationalMode = true;

                    workerStateCache.WorkerMonitor = new WorkerMonitor(this.workerStateCache);
                    // StartMonitoring runs here in OnStart, not on the startup thread, so
                    // ClosedownService does not undo it; WorkerMonitor is disposed in CleanUp.
                    workerStateCache.WorkerMonitor.StartMonitoring();
                    workerStateCache.Launcher = new Launcher(this.workerStateCache);
                    // Created before any host opens, because the AuthorizationManager property
                    // reads it for every ServiceId host.
                    workerStateCache.ServerConnectionManager = new ServerConnectionManager(this.workerStateCache);

                    // Intialize the AppCom server and register it with the OS's COM subsystem,
                    // to be found and used by our AppCom clients in user sessions.
                    // I chose here because all previous interface has been registered (needed by COM server).
                    this.workerStateCache.AppComHost = new AppComHost(this.workerStateCache);
                }
                else
                {
                    // Launcher and ServerConnectionManager are not assigned in this branch;
                    // UpdateSessionInfoFromRegistry and CleanUp both test them for null.
                    m_InBrokeredOperationalMode = false;
                }

                 // note that we no longer fail if the pipe can't be created.
                // this is because it's expected to fail if there is already a Receiver present
                // on the VDA - we check/retry when receiver launches disconnected or removed to
                // see whether we can then start using the private pipe for the connection details
                // instead of our job object.
                workerStateCache.SessionIdentityReceiver = new SessionIdentityReceiver(workerStateCache);

                // Installs WCF's handler for exceptions raised on its own asynchronous threads; it
                // applies to every host opened later.
                ExceptionHandler.AsynchronousThreadExceptionHandler = new UnhandledWcfExceptionHandler();

                // The dictionary and the event must exist before the thread starts, because
                // StartWorkerAgentThread uses both from its first pass.
                this.serviceHosts = new Dictionary<ServiceId, ServiceHostBase>();
                this.startupEvent = new AutoResetEvent(false);
                this.startupThread = new Thread(this.StartWorkerAgentThread);

                // OnStart returns right after this; the stages run on startupThread.
                this.startupThread.Start();
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception while starting workstation agent service: {0}", e);
                NTEventLog.LogError(MessageEnum.ExceptionCaught, e.Message, e.GetType());
                throw;
            }

            Log.TraceEntryExit("AgentService.OnStart exit");
        }

        /// <summary>
        /// Reads the connection manager's authorization manager each time it is used. If the
        /// manager is null, the resulting NullReferenceException is a SystemException, so it is
        /// logged and rethrown and that host fails to start.
        /// </summary>
        private ServiceAuthorizationManager AuthorizationManager
        {
            get
            {
                try
                {
                    // recreate ServiceAuthorizationManager based on current ControllerList
                    return workerStateCache.ServerConnectionManager.AuthorizationManager;
                }
                catch (SystemException)
                {
                    // We expected this to be setup as part of normal process
                    // and failure to successfully create ServerConnectionManager is a critical error.
                    Log.TraceErr("Failed to get server authorization manager");
                    throw;
                }
            }
        }



        #endregion

        #region OnStop
        /// <summary>
        /// Writes stop messages to the AgentStatus group around CleanUp. Exceptions from CleanUp
        /// are traced and swallowed, so the stopped message is still written.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "Do not want any exceptions to prevent the service stopping")]
        protected override void OnStop()
        {
            Log.TraceEntryExit("AgentService.OnStop entered");

            m_eventLogManager.DetectedInfo("AgentStatus", MessageEnum.WkstAgentStopping);

            try
            {
                CleanUp();                
            }
            catch (Exception e)
            {
                Log.TraceMsg("Exception raised during stop: {0}", e);
            }

            m_eventLogManager.DetectedInfo("AgentStatus", MessageEnum.WkstAgentStopped);
            Log.TraceEntryExit("AgentService.OnStop exit");
        }
        #endregion

        #region OnShutdown
        /// <summary>
        /// Runs the same CleanUp as OnStop but writes no AgentStatus event log messages.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "Do not want any exceptions to prevent the service stopping")]
        protected override void OnShutdown()
        {
            Log.TraceEntryExit("AgentService.OnShutdown entered");

            try
            {
                CleanUp();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Exception raised during shutdown: {0}", e);
            }

            Log.TraceEntryExit("AgentService.OnShutdown exit");
        }
        #endregion

        #region OnPowerEvent
        /// <summary>
        /// On power event
        /// </summary>
        /// <param name="powerStatus"></param>
        /// <returns>bool</returns>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.TraceEntryExit("AgentService.OnPowerEvent entered with state {0}", powerStatus);
            // Only suspend and resume notifications are handled; any other status goes straight to
            // the base result.
            switch (powerStatus)
            {
                case  PowerBroadcastStatus.QuerySuspend:
                    Log.TraceMsg("AgentService.OnPowerEvent: Suspending... cause any active sessions to disconnect");

                    try
                    {
                        // The session disconnect gets 5000 ms. A timeout or
                        // OperationFailedException is logged and the suspend handling continues.
                        workerStateCache.StackController.DisconnectAll(TimeSpan.FromMilliseconds(5000));
                    }
                    catch (System.TimeoutException)
                    {
                        Log.TraceErr("AgentService.OnPowerEvent: Timed out disconnecting the worker sessions");
                    }
                    catch (OperationFailedException)
                    {
                        Log.TraceErr("AgentService.OnPowerEvent: Faild disconnecting the worker sessions");
                    }

                    // before suspending
                    if (workerStateCache != null && workerStateCache.ServerConnectionManager != null)
                    {
                        // The connection manager is suspended after the sessions are disconnected.
                        workerStateCache.ServerConnectionManager.Suspend();
                    }
                    break;

                // Every resume kind, and a cancelled suspend reported by QuerySuspendFailed,
                // restores the connection manager that QuerySuspend suspended.
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.QuerySuspendFailed:
                    Log.TraceMsg("Resuming...");

                    //after resume
                    if (workerStateCache != null && workerStateCache.ServerConnectionManager != null)
                    {
                        workerStateCache.ServerConnectionManager.Restore();
                    }
                    break;
            }

            Log.TraceEntryExit("AgentService.OnPowerEvent exit");

            // Whatever the base class returns is the answer given for this power event.
            return base.OnPowerEvent(powerStatus);
        }
        #endregion

        #region OnSessionChange
        /// <summary>
        /// The method is called when session state changed.
        /// </summary>
        /// <param name="changeDescription">The change description.</param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log.TraceMsg("Got session change for session {0}, change is {1}",
                changeDescription.SessionId, changeDescription.Reason);

            // Only logon and logoff are passed to the stack controller; every other reason is
            // traced and ignored.
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff ||
                changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                workerStateCache.StackController.NotifyTerminalServiceSessionChange(changeDescription);
            }

            base.OnSessionChange(changeDescription);
        }
        #endregion

        #region CleanUp

        /// <summary>
        /// Called from OnStop, OnShutdown and Dispose, so it may run more than once. Every step
        /// tests for null and sets to null what it released, so a second call releases nothing
        /// again. The startup thread is stopped first, so no stage is running while its components
        /// are disposed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "We want to clean up as many resource as possible")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Globalization",
                "CA1303:DoNotPassLiteralsAsLocalizedParameters",
                MessageId = "Obrotro.Fenvavel.WorkstationAgent.AgentService.ReportError(System.String)",
                Justification = "TODO: localize messages")]
        private void CleanUp()
        {
            Log.TraceEntryExit("AgentService.CleanUp start");
            // Wait for the WCM-startup thread to finish
            if (this.startupThread != null)
            {
                // Setting the event ends the startup loop after its current pass. Join waits for
                // that pass and the final ClosedownService, which still uses workerStateCache.
                this.startupEvent.Set();
                this.startupThread.Join();
                this.startupThread = null;
            }

            if (this.startupEvent != null)
            {
                this.startupEvent.Close();
                this.startupEvent = null;
            }

            // Stop timer
            if (this.OuTimer != null)
            {
                // Stopped before the cache is disposed, because each tick reads and writes
                // workerStateCache.
                this.OuTimer.Stop();
                this.OuTimer.Dispose();
                this.OuTimer = null;
            }

            // Order is somewhat important here
            if ((workerStateCache != null) && (workerStateCache.ServerConnectionManager != null))
            {
                // Each component is disposed and its slot in the cache set to null, and the cache
                // itself is disposed last.
                workerStateCache.ServerConnectionManager.Dispose();
                workerStateCache.ServerConnectionManager = null;
            }

            if ((workerStateCache != null) && (workerStateCache.WorkerMonitor != null))
            {
                workerStateCache.WorkerMonitor.Dispose();
                workerStateCache.WorkerMonitor = null;
            }

            // Launcher is disposed through IDisposable, so its type must keep implementing that
            // interface for this cast to succeed.
            if ((workerStateCache != null) && (workerStateCache.Launcher != null))
            {
                ((IDisposable)workerStateCache.Launcher).Dispose();
                workerStateCache.Launcher = null;
            }

            if ((workerStateCache != null) && (workerStateCache.StackController != null))
            {
                workerStateCache.StackController.Dispose();
                workerStateCache.StackController = null;
            }

            if ((workerStateCache != null) && (workerStateCache.VdaEnvironment != null))
            {
                workerStateCache.VdaEnvironment.Dispose();
                workerStateCache.VdaEnvironment = null;
            }

            // AppComHost, the cache and the AD provider each get their own try, so a failure
            // releasing one still lets the next be released.
            try
            {
                if ((workerStateCache != null) && (workerStateCache.AppComHost != null))
                {
                    workerStateCache.AppComHost.Dispose();
                    workerStateCache.AppComHost = null;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception while unregister the App Com Server: {0}", e);
            }

            try
            {
                // The remaining objects in the worker state cache are pretty light weight, and don't really need deterministic clean up,
                // but we might as well clean those up to keep things tidy...
                Log.TraceMsg("Clearing Worker State Cache");
                if (workerStateCache != null)
                {
                    workerStateCache.Dispose();
                    workerStateCache = null;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception while cleaning up workstation service components : {0}", e);
            }

            try
            {
                // Clear out the ADSupport provider
                Log.TraceMsg("Clearing ADSupport Provider");
                // Disposed through IDisposable like Launcher, and set to null so a repeated
                // CleanUp skips it.
                if (adProvider != null)
                {
                    ((IDisposable)adProvider).Dispose();
                    adProvider = null;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception while cleaning up ADSupport Provider : {0}", e);
            }
            Log.TraceEntryExit("AgentService.CleanUp complete");
        }

        #endregion

        #region Create Event log group
        /// <summary>
        /// Create event log group
        /// </summary>
        private void SetupEventLogGroup()
        {
            // Registers one named group per message category, with suppression filters chosen from
            // the cache's Suppress flags. These names are the keys used in calls such as
            // DetectedWarning("AgentStartUpErrors", ...) and DetectedInfo("AgentStatus", ...).
            m_eventLogManager = new EventLogManager(EventLogSource);

            m_eventLogManager.AddEventGroup("AgentStatus");

            // With the flag set every BrokeredSessionState message is suppressed; otherwise the
            // group logs everything.
            if (true == workerStateCache.SuppressBrokeredSessionMessages)
            {
                m_eventLogManager.AddEventGroup("BrokeredSessionState", new SuppressAllMessages());
            }
            else
            {
                m_eventLogManager.AddEventGroup("BrokeredSessionState");
            }

            // One flag controls three groups. The startup errors group compares both message and
            // event id, and its filter is given SuppressEventArg.FirstArgument, which in
            // StartWorkerAgentThread's warning is logTimeoutMinutes.
            if (true == workerStateCache.SuppressServiceStartupMessages)
            {
                m_eventLogManager.AddEventGroup("OU", new SuppressRepeatedMessage());

                m_eventLogManager.AddEventGroup("Wcf", new SuppressRepeatedMessage());

                m_eventLogManager.AddEventGroup("AgentStartUpErrors", 
                                                new SuppressRepeatedMessage(
                                                                            EventComparisonCriteria.Message |
                                                                            EventComparisonCriteria.EventId,
                                                                            MessageEnum.SuppressRepeatedMessageWithArgument,
                                                                            SuppressEventArg.FirstArgument /* the first argument is the retry timeout */));

            }
            else
            {
                m_eventLogManager.AddEventGroup("OU");

                m_eventLogManager.AddEventGroup("Wcf");

                m_eventLogManager.AddEventGroup("AgentStartUpErrors");
            }

            // With the flag set, repeated controller list messages are dropped; otherwise every
            // one is logged.
            if (true == workerStateCache.SuppressObtainedControllerListMessages)
            {
                //Before Brokered, we only received single controller list, use the default SuppressRepeatedMessage
                m_eventLogManager.AddEventGroup("ControllerList", new SuppressRepeatedMessage());
            }
            else
            {
                // Administrator wants to see cotroller list messages logged, don't create SuppressRepeatedMessage
                m_eventLogManager.AddEventGroup("ControllerList");
            }

            // With the flag set, this group gets two filters: one holds back info messages until a
            // problem occurs, and one drops repeats.
            if (true == workerStateCache.SuppressPorticaConnectionStatusMessages)
            {
                m_eventLogManager.AddEventGroup(
                        "PortIcaConnection",
                        new SuppressInfoMessagesUntilProblemsOccurs(),
                        new SuppressRepeatedMessage());
            }
            else
            {
                m_eventLogManager.AddEventGroup("PortIcaConnection");
            }

            // Repeats in this group are matched on the message text alone.
            if (true == workerStateCache.SuppressFailedToRegisterWithAnyControllerMessages)
            {
                m_eventLogManager.AddEventGroup(
                        "NotRegisteredWithAnyControllers",
                        new SuppressRepeatedMessage(EventComparisonCriteria.Message));
            }
            else
            {
                m_eventLogManager.AddEventGroup("NotRegisteredWithAnyControllers");
            }

            // Always filtered, whatever the flags. The threshold count, window and quiet period
            // come from ControllerAuthorizationTimeBasedSuppressConfig, and the two message ids
            // mark when suppression starts and when it is cleared.
            m_eventLogManager.AddEventGroup(
                    "UnauthorizedController",
                    new SuppressEventGroupAfterNOccurrence(
                        workerStateCache.ControllerAuthorizationTimeBasedSuppressConfig.SuppressThresholdCount,
                        workerStateCache.ControllerAuthorizationTimeBasedSuppressConfig.ThresholdWindowDuration,
                        MessageEnum.SuppressEvenSourceSinceTooManyException,
                        workerStateCache.ControllerAuthorizationTimeBasedSuppressConfig.RemoveSuppressQuietDuration,
                        MessageEnum.ClearSuppressAfterControllerAuthorizationResumed));

            // Create event log group based on PerControllerAuthorization SID 
            if (true == workerStateCache.SuppressPerControllerAuthorizationMessages)
            {
                // Groups are created per controller SID through this callback, with one name per
                // SID from EventLogGroup.PerControllerAuthorization. The flag decides whether each
                // one gets repeat suppression.
                m_eventLogManager.AddDynamicEventGroup("ControllerAuthorization",
                    delegate(string prefix, string controllerSid, IEventLogManager manager)
                    {
                        manager.AddEventGroup(
                            EventLogGroup.PerControllerAuthorization(controllerSid),
                            new SuppressRepeatedMessage());
                    });
            }
            else
            {
                m_eventLogManager.AddDynamicEventGroup("ControllerAuthorization",
                    delegate(string prefix, string controllerSid, IEventLogManager manager)
                    {
                        // Administrator wants to see all controller SID verify errors logged, don't create SuppressRepeatedMessage
                        manager.AddEventGroup(EventLogGroup.PerControllerAuthorization(controllerSid));
                    });
            }
        }

        #endregion

        #region InitAndStartWcfService

        /// <summary>
        /// Start the WCF service of the specified service identity if needed
        /// </summary>
        /// <param name="serviceId"></param>
        /// <returns>the opened service host</returns>
        private ServiceHost InitAndStartWcfService(ServiceId serviceId)
        {
            // Builds the host for one id, attaches the connection manager's authorization manager
            // and opens it. Launcher is hosted as the existing object from the cache. The other
            // three are hosted by type after their static Initialize receives the cache, so
            // Initialize has to come before the host.
            Log.TraceMsg("Setting up {0} WCF service", serviceId);

            ServiceHost serviceHost = null;

            try
            {
                switch (serviceId)
                {
                    case ServiceId.Launcher:
                        serviceHost = new ServiceHost(workerStateCache.Launcher);
                        break;

                    case ServiceId.ConfigurationManager:
                        ConfigurationManagerService.Initialize(workerStateCache);
                        serviceHost = new ServiceHost(typeof(ConfigurationManagerService));
                        break;

                    case ServiceId.SessionManager:
                        SessionManager.Initialize(workerStateCache);
                        serviceHost = new ServiceHost(typeof(SessionManager));
                        break;

                    case ServiceId.DataQueryService:
                        DataQueryService.Initialize(workerStateCache);
                        serviceHost = new ServiceHost(typeof(DataQueryService));
                        break;

                    default:
                        Log.TraceErr("Unknown ServiceId: {0}", serviceId);
                        break;
                }

                Log.TraceMsg("Adding authorization manager to service: {0}", serviceId);
                // Reading AuthorizationManager rethrows if the connection manager is missing, and
                // the catch below then aborts this unopened host.
                serviceHost.Authorization.ServiceAuthorizationManager = AuthorizationManager;

                serviceHost.Open();
            }
            catch (Exception)  //any abnormal exception
            {
                // clean up relevant resources
                if (serviceHost != null)
                {
                    // Abort tears down a half-built host without waiting; the rethrow lets
                    // DoAgentStartWcfServices log the failure.
                    serviceHost.Abort();
                }

                // still throw to the high level caller
                throw;
            }

            return serviceHost;
        }

        /// <summary>
        /// Init and start StackController WCF service if StackControllerServiceHost is null.
        /// </summary>
        private void InitAndStartStackControlWcfService()
        {
            // Opens the stack controller host only when none is held. The host uses the stack
            // controller's own authorization manager rather than the connection manager's, which
            // lets it start in non-brokered mode, where no connection manager is created.
            ServiceHost serviceHost = null;

            //
            // It's better to start stack controller Wcf service at the same place with other servies.
            // we put this piece code alone to here due to the some reason.
            //
            if (StackControllerServiceHost == null)
            {
                try
                {
                    serviceHost = new ServiceHost(workerStateCache.StackController);

                    // Authorization setting on workerService is as same as StackController's
                    serviceHost.Authorization.ServiceAuthorizationManager = workerStateCache.StackController.CreateAuthorizationManager();

                    serviceHost.Open();
                    // Initialize runs only after Open succeeds; ClosedownService calls
                    // Uninitialize before closing the host.
                    workerStateCache.StackController.Initialize();

                    // New work, for historical reasons, Worker service try to read gEnv session information whenever Stack controller is ready.
                    // For 3.0, there's a chance that another application(For example, CWBA) gets to read the session configuration information
                    // in registry before worker service change them to the current person's. The behavior will be fixed for 4.0.
                    // The placement is set to catch most of cases without investingating the root cause at this moment.
                    //
                    StackControllerServiceHost = serviceHost;

                    // The field is already set when this read runs, so a later pass sees the host
                    // as started.
                    UpdateSessionInfoFromRegistry();
                }
                catch (Exception)  //any exception
                {
                    // clean up resources
                    if (serviceHost != null)
                    {
                       // The host is aborted and the exception rethrown, so the startup loop rolls
                       // back and retries.
                       serviceHost.Abort();
                    }

                    // still throw if AgentStack controller could not be initialized, so the WCA can react accordingly
                    throw;
                }
            }
        }



        #endregion

        #region Perisisted to DynamicDataStore
        /// <summary>
        /// Produces Workstation.StateValues.(ProductEdition|DesktopId|...|DesktopKind), with the
        /// names joined by | inside one pair of parentheses. A name added here also needs a mapping
        /// row in WorkerStateCacheDataChangedHandler; otherwise it is queried but never written to
        /// the registry.
        /// </summary>
        private static string ConstructWorkerStateQueryString()
        {
            var querySb = new StringBuilder();
            querySb.Append("Workstation.StateValues");
            querySb.Append(".(");
            var registryKeyNames = new[]
                                   {
                                       "ProductEdition",
                                       "DesktopId",
                                       "FarmId",
                                       "FarmName",
                                       "ProductLicenseName",
                                       "LicensingModel",
                                       "LicenseBurnInDate",
                                       "HasValidLicense",
                                       "LicenseServerName",
                                       "LicenseServerPort",
                                       "DesktopGroup",
                                       "DesktopGroupId",
                                       "Protocol",
                                       "DesktopCatalogId",
                                       "DesktopCatalogName",
                                       "DesktopKind",
                                   };

            querySb.Append(string.Join("|", registryKeyNames));
            querySb.Append(")");
            var queryString = querySb.ToString();
            return queryString;
        }

        /// <summary>
        /// Same shape for the policy names, giving
        /// Workstation.StateValues.(DesktopTypeUUID|DesktopTags|DesktopKind|DesktopOU). DesktopKind
        /// is in both queries, so a change to it can trigger both handlers.
        /// </summary>
        private static string ConstructWorkerStatePolicyQueryString()
        {
            var querySb = new StringBuilder();
            querySb.Append("Workstation.StateValues");
            querySb.Append(".(");
            var names = new[]
                                   {
                                       "DesktopTypeUUID",
                                       "DesktopTags",
                                       "DesktopKind",
                                       "DesktopOU",
                                   };
            querySb.Append(string.Join("|", names));
            querySb.Append(")");
            return querySb.ToString();
        }

        /// <summary>
        /// Runs when a policy-related state value changes. It queries all four values again, copies
        /// them into Policy\Machine\PolicyInputValues, triggers a policy evaluation and resets the
        /// cached policy key. Any exception, including a null subkey rejected by
        /// UpdateRegistryFromWorkerStateCacheData, is traced, and the remaining steps are skipped.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void WorkerStateCachePolicyDataChangedHandler(DataStoreEventArgs e)
        {
            try
            {
                // Without a registry key on the cache nothing is written and no evaluation is
                // triggered.
                if (workerStateCache.RegistryKey != null)
                {
                    Log.TraceMsg("WorkerStateCachePolicyDataChangedHandler() - QueryData");

                    using (var policyInputValuesKey = workerStateCache.RegistryKey.OpenSubkey(@"Policy\Machine\PolicyInputValues", true))
                    {
                        UpdateRegistryFromWorkerStateCacheData(
                                policyInputValuesKey,
                                new[]
                                    {
                                        new [] { "Workstation.StateValues.DesktopTypeUUID", "DesktopTypeUUID" },
                                        new [] { "Workstation.StateValues.DesktopKind",     "DesktopKind",},
                                        new [] { "Workstation.StateValues.DesktopTags",     "DesktopTags",},
                                        new [] { "Workstation.StateValues.DesktopOU",       "DesktopOU",},
                                    },
                                workerStateCache.QueryData(this.WorkerStatePolicyCacheQuery));
                        // Triggered after the registry write, so the evaluation runs with the
                        // values just written.
                        FullArmorHelper.TriggerPolicyEvaluation();

                        // Persisted policy keys changed, need reset(from PolicyInputValueManager singleton instance) to retrigger 
                        // creation of new instance on next get instance.
                        workerStateCache.ResetPolicyKey();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("WorkerStateCachePolicyDataChangedHandler failed: {0}", ex);
            }
        }

        /// <summary>
        /// Copies all sixteen queried state values into the State subkey. DesktopGroup is stored
        /// under the registry name DesktopGroupName; every other name is the same on both sides. If
        /// the State subkey comes back null, nothing is written.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void WorkerStateCacheDataChangedHandler(DataStoreEventArgs e)
        {
            try
            {

                if (workerStateCache.RegistryKey != null)
                {
                    Log.TraceMsg("WorkerStateCacheDataChangedHandler() - QueryData");

                    using (var stateKey = workerStateCache.RegistryKey.OpenSubkey(@"State", true))
                    {
                        if (stateKey != null)
                        {
                            UpdateRegistryFromWorkerStateCacheData(
                                stateKey,
                                new[]
                                    {
                                        new [] { "Workstation.StateValues.ProductEdition", "ProductEdition" },
                                        new [] { "Workstation.StateValues.DesktopId", "DesktopId", },
                                        new [] { "Workstation.StateValues.FarmId", "FarmId", },
                                        new [] { "Workstation.StateValues.FarmName", "FarmName", },
                                        new [] { "Workstation.StateValues.DesktopGroupId", "DesktopGroupId", },
                                        new [] { "Workstation.StateValues.DesktopGroup", "DesktopGroupName", },
                                        new [] { "Workstation.StateValues.ProductLicenseName", "ProductLicenseName" },
                                        new [] { "Workstation.StateValues.LicensingModel", "LicensingModel" },
                                        new [] { "Workstation.StateValues.LicenseBurnInDate", "LicenseBurnInDate" },
                                        new [] { "Workstation.StateValues.HasValidLicense", "HasValidLicense" },
                                        new [] { "Workstation.StateValues.LicenseServerName", "LicenseServerName" },
                                        new [] { "Workstation.StateValues.LicenseServerPort", "LicenseServerPort" },
                                        new [] { "Workstation.StateValues.Protocol", "Protocol" },
                                        new [] { "Workstation.StateValues.DesktopCatalogName", "DesktopCatalogName" },
                                        new [] { "Workstation.StateValues.DesktopCatalogId", "DesktopCatalogId" },
                                        new [] { "Workstation.StateValues.DesktopKind", "DesktopKind", },
                                    },
                                workerStateCache.QueryData(this.WorkerStateCacheQuery));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("WorkerStateCacheDataChangedHandler failed: {0}", ex);
            }
        }

        /// <summary>
        /// Brings destinationKey in line with queryData for the names in the mapping table, where
        /// each row is {cache name, registry name}. Rows whose cache name is in queryData are
        /// written. Rows whose cache name is absent have their registry value deleted if one
        /// exists. Example: with HasValidLicense true and FarmName absent, HasValidLicense is
        /// written as DWORD 1 and an existing FarmName value is deleted.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateRegistryFromWorkerStateCacheData(
                IRegistryKey destinationKey,
                string[][] cacheToRegistryNameMappings,
                IDictionary<string, object> queryData)
        {
            if (destinationKey == null)
            {
                // This is a programming mistake
                throw new ArgumentNullException(@"UpdateRegistryFromWorkerStateCacheData: destinationKey must not be null.");
            }

            Log.TraceMsg("WorkerStateCacheDataChangedHandler() - data.Count='{0}'", queryData.Count);

            // Every row must have exactly two entries; a bad table throws before anything is
            // written.
            if (cacheToRegistryNameMappings.Any(map => map.Length != 2))
            {
                throw new ArgumentException(@"UpdateRegistryFromWorkerStateCacheData: cacheToRegistryNameMappings has some invalid entries.");
            }

            // Deferred query: the lookups in queryData happen as the foreach below enumerates it.
            var entries = cacheToRegistryNameMappings.Where(mapping => queryData.ContainsKey(mapping[0]))
                                                     .Select(mapping => new { RegistryName = mapping[1], Value = queryData[mapping[0]] });
            foreach (var entry in entries)
            {
                // Each value has its own try, so one failed write is traced and the rest still go
                // through.
                try
                {
                    Log.TraceMsg("UpdateRegistryFromWorkerStateCacheData: setting registry entry '{0}' to '{1}'", entry.RegistryName, entry.Value);

                    // string becomes REG_SZ and string[] becomes REG_MULTI_SZ; bool and int both
                    // become DWORD.
                    if (entry.Value is string)
                    {
                        destinationKey.SetValue(entry.RegistryName, entry.Value, RegistryValueKind.String);
                    }
                    else if (entry.Value is string[])
                    {
                        destinationKey.SetValue(entry.RegistryName, entry.Value, RegistryValueKind.MultiString);
                    }
                    else if (entry.Value is bool)
                    {
                        // Registry value in RegistryValueKind.DWord is represented by integer.
                        // A non-zero value means true, and a zero value means false
                        // CWA will take it as boolean value, not integer number
                        destinationKey.SetValue(entry.RegistryName, (bool)entry.Value ? 1 : 0, RegistryValueKind.DWord);
                    }
                    else if (entry.Value is int)
                    {
                        destinationKey.SetValue(entry.RegistryName, entry.Value, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // Any other type, such as long, is traced and left out. An existing
                        // registry value for that name is then neither updated nor deleted.
                        Log.TraceMsg("UpdateRegistryFromWorkerStateCacheData: unexpected type '{0}' received from cache for '{1}'",
                            entry.Value.GetType(), entry.RegistryName);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("UpdateRegistryFromWorkerStateCacheData: Failed to set registry entry '{0}' to '{1}', {2}", entry.RegistryName, entry.Value, ex);
                }
            }

            var deletions = cacheToRegistryNameMappings.Where(mapping => !queryData.ContainsKey(mapping[0]))
                                                       .Select(mapping => mapping[1]);
            foreach (var deletion in deletions)
            {
                try
                {
                    // Only values that exist are deleted, so repeated runs do not trace deletions
                    // of values that are already gone.
                    if (destinationKey.GetValue(deletion) != null)
                    {
                        // Make registry match current internal state, so remove if no longer set.
                        Log.TraceMsg("UpdateRegistryFromWorkerStateCacheData: deleting registry state entry '{0}'", deletion);
                        destinationKey.DeleteValue(deletion);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("UpdateRegistryFromWorkerStateCacheData: Exception during handling of registry entry '{0}' : \n{1}", deletion, ex);
                }
            }
        }

        private void UpdateSessionInfoFromRegistry()
        {
            // Sets the session id and reloads app info through SessionParameterHelper under a
            // lock. In brokered mode the lock is the Launcher's appUpdateLockInstance, so this
            // reload is serialized with any code that locks the same object. Without a Launcher a
            // fresh object is locked, which excludes nothing.
            Log.TraceMsg("UpdateSessionInfoFromRegistry: entry");
            SessionParameterHelper sh;

            object sync = null;

            if (workerStateCache.Launcher != null)
            {
                sync = ((Launcher)workerStateCache.Launcher).appUpdateLockInstance;
            }

            if (sync == null)
            {
                sync = new object();
            }

            lock (sync)
            {
                // Only access-denied and COM errors are traced and swallowed here; any other
                // exception leaves this method.
                try
                {
                    //when we read them, write to the cache!
                    sh = SessionParameterHelper.GetInstance(workerStateCache);
                    sh.ConfigureSessionId();
                    sh.ReadAndStoreAppInfo();
                }
                catch (UnauthorizedAccessException uae)
                {
                    // we don't have permission to read the registry, so we can't refresh the appinfo.
                    // not sure we should trust anything we had already, cooked or cached...
                    Log.TraceErr("UpdateSessionInfoFromRegistry: Don't have permission to read registry.  Error: {0}", uae.ToString());
                }
                catch (System.Runtime.InteropServices.COMException comE)
                {
                    // we get this when we don't have permission to read the registry?
                    Log.TraceErr("UpdateSessionInfoFromRegistry: COM Error.  Error: {0}", comE.ToString());
                }
            }
        }
        #endregion

        #region Dispose

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "We want to dispose as much objects as possible")]
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed first, then CleanUp runs, then the event log
            // manager is disposed, so it stays alive through CleanUp. base.Dispose runs in
            // finally, so it happens even if one of these throws.
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }

                    CleanUp();

                    // Dispose workstation event log manager
                    if (m_eventLogManager != null)
                    {
                        ((IDisposable)m_eventLogManager).Dispose();
                        m_eventLogManager = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }



        #endregion

        /// <summary>
        /// Initializes the component.
        /// </summary>
        #region InitializeComponent
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "WorkstationAgent";
        }
        #endregion
    }
}
