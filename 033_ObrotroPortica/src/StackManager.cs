namespace Obrotro.Portica
{
    using System;
    using System.Net;
    using System.Threading;
    using System.Diagnostics;
    using System.Collections.Generic;
    using Obrotro.ICA;
    using Obrotro.Portica.ICA;
    using Obrotro.Portica.EventLogger;
    using Obrotro.GroupPolicy.Accessors;
    using Obrotro.Utils.Diagnostics;
    using Obrotro.Portica.Sdk;

    /// <summary>
    /// Stack manager for the service.
    /// </summary>
    internal class StackManager : Obrotro.Utils.Kernel32.SafeDispose
    {
        /// <summary>
        /// Possible states of the stack.
        /// </summary>
        public enum StackState
        {
            /// <summary>
            /// Connected state.
            /// </summary>
            Connected = 0,
            /// <summary>
            /// Stack is idle.
            /// </summary>
            Idle,
            /// <summary>
            /// Stack is listening for a connection.
            /// </summary>
            Listening,
            /// <summary>
            /// Stack has been shut down.
            /// </summary>
            Shutdown,
        };

        /// <summary>
        /// A substate of Listening State.
        /// </summary>
        /// <remarks>
        /// Currently this will only be Undefined, Normal, Acr states.
        /// </remarks>
        public enum ListenSubstate
        {
            /// <summary>
            /// Listening state is undefined.
            /// </summary>
            Undefined = 0,
            /// <summary>
            /// Listening state is Normal.
            /// </summary>
            Normal = 1,
            /// <summary>
            /// Listening state is Acr.
            /// </summary>
            Acr = 2,
        }

        /// <summary>
        /// Delegate for an event method returning nothing.
        /// </summary>
        public delegate void StackEvent();

        /// <summary>
        /// Event to be fired when Listen times out.
        /// </summary>
        public event StackEvent ListenTimeout;

        /// <summary>
        /// Delegate used on client disconnect..
        /// </summary>
        public delegate void DisconnectEvent(BrokenCnxnArgs args);

        /// <summary>
        /// Event to be fired when the client disconnects.
        /// </summary>
        public event DisconnectEvent IcaDisconnect;

        /// <summary>
        /// Wait time in the listen for a new connection (in ms).  Normal mode.
        /// </summary>
        private const uint ListenWait = 60 * 1000;

        /// <summary>
        /// Wait time in the listen for a new connection (in ms).  ACR mode.
        /// </summary>
        private const uint DefaultAcrTimeout = 5 * 60 * 1000;

        /// <summary>
        /// Number of stack states.
        /// </summary>
        private const int NumStates = 4;

        /// <summary>
        /// Timeout for thread shut down.
        /// </summary>
        private uint ShutdownTimeout = 2 * 1000;

        #region Instance Variables

        /// <summary>
        /// The stack state.
        /// </summary>
        private StackState m_state = StackState.Shutdown;

        /// <summary>
        /// The listen thread id.
        /// </summary>
        private int m_listenerThreadId = -1;

        /// <summary>
        /// Reentrancy protection for state machine.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// Timeout in MS that we wait for a new ica connection.
        /// </summary>
        private uint m_acrListenWait;

        /// <summary>
        /// Event to block DisconnectEvent callback until session creation is complete
        /// </summary>
        private EventWaitHandle m_sessionInitEvent;

        /// <summary>
        /// Win32 event logger.
        /// </summary>
        private Obrotro.Portica.EventLogger.Win32EventLogger m_eventLogger;

        /// <summary>
        /// The Connection used for a single ICA listen.  NOTE: this is instance
        /// variable because listening and closing must occur on the same thread
        /// to be deterministic.
        /// </summary>
        private IcaConnection m_connection;

        /// <summary>
        /// The IcaListenerStack resulting from an ICA listen.
        /// </summary>
        private IcaListenerStack m_stack;

        /// <summary>
        /// List of Ica Listeners.
        /// </summary>
        private List<IcaListener> m_IcaListeners;

        /// <summary>
        /// The operating system running on this machine.
        /// </summary>
        private OperatingSystem m_os;

        /// <summary>
        /// Flags to keep track of listen substate
        /// </summary>
        private ListenSubstate m_listenSubstate;

        /// <summary>
        /// WinStation config data structure.
        /// </summary>
        private WSCONFIGW m_config;

        /// <summary>
        /// Thread handle for the thread which does the listening.
        /// </summary>
        private Thread m_listener;

        /// <summary>
        /// Event which will happen after IcalistenerStart.
        /// </summary>
        private EventWaitHandle m_IcaListenerStartEvent;

        /// <summary>
        /// Events for this class - set by calls to command methods
        /// Shutdown - Shuts down the rest of the stack.
        /// Start - Used to start the listen
        /// </summary>
        private EventWaitHandle[] m_events;

        /// <summary>
        /// Flag denoting whether or not we should be in listen mode.
        /// </summary>
        private bool m_autoListen;

        /// <summary>
        /// Timer object to start/restart listens.
        /// </summary>
        private System.Threading.Timer m_listenTimer;

        /// <summary>
        /// True means the session will run in ACR mode.  False is normal.
        /// </summary>
        private bool m_acrListen;

        /// <summary>
        /// The instance of the acr class.
        /// </summary>
        private Acr m_acr;

        /// <summary>
        /// Flag to abort stack startup if a status update occurs later.
        /// </summary>
        private bool m_bAbortListeningStatusUpdates;

        /// <summary>
        /// The positive lookup table for the trusted drivers.
        /// </summary>
        private Dictionary<Int32, string> m_driverWhiteList;

        /// <summary>
        /// Flag to indicate that a connection has been accepted.
        /// </summary>
        private bool m_bConnectionAccepted;
        #endregion Instance Variables

        private enum EventType
        {
            /// <summary>
            /// Event to shut down the session.
            /// </summary>
            Shutdown = 0,

            /// <summary>
            /// Event to start a new session.
            /// </summary>
            Start,

            /// <summary>
            /// Event to end the current session.
            /// </summary>
            Stop,

            /// <summary>
            /// End of the enumeration.
            /// </summary>
            Last
        };

        /// <summary>
        /// Trusted drivers for Receiver for Windows.
        /// </summary>
        private static readonly string[] m_driverNames = new string[]
        {
            "PICATDTCP",
            "WDICA",
            "ICAREDUC",
            "PDRFRAME",
            "PDCRYPT1",
            "PDCOMP",
            "PDCRYPT2",
            "PDFRAME",
            "PDRELI",
            "TDCGP",
            "TDWSK",
            "ICATDPIPE",
            "ICATDWSK",
        };


        /// <summary>
        /// Initializes a new instance of the StackManager class.
        /// </summary>
        public StackManager()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // Read in the time-out from the registry.
            Obrotro.ICA.PicaSessionParametersAccessors picaSessionSettings = new Obrotro.ICA.PicaSessionParametersAccessors(LockSetting.Automatic,
                                                                                                                          CacheSetting.Yes);
            // The policy value replaces the 2-second default used when joining the listener
            // thread.
            ShutdownTimeout = (uint)picaSessionSettings.ThreadShutdownTimeout;
            ft.Log("ThreadShutdownTimeout = {0}", ShutdownTimeout);

            m_acr = new Acr();

            // Object to adapt logging on Windows
            m_eventLogger = new Win32EventLogger("Obrotro ICA Service");

            m_acrListenWait = ListenWait;

            // Create the event handles for this state manager.
            m_events = new EventWaitHandle[(int)EventType.Last];
            for (int i = 0; i < (int)EventType.Last; ++i)
            {
                // The events are auto-reset and indexed by EventType, so WaitAny's return value
                // maps straight to an event. When several are signalled, the lowest index wins,
                // which gives Shutdown priority over Start and Stop.
                m_events[i] = new EventWaitHandle(false, EventResetMode.AutoReset);
            }

            // Get the OS we are running on.
            m_os = Environment.OSVersion;

            // Reset the session container (in case this is a restart)
            Single<LockedContainer<IcaSession>>.instance.SetItem(null);

            // These are manual-reset events, so once set they release every waiter until they are
            // reset again.
            m_sessionInitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_IcaListenerStartEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            // This dictionary is chosen over a list because it uses the hash table lookup algorithm.
            m_driverWhiteList = new Dictionary<Int32, string>();
            foreach (string driverName in m_driverNames)
            {
                string dName = driverName.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                try
                {
                    // The key is the string's hash code, so two names with the same hash would
                    // make Add throw. That name is logged and left out of the list, and
                    // construction goes on.
                    m_driverWhiteList.Add(dName.GetHashCode(), dName);
                }
                catch (Exception e)
                {
                    ft.Log("Key = 0x{0:X8} DriverName = {1}. Key/Value add failed with exception: {2}",
                            dName.GetHashCode(), dName, e.Message);
                }
            }
            ft.Exit();
        }

        /// <summary>
        /// Gets the state of the stack connection.
        /// </summary>
        public StackState State
        {
            get
            {
                StackState rslt;
                lock (m_lock)
                {
                    rslt = m_state;
                }
                return rslt;
            }
        }

        /// <summary>
        /// Gets what type of listen is underway.
        /// </summary>
        public ListenSubstate ListenType
        {
            get
            {
                ListenSubstate rslt;
                lock (m_lock)
                {
                    rslt = m_listenSubstate;
                }

                return rslt;
            }
        }

        /// <summary>
        /// Gets the instance of the acr class.
        /// </summary>
        public Acr Acr
        {
            get
            {
                return m_acr;
            }
        }

        /// <summary>
        /// Reads the MultiportIcaPolicy and passes back a list of Muliports.
        /// </summary>
        /// <param name="multiPortPolicy">The Policy string.</param>
        /// <param name="multiPortList">List of Multiport numbers.</param>
        private void ParseMultiportIcaPolicy(string multiPortPolicy, out List<int> multiPortList)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            multiPortList = new List<int>();
            ft.Log("Multiport policy : {0}", multiPortPolicy);
            if (multiPortPolicy.Length == 0)
            {
                return;
            }

            // Trailing separators are dropped before splitting. For example, "2598; 2599,x;" gives
            // "2598" and " 2599,x". Only the part before the first comma is parsed. Empty or
            // non-numeric entries are logged and skipped, and an exception ends parsing with
            // whatever ports were already added.
            string[] ports = multiPortPolicy.TrimEnd(';').Split(';');

            try
            {
                if (ports != null && ports.Length > 0)
                {
                    foreach (string port in ports)
                    {
                        string portname = port.Trim();
                        if (portname.Length > 0)
                        {
                            string[] portnumberAndFlags = portname.Split(',');
                            if (portnumberAndFlags != null && portnumberAndFlags.Length > 0)
                            {
                                string portNumberString = portnumberAndFlags[0].Trim();
                                int portNumber = -1;
                                if (int.TryParse(portNumberString, out portNumber))
                                {
                                    ft.Log("Muliport portNumber {0} configured.", portNumberString);
                                    multiPortList.Add(portNumber);
                                }
                                else
                                {
                                    ft.Log("Muliport portNumber invalid {0}", portNumberString);
                                }
                            }
                            else
                            {
                                ft.Log("Muliport PortString is null or empty");
                            }
                        }
                        else
                        {
                            ft.Log("Muliport Port config is empty");
                        }
                    }
                }
                else
                {
                    ft.Log("Muliport policy is empty or parse failed.");
                }
            }
            catch (Exception exception)
            {
                ft.Log("Muliport policy parse failed due to exception. {0}", exception.ToString());
            }

            ft.Exit();
        }

        /// <summary>
        /// Setups listeners for Ica connections.
        /// </summary>
        /// <returns>True if the Listeners are created.</returns>
        private bool CreateIcaListeners()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            Boolean rslt = false;
            bool mainlistenerCreated = false;
            bool cgplistenerCreated = false;
            bool listenForLocalhostConnections = false;

            lock (m_lock)
            {
                // Close the Listen stack
                if (m_IcaListeners != null && m_IcaListeners.Count != 0)
                {
                    // Any existing listeners are disposed before a new set is built, so ports are
                    // not held twice.
                    StopIcaListeners();
                }

                bool cgpEnabled = false;
                int cgpPort = 0;

                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(LockSetting.Automatic, CacheSetting.Yes);

                cgpEnabled = icaPolicies.AcceptSessionReliabilityConnections;
                if (cgpEnabled)
                {
                    cgpPort = icaPolicies.SessionReliabilityPort;
                    ft.Log("AcceptSessionReliabilityConnections is enabled on Port {0}", cgpPort);
                }

                List<int> multiPortList = new List<int>();
                if (cgpEnabled)
                {
                    ParseMultiportIcaPolicy(icaPolicies.MultiPortPolicy, out multiPortList);
                }

                // Create ICA stacks
                m_IcaListeners = new List<IcaListener>();
                WSCONFIGW config = CreateConfig();
                IcaListener lst = null;

                WinstationAccessors winsettings = new WinstationAccessors(LockSetting.Automatic, CacheSetting.Yes);
                // Listen for IPv4 connections only on the main stack
                listenForLocalhostConnections = winsettings.LocalhostOnlyAccess;
                // When localhost-only access is set, no main listener is opened and only CGP and
                // multi-stream listeners can accept. The accepted flag is cleared here so that
                // WaitConnnectionAborted can tell an abort from a completed accept.
                if (!listenForLocalhostConnections)
                {
                    m_bConnectionAccepted = false;
                    lst = new IcaListener();
                    // Name the main stack as ICA-TCP
                    config.Pd[0].Create.PdName = "icatdwsk";
                    config.Pd[0].Create.PdDll = "icatdwsk";
                    // Only the main listener gets the abort callback, so only it can move the
                    // stack back to Idle on an aborted wait.
                    rslt = lst.CreateListener(config, ProcessAcceptedMainConnnection,
                                          m_IcaListenerStartEvent,
                                          false,
                                          WaitConnnectionAborted);
                    if (rslt)
                    {
                        ft.Log("ICA Listener Created.");
                        m_IcaListeners.Add(lst);
                        mainlistenerCreated = true;
                    }
                    else
                    {
                        ft.Log("ICA Listener create failed.");
                    }
                }

                // Create a listener for CGP on its own port
                if (cgpEnabled && (cgpPort != 0))
                {
                    lst = new IcaListener();
                    // One config struct is reused for every listener, so each block overwrites the
                    // port and names left by the previous one. The main listener must therefore be
                    // created first, while the port still comes from CreateConfig.
                    config.Pd[0].Create.PortNumber = (uint)cgpPort;
                    // Name the stack as CGP
                    config.Pd[0].Create.PdName = "tdcgp";
                    config.Pd[0].Create.PdDll = "tdcgp";
                    rslt = lst.CreateListener(config, ProcessAcceptedMainConnnection,
                                          m_IcaListenerStartEvent,
                                          false);
                    if (rslt)
                    {
                        ft.Log("CGP Listener port {0} created.", cgpPort);
                        m_IcaListeners.Add(lst);
                        cgplistenerCreated = true;
                    }
                    else
                    {
                        ft.Log("CGP Listener port {0} failed.", cgpPort);
                    }
                }

                // If there are multiport Ica ports, create the multiport ICA connection listeners
                if (multiPortList.Count > 0)
                {
                    // Multi-stream listeners are created only when the CGP listener exists. If any
                    // configured port equals the main ICA port or the CGP port, none of them are
                    // created and event 9096 is written instead.
                    if (cgplistenerCreated)
                    {
                        // If the ica listener port equals the cgp port, we wont create another listener with the same port.
                        // Also if there are multiple ports with the same value we will skip the dups.
                        if (!multiPortList.Contains(icaPolicies.IcaListenerPortNumber) &&
                            !multiPortList.Contains(cgpPort))
                        {
                            foreach (int multiPort in multiPortList)
                            {
                                lst = new IcaListener();
                                config.Pd[0].Create.PortNumber = (uint)multiPort;
                                // Name the stack as CGP
                                config.Pd[0].Create.PdName = "tdcgp";
                                config.Pd[0].Create.PdDll = "tdcgp";
                                rslt = lst.CreateListener(config, ProcessAcceptedMsiConnnection,
                                                      m_IcaListenerStartEvent,
                                                      true);
                                if (rslt)
                                {
                                    ft.Log("MultiStream ICA Listener Port {0} created.", multiPort);
                                    m_IcaListeners.Add(lst);
                                }
                                else
                                {
                                    ft.Log("MultiStream ICA Listener Port {0} create failed.", multiPort);
                                }
                            }
                        }
                        else
                        {
                            m_eventLogger.WriteEvent(9096L, null, EventLogEntryType.Warning);
                        }
                    }
                }
            }

            // Success means the main listener exists, or, in localhost-only mode, the CGP listener
            // exists. Otherwise rslt keeps the result of the last CreateListener call.
            if (((listenForLocalhostConnections == true) && (cgplistenerCreated == true)) ||
                 mainlistenerCreated == true)
            {
                rslt = true;
            }

            ft.Exit("bReturn= {0}", rslt);
            return rslt;
        }

        /// <summary>
        /// Stops the listen by removing definition.
        /// </summary>
        /// <returns>True if the stack is shut down.</returns>
        private bool StopIcaListeners()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            Boolean rslt = false;

            if (m_IcaListeners != null)
            {
                foreach (IcaListener lst in m_IcaListeners)
                {
                    lst.Dispose();
                }
            }
            m_IcaListeners = null;

            ft.Exit("exit");

            return rslt;
        }

        /// <summary>
        /// Initializes the stack and the state machine.  Called on parent
        /// thread.
        /// </summary>
        /// <returns>True if successful.</returns>
        public bool Initialize()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            UpdateState(StackState.Idle);

            // Now start the listen thread
            m_listener = new Thread(new ThreadStart(Listener));
            m_listener.Start();

            // Reset the session container (in case this is a restart)
            Single<LockedContainer<IcaSession>>.instance.SetItem(null);
            ft.Exit();
            return true;
        }

        /// <summary>
        /// Closes the state machine in a polite manner.  Called on parent thread.
        /// </summary>
        private void Shutdown()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            m_autoListen = false;

            // The state becomes Shutdown before the listen is cancelled and the event is set. That
            // way, when the listener thread wakes, its loop condition already sees Shutdown.
            UpdateState(StackState.Shutdown);
            CancelListener();
            m_events[(int)EventType.Shutdown].Set();

            // Wait for the listener thread to exit
            if (m_listener != null &&
                m_listener.ManagedThreadId != Thread.CurrentThread.ManagedThreadId &&
                m_listener.IsAlive &&
                !m_listener.Join((int)ShutdownTimeout))
            {
                // The thread didn't go down nicely.  Snipe it.
                ft.Log("Session shutdown timed out - Aborting thread");
                m_listener.Abort();
            }

            m_listener = null;
            m_listenerThreadId = -1;

            ft.Exit();
        }

        /// <summary>
        /// Starts listening for a connection.  Called on parent thread (from
        /// Host.OnStart).
        /// </summary>
        public void Start()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            CDE.IcaStressEvent.StartListening(0);
            m_events[(int)EventType.Start].Set();
            ft.Exit();
        }

        /// <summary>
        /// Initializes the acr feature.
        /// </summary>
        public void EnableACRListen()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            uint acrTimeout = DefaultAcrTimeout;

            ft.Log("Attempting to obtain AD policy settings");
            ICASettingsAccessors icaSettings = new ICASettingsAccessors(LockSetting.Automatic, CacheSetting.Yes);
            // The policy ACR timeout replaces the five-minute default. It takes effect on the next
            // listen, for one listen only.
            acrTimeout = (uint) icaSettings.ACRTimeout;

            lock (m_lock)
            {
                m_acrListen = true;
                m_acrListenWait = acrTimeout;
            }
            ft.Exit();
        }

        /// <summary>
        /// Immediately ends the current session and goes to idle.  Called on
        /// parent thread (from Host.OnSessionChange).
        /// </summary>
        public void Stop()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            StackState state = this.State;
            ft.Log("State:{0}", state);
            CDE.IcaStressEvent.StopListening(0);

            // Cancel the listen
            CancelListener();

            // Signal winstation sequence in lieu of signal from Win32.
            if (state != StackState.Listening)
            {
                m_events[(int)EventType.Stop].Set();
            }

            ft.Exit();
        }

        /// <summary>
        /// Resets the stack after errors.
        /// </summary>
        public void Reset()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            Shutdown();
            ft.Log("Stack manager shutdown, Restarting...");
            // Shutdown is auto-reset and may still be signalled if the old thread never consumed
            // it. Clearing it keeps the new listener thread from stopping at once.
            m_events[(int)EventType.Shutdown].Reset();
            Initialize();

            ft.Exit();
        }

        public void AbortListener()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            lock (m_lock)
            {
                if (m_state == StackState.Listening)
                {
                    Stop();
                }
                else
                {
                    // The flag makes the next transition to Listening be dropped by UpdateState. A
                    // listen still starting up therefore does not report Listening after it was
                    // aborted.
                    m_bAbortListeningStatusUpdates = true;
                    Stop();
                }
            }
            ft.Exit();
        }

        /// <summary>
        /// Listens on its own thread.
        /// </summary>
        private void Listener()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // CloseListener compares against this id to decide whether it may release resources.
            m_listenerThreadId = Thread.CurrentThread.ManagedThreadId;

            // Make the listen TimerCallback
            m_listenTimer = new System.Threading.Timer(new TimerCallback(ListenTimeoutHandler), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            while (this.State != StackState.Shutdown)
            {
                ft.Log("State:{0}", this.State);
                try
                {
                    // Start a listener automatically
                    if (this.State == StackState.Idle && m_autoListen)
                    {
                        Start();
                        ft.Log("Triggering an auto-listen.");
                    }

                    // Wait for an event to happen
                    EventType evt = (EventType)WaitHandle.WaitAny(m_events);
                    ft.Log(FunctionTraceLevel.Short, "Event:{0}", evt.ToString());
                    switch (evt)
                    {
                        case EventType.Shutdown:
                            // Already done
                            UpdateState(StackState.Shutdown);
                            break;
                        case EventType.Start:
                            // Version 6 and later use the callback-based IcaListener objects.
                            // Older systems use the blocking Listen and Accept path on this
                            // thread.
                            if ((m_os.Platform == PlatformID.Win32NT) && (m_os.Version.Major >= 6))
                            {
                                StartListeningForConnection();
                            }
                            else
                            {
                                UpdateState(StartEvent());
                            }
                            break;
                        case EventType.Stop:
                            UpdateState(StopEvent());
                            break;
                        default:
                            ft.Log(FunctionTraceLevel.Error, "Unknown event:{0}", evt);
                            break;
                    }
                }
                catch (ThreadAbortException)
                {
                    ft.Log(FunctionTraceLevel.Short, "ThreadAbort");

                    UpdateState(StackState.Shutdown);
                }
                catch (Exception e)
                {
                    ft.Except(e);
                    // Put stack into a sane state.
                    Close();
                    UpdateState(StackState.Idle);
                    // After cleaning up and setting Idle, the exception is rethrown, which ends
                    // the listener thread.
                    throw;
                }
            }

            // Make sure the timer is destroyed
            m_listenTimer.Dispose();
            m_listenTimer = null;

            // Close the accept process down
            Close();

            ft.Exit();
        }

        /// <summary>
        /// Executes the timeout method.
        /// </summary>
        /// <param name="obj">Object for the timer thread.</param>
        private void ListenTimeoutHandler(object obj)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            CancelListener();
            if (ListenTimeout != null)
            {
                ListenTimeout();
            }
            ft.Exit();
        }

        /// <summary>
        /// Cancels any outstanding listens.  Can be called on non-service
        /// thread.
        /// </summary>
        private void CancelListener()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            lock (m_lock)
            {
                if ((m_os.Platform == PlatformID.Win32NT) && (m_os.Version.Major >= 6))
                {
                    if (m_IcaListeners != null)
                    {
                        foreach (IcaListener lst in m_IcaListeners)
                        {
                            lst.CancelListen();
                        }
                    }
                }
                else if (m_stack != null)
                {
                    m_stack.ConnectionCancel();
                }
            }
            CDE.IcaStressEvent.StopListeningComplete(0);
            ft.Exit();
        }

        /// <summary>
        /// Closes the listener.
        /// </summary>
        private void Close()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            CloseListener();

            ft.Exit();
        }

        /// <summary>
        /// Closes the listener object.
        /// </summary>
        private void CloseListener()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // Listen and close must happen on the same thread, so only the listener thread
            // releases the session, listeners, stack and connection. A call from any other thread
            // only logs.
            if (m_listenerThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                using (LockedItem<IcaSession> li = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    if (li != null)
                    {
                        li.Item.Dispose();
                    }
                }
                
                // Clear the session container.
                Single<LockedContainer<IcaSession>>.instance.SetItem(null);

                lock (m_lock)
                {
                    if ((m_os.Platform == PlatformID.Win32NT) && (m_os.Version.Major >= 6))
                    {
                        StopIcaListeners();
                    }
                    if (m_stack != null)
                    {
                        m_stack.Dispose();
                        m_stack = null;
                    }

                    if (m_connection != null)
                    {
                        m_connection.Dispose();
                        m_connection = null;
                    }
                }
            }
            else
            {
                string exitMessage;
                exitMessage = String.Format("Not called by the worker thread. Thread IDs, worker ID:{0}, curr ID:{1}",
                                m_listenerThreadId,
                                Thread.CurrentThread.ManagedThreadId);
                ft.Log(exitMessage);
            }

            ft.Exit();
        }

        /// <summary>
        /// Starts the listen.
        /// </summary>
        private void StartListeningForConnection()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            bool rslt = false;
            lock (m_lock)
            {
                if (m_state == StackState.Idle)
                {
                    // The policy timeout replaces the default, and an ACR listen then replaces
                    // that with the ACR wait.
                    uint listenTimeout = ListenWait;
                    ICAPoliciesAccessors setting = new ICAPoliciesAccessors(LockSetting.Automatic, CacheSetting.Yes);
                    listenTimeout = (uint)setting.StackListenTimeout;
                    ft.Log("StackListenTimeout = {0}", listenTimeout);

                    if (m_acrListen)
                    {
                        listenTimeout = m_acrListenWait;
                    }
                    rslt = CreateIcaListeners();

                    if (rslt)
                    {
                        // Auto-listen runs without a timeout. Otherwise ListenTimeoutHandler fires
                        // once on a timer thread after listenTimeout milliseconds.
                        if (!m_autoListen)
                        {
                            ft.Log("Using listen timeout of: {0}", listenTimeout);
                            m_listenTimer.Change((long)listenTimeout, Timeout.Infinite);
                        }

                        CDE.IcaStressEvent.StartListeningComplete(0);
                        UpdateState(StackState.Listening);

                        // The listeners are given this event; it is set only after the state is
                        // Listening.
                        m_IcaListenerStartEvent.Set();
                    }
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Stack task for handling a start request in the idle state.
        /// </summary>
        /// <returns>The system state after handling the start request.</returns>
        private StackState StartEvent()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            StackState nextState = this.State;
            if (StackState.Idle == nextState)
            {
                ICA_ENDPOINT ep = new ICA_ENDPOINT();
                uint endpointLength = 0;

                bool rslt = Listen(ref ep, ref endpointLength);

                bool stackSet;
                lock (m_lock)
                {
                    stackSet = (null != m_stack);
                }

                if (rslt && stackSet)
                {
                    IcaConnection connection = null;
                    IcaClientStack outStack = null;

                    // Parse out the IP address we're connecting to
                    IPAddress remoteIPAddr = null;
                    // parse the endpoint address into the remoteIPAddress
                    if (ep.ToIPAddress(out remoteIPAddr))
                    {
                        ft.Log(FunctionTraceLevel.Short,
                               "Incoming session request from {0}",
                               remoteIPAddr);
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "Unable to parse remote address from Transport driver");
                    }

                    if (Accept(ep, endpointLength, out connection, out outStack))
                    {
                        // We accepted the connection and will now start the session
                        ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Accepted connection and starting session");
                        nextState = StackState.Connected;

                        CDE.IcaStressEvent.IcaConnect(uint.MaxValue);
                        // The state stays Connected only if the session manager takes the
                        // connection.
                        if (!Single<SessionManager>.instance.StackMgrIcaConnect(connection, outStack, remoteIPAddr))
                        {
                            nextState = StackState.Idle;
                        }
                    }
                    else
                    {
                        // Calling CloseListener while within the ProcessAcceptedConnnection callback will result in
                        // a deadlock because the ProcessAcceptedConnnection callback will never return.  We need to
                        // add some special case handling for this here by examining the state transition.
                        CloseListener();

                        // A concurrent Shutdown wins, and the state is not pulled back to Idle.
                        if (this.State != StackState.Shutdown)
                        {
                            nextState = StackState.Idle;
                        }
                    }
                }
                else
                {
                    ft.Log("Did not accept any connection because: listen result={0}, stack set={1}",
                           rslt, stackSet);
                    if (rslt)
                    {
                        CloseListener();
                    }

                    if (this.State != StackState.Shutdown)
                    {
                        nextState = StackState.Idle;
                    }
                }
            }

            ft.Exit("NextState:{0}", nextState);
            return nextState;
        }

        /// <summary>
        /// This is called after we have a stack connection.  We will create
        /// an instance of an IcaSession and then perform a protocol specific
        /// initialization of the components.
        /// </summary>
        /// <param name="display">The display manager for the session.</param>
        /// <param name="connection">The opened connection object.</param>
        /// <param name="stack">The opened client stack object.</param>
        /// <param name="remoteIPAddr">The IP address of the remote client.</param>
        /// <param name="sessionId">The display needs this even though it is no longer used to create a session</param>
        /// <returns>true if the session is started successfully; else false.</returns>
        public bool CreateSession(DisplayManager display, IcaConnection connection, IcaClientStack stack, IPAddress remoteIPAddr, int sessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            Boolean rslt = false;

            // create a new object for serializing session creation (with Session_ConnectionBroke signal)
            m_sessionInitEvent.Reset();

            IcaSession session = null;
            try
            {
                session = new IcaSession(connection, stack, remoteIPAddr);
                session.ConnectionBroke += new IcaSession.BrokenConnection(Session_ConnectionBroke);

                ft.Log(FunctionTraceLevel.Summary, "Session Checkpoint: Initializing session");
                try
                {
                    // Put the reference to the session in objects that will need it.
                    Single<LockedContainer<IcaSession>>.instance.SetItem(session);

                    rslt = session.Initialize(display, sessionId);
                    if (rslt)
                    {
                        ft.Log(FunctionTraceLevel.Summary, "Session Checkpoint: session.Initialize completed ok.");
                    }
                    else
                    {
                        // This fails when the service is being shutdown; just Dispose() and be done.
                        session.Dispose();
                        session = null;
                    }
                }
                catch (PorticaException)
                {
                    // Win95 error.  Recover gracefully.
                    ft.Log("Failed to create session object as it could not open one of the global events.");
                    rslt = false;
                    session = null;
                }
            }
            finally
            {
                // This runs in a finally block so a waiting disconnect handler is always released,
                // even if session construction or Initialize throws.
                m_sessionInitEvent.Set();
            }

            // We need to set the listener back to default if we had any issues in creating the session.
            Single<LockedContainer<IcaSession>>.instance.SetItem(session);

            if (!rslt)
            {
                ft.Log(FunctionTraceLevel.Error, "Error creating session");

                CloseListener();

                if (this.State != StackState.Shutdown)
                {
                    UpdateState(StackState.Idle);
                }
            }

            ft.Exit();
            return rslt;
        }

        /// <summary>
        /// Session broken event handler.
        /// </summary>
        /// <param name="args">Broken connection arguments.</param>
        private void Session_ConnectionBroke(BrokenCnxnArgs args)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // block callback until session creation is complete
            if (IcaDisconnect != null)
            {
                // This blocks until CreateSession has set m_sessionInitEvent in its finally block.
                // A disconnect raised during session initialization is therefore passed on only
                // after the session is stored in, or cleared from, the container.
                m_sessionInitEvent.WaitOne();
                IcaDisconnect(args);
            }
            ft.Exit();
        }

        /// <summary>
        /// Stack task for handling a stop request in the connected state.
        /// </summary>
        /// <returns>The system state after handling the stop request.</returns>
        private StackState StopEvent()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            ft.Log(FunctionTraceLevel.Short, "Ending Session.");
            Close();

            ft.Exit();
            return StackState.Idle;
        }

        /// <summary>
        /// Attempts to listen on the stack.  Moves to listening state if
        /// successful.  The listen will end after a set timeout or a
        /// connection.
        /// </summary>
        /// <param name="ep">Returned success, stack endpoint value.</param>
        /// <param name="epl">Returned success, endpoint length value.</param>
        /// <returns>True if listen succeed and a connection was available.</returns>
        private bool Listen(ref ICA_ENDPOINT ep, ref uint epl)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            bool rslt = false;
            IcaConnection conn = null;

            // Open the stack
            lock (m_lock)
            {
                // m_connection is kept as a field so that CloseListener on this same thread
                // disposes it.
                m_connection = IcaConnection.Create(true);
                conn = m_connection;
            }

            if (null != conn)
            {
                uint listenTimeout = ListenWait;
                ICAPoliciesAccessors setting = new ICAPoliciesAccessors(LockSetting.Automatic, CacheSetting.Yes);
                listenTimeout = (uint)setting.StackListenTimeout;
                ft.Log("StackListenTimeout = {0}", listenTimeout);

                // Open the stack
                IcaListenerStack ls = null;

                lock (m_lock)
                {
                    m_stack = IcaListenerStack.OpenStack(conn);
                    ls = m_stack;
                    if (m_acrListen)
                    {
                        listenTimeout = m_acrListenWait;
                    }
                }

                if (null != ls)
                {
                    // Create the configuration data
                    m_config = CreateConfig();

                    try
                    {
                        if (!m_autoListen)
                        {
                            ft.Log("Using listen timeout of: {0}", listenTimeout);
                            // The timer is armed before the blocking wait, so a listen that gets
                            // no connection is cancelled after listenTimeout milliseconds unless
                            // auto-listen is on.
                            m_listenTimer.Change((long)listenTimeout, Timeout.Infinite);
                        }

                        rslt = ls.CreateListener(m_config, out ep, out epl);
                        CDE.IcaStressEvent.StartListeningComplete(0);
                        if (rslt)
                        {
                            UpdateState(StackState.Listening);
                            rslt = ls.ConnectionWait(ref ep, ref epl);
                        }
                    }
                    finally
                    {
                        // To avoid TimeoutSignaller.ConnectionWaitTimerCallback timing out
                        // even after a successful ConnectionWait, setting timer to infinity
                        // is important.
                        // Sometimes this timer callback is happening before timer->Dispose and deadlocking
                        m_listenTimer.Change(Timeout.Infinite,Timeout.Infinite);
                    }
                }
            }

            ft.Exit("Return:{0}", rslt);
            return rslt;
        }

        /// <summary>
        /// Tries to accept the connection from the listen.
        /// </summary>
        /// <param name="ep">Endpoint from the listen.</param>
        /// <param name="epl">Endpoint length from the listen.</param>
        /// <param name="connection">Open connection on success.</param>
        /// <param name="stack">Open client stack on success.</param>
        /// <returns>True if successful.</returns>
        private bool Accept(ICA_ENDPOINT ep, uint epl, out IcaConnection connection, out IcaClientStack stack)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            stack = null;

            // On any failure, both the connection and the stack are disposed and returned as null.
            // The result is true only when both are open and accepted.
            connection = IcaConnection.Create(false);
            if (null != connection)
            {
                stack = IcaClientStack.OpenStack(connection);
                if (null == stack)
                {
                    connection.Dispose();
                    connection = null;
                }
                else if (!stack.ConnectionAccept(m_config, ep, epl))
                {
                    stack.Dispose();
                    stack = null;
                    connection.Dispose();
                    connection = null;
                }
            }

            ft.Exit();
            return (null != stack);
        }

        /// <summary>
        /// Process the accepted connection.
        /// </summary>
        /// <param name="config">The PorticaStack configuration.</param>
        /// <param name="endpoint">Endpoint of client.</param>
        /// <param name="endpointLength">Length of the endpoint.</param>
        public void ProcessAcceptedMainConnnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            //Turn Off the listen timer
            m_listenTimer.Change(Timeout.Infinite, Timeout.Infinite);
            bool success = false;
            CDE.IcaStressEvent.IcaConnect(uint.MaxValue);
            success = Single<SessionManager>.instance.SessionIcaConnect(config, endpoint, endpointLength);

            if (success)
            {
                UpdateState(StackState.Connected);
                ft.Log(FunctionTraceLevel.Short, "Session Created. Update StackState Connected");
                // This tells WaitConnnectionAborted that the wait ended in an accept, so it must
                // not reset the state to Idle.
                m_bConnectionAccepted = true;
            }
            ft.Exit();
        }

        /// <summary>
        /// Process the accepted connection.
        /// </summary>
        /// <param name="config">The PorticaStack configuration.</param>
        /// <param name="endpoint">Endpoint of client.</param>
        /// <param name="endpointLength">Length of the endpoint.</param>
        public void ProcessAcceptedMsiConnnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool success = false;
            success = Single<SessionManager>.instance.SessionIcaConnect(config, endpoint, endpointLength);
            if (success)
            {
                ft.Log(FunctionTraceLevel.Short, "MSI Session Created.");
            }
            ft.Exit();
        }

        /// <summary>
        /// Process the aborted connection wait event.
        /// </summary>
        /// <param name="config">The PorticaStack configuration.</param>
        /// <param name="endpoint">Endpoint of client.</param>
        /// <param name="endpointLength">Length of the endpoint.</param>
        public void WaitConnnectionAborted(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // An aborted wait drops to Idle only if no connection was accepted since the main
            // listener was created.
            if (!m_bConnectionAccepted)
            {
                ft.Log("Updating state to Idle");
                UpdateState(StackState.Idle);
            }
            ft.Exit();
        }

        #region Configuration Creation

        /// <summary>
        /// Creates a configuration struct for the stack.
        /// </summary>
        /// <returns>The configuration structure.</returns>
        private WSCONFIGW CreateConfig()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            ft.Log("Attempting to obtain AD policy settings");
            WDSettingsAccessors settings = new WDSettingsAccessors(LockSetting.Automatic, CacheSetting.Yes);
            WinstationAccessors winsettings = new WinstationAccessors(LockSetting.Automatic, CacheSetting.Yes);
            PicaSessionParametersAccessors sessionsettings = new PicaSessionParametersAccessors(LockSetting.Automatic, CacheSetting.Yes);
            ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(LockSetting.Automatic, CacheSetting.Yes);

            WSCONFIGW config = new WSCONFIGW();
            // Ten protocol driver slots are allocated, but only Pd[0] is filled in here.
            config.Pd = new Obrotro.Portica.ICA.PDCONFIGW[ICA_CONST.MAX_PDCONFIG];
            config.Config.OEMId.id = new char[4];

            uint thinWireFlags = 0;
            bool imeFileRemap = false;
            bool modifyUnicode = false;
            bool enableWinStation = false;

            enableWinStation = winsettings.WsConfigEnable;
            if(enableWinStation)
            {
                config.Create.fEnableWinStation = 1;
            }

            config.Create.MaxInstanceCount = (uint) winsettings.WsConfigCount;
            config.Wd.WdName = settings.WDName;
            config.Wd.WdDLL = settings.WdDLL;
            config.Wd.WdFlag = (uint) settings.WdFlag;
            config.Wd.WdInputBufferLength = (uint) sessionsettings.WdInputBufferLength;
            config.Wd.WdPrefix = settings.WdPrefix;
            config.Wd.FarmName = sessionsettings.FarmName;
            ft.Log("config.Create.fEnableWinStation = {0}", config.Create.fEnableWinStation);
            ft.Log("config.Create.MaxInstanceCount = {0}", config.Create.MaxInstanceCount);
            ft.Log("config.Wd.WdName = {0}", config.Wd.WdName);
            ft.Log("config.Wd.WdDLL = {0}", config.Wd.WdDLL);
            ft.Log("config.Wd.WdFlag = {0}", config.Wd.WdFlag);
            ft.Log("config.Wd.WdInputBufferLength = {0}", config.Wd.WdInputBufferLength);
            ft.Log("config.Wd.WdPrefix = {0}", config.Wd.WdPrefix);
            ft.Log("config.Wd.FarmName = {0}", config.Wd.FarmName);

            // for whitelist enforcement apply the driver pool to all VCs
            string wdDLL = config.Wd.WdDLL.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // Membership needs both the hash key and the stored name to match, so a different DLL
            // name that happens to share a hash code is still rejected. A DLL that is not on the
            // list is blanked to an empty string rather than passed to the stack.
            if (m_driverWhiteList.ContainsKey(wdDLL.GetHashCode()) == true &&
                m_driverWhiteList[(wdDLL.GetHashCode())] == wdDLL)
            {
                ft.Log("WdDLL {0}: Found in Driver white list.", wdDLL);
            }
            else
            {
                ft.Log("WdDLL {0}: Could not be found in the Driver white list.", wdDLL);
                config.Wd.WdDLL = "";
            }

            imeFileRemap = settings.IMEFileRemap;
            if (imeFileRemap)
            {
                config.Wd.IMEFileRemap = 1;
            }
            modifyUnicode = settings.ModifyUnicodeKeyboard;
            if (modifyUnicode)
            {
                config.Wd.ModifyUnicodeKeyboard = 1;
            }
            config.Wd.UnicodeInjectionFlag = (uint)settings.UnicodeInjectionFlags;
            config.Wd.ReducerDLL = settings.ReducerDLL;
            config.Wd.CookieMaxSize = (uint)settings.CookieMaxSize;

            ft.Log("imeFileRemap = {0}, config.Wd.IMEFileRemap = {1}", imeFileRemap, config.Wd.IMEFileRemap);
            ft.Log("modifyUnicode = {0}, config.Wd.ModifyUnicodeKeyboard = {1}", modifyUnicode, config.Wd.ModifyUnicodeKeyboard);
            ft.Log("config.Wd.UnicodeInjectionFlag = {0}", config.Wd.UnicodeInjectionFlag);
            ft.Log("config.Wd.ReducerDLL = {0}", config.Wd.ReducerDLL);
            ft.Log("config.Wd.CookieMaxSize = {0}", config.Wd.CookieMaxSize);


            // for whitelist enforcement apply the driver pool to all VCs
            string reducerDLL = config.Wd.ReducerDLL.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // This uses the same two-part whitelist test as WdDLL. A reducer that is not listed
            // ends up as an empty string in the config.
            if (m_driverWhiteList.ContainsKey(reducerDLL.GetHashCode()) == true &&
                m_driverWhiteList[(reducerDLL.GetHashCode())] == reducerDLL)
            {
                ft.Log("ReducerDLL {0}: Found in Driver white list.", reducerDLL);
            }
            else
            {
                ft.Log("ReducerDLL {0}: Could not be found in the Driver white list.", reducerDLL);
                config.Wd.ReducerDLL = "";
            }

            config.Wd.CookieQueryTimeout = (uint) settings.CookieQueryTimeout;
            config.Wd.MaxLargeLVBMemSize = (uint)settings.MaxLargeLVBMemSize;
            config.Wd.MaxLargeLVBMemNum = (uint)settings.MaxLargeLVBMemNum;
            // The server LVB size is always zero, whatever the policy says.
            config.Wd.MaxServerLVB = 0;
            UInt32 reducerOverrideMask = (UInt32)settings.ReducerOverrideMask;

            ft.Log("config.Wd.CookieQueryTimeout = {0}", config.Wd.CookieQueryTimeout);
            ft.Log("config.Wd.MaxLargeLVBMemSize = {0}", config.Wd.MaxLargeLVBMemSize);
            ft.Log("config.Wd.MaxLargeLVBMemNum = {0}", config.Wd.MaxLargeLVBMemNum);
            ft.Log("config.Wd.MaxServerLVB = {0}", config.Wd.MaxServerLVB);
            ft.Log("ReducerOverrideMask = {0}", reducerOverrideMask);

            // mask most significant 16-bit as the original register now contains a 16-bit thinwire flags
            config.Wd.ReducerOverrideMask = (UInt16)(reducerOverrideMask & 0xFFFF);

            config.Wd.ThinWireFlags = thinWireFlags; // deprecated

            string priorityList = "";
            foreach (string s in settings.VirtualChannelPriority)
            {
                // Each entry is followed by a NUL character, so "a" and "b" give "a\0b\0". Trim
                // only strips whitespace, not these separators.
                priorityList = priorityList + s + "\0";
            }
            config.Wd.Priority = priorityList.Trim();

            string bufferingList = "";
            foreach (string s in settings.VirtualChannelBuffering)
            {
                bufferingList = bufferingList + s + "\0";
            }
            config.Wd.Buffering = bufferingList.Trim();
            config.Wd.TWFlowCtrlTimeout = (UInt32)settings.TWFlowCtrlTimeout;
            config.Wd.CDMFlowCtrlTimeout = (UInt32)settings.CDMFlowCtrlTimeout;

            ft.Log("config.Wd.ThinWireFlags (deprecated) = {0}", config.Wd.ThinWireFlags);
            ft.Log("config.Wd.Priority = {0}", config.Wd.Priority);
            ft.Log("config.Wd.Buffering = {0}", config.Wd.Buffering);
            ft.Log("config.Wd.TWFlowCtrlTimeout = {0}", config.Wd.TWFlowCtrlTimeout);
            ft.Log("config.Wd.CDMFlowCtrlTimeout = {0}", config.Wd.CDMFlowCtrlTimeout);

            config.Wd.CPMFlowCtrlTimeout = (UInt32)settings.CPMFlowCtrlTimeout;

            string bandwidthList = "";
            foreach (string s in settings.VirtualChannelBandwidthCap)
            {
                bandwidthList = bandwidthList + s + "\0";
            }
            config.Wd.Bandwidth = bandwidthList.Trim();
            config.Wd.SessionBandwidthCap = (UInt32)settings.SessionBandwidthCap;
            config.Wd.LineLoadingPercent = (UInt32)settings.LineLoadingPercent;
            config.Wd.MaxICAPacketLength = (UInt32)settings.MaxICAPacketLength;

            ft.Log("config.Wd.CPMFlowCtrlTimeout = {0}", config.Wd.CPMFlowCtrlTimeout);
            ft.Log("config.Wd.Bandwidth = {0}", config.Wd.Bandwidth);
            ft.Log("config.Wd.SessionBandwidthCap = {0}", config.Wd.SessionBandwidthCap);
            ft.Log("config.Wd.LineLoadingPercent = {0}", config.Wd.LineLoadingPercent);
            ft.Log("config.Wd.MaxICAPacketLength = {0}", config.Wd.MaxICAPacketLength);

            bool congestionMonitoring = settings.CongestionMonitoring;
            if (congestionMonitoring)
            {
                config.Wd.CongestionMonitoring = 1;
            }
            config.Wd.V3MediumThresholdKbitsPerSec = (UInt32) settings.V3MediumThresholdKbitsPerSec;
            config.Wd.V3HeavyThresholdKbitsPerSec = (UInt32)settings.V3HeavyThresholdKbitsPerSec;
            config.Wd.ActiveLatencyPeriodInSeconds = (UInt32)settings.ActiveLatencyPeriodInSeconds;
            config.Wd.DriveOptimizeDisable = (UInt32) settings.DriveOptimizeDisable;
            ft.Log("congestionMonitoring = {0}, config.Wd.CongestionMonitoring = {1}", congestionMonitoring, config.Wd.CongestionMonitoring);
            ft.Log("config.Wd.V3MediumThresholdKbitsPerSec = {0}", config.Wd.V3MediumThresholdKbitsPerSec);
            ft.Log("config.Wd.V3HeavyThresholdKbitsPerSec = {0}", config.Wd.V3HeavyThresholdKbitsPerSec);
            ft.Log("config.Wd.ActiveLatencyPeriodInSeconds = {0}", config.Wd.ActiveLatencyPeriodInSeconds);
            ft.Log("config.Wd.DriveOptimizeDisable = {0}", config.Wd.DriveOptimizeDisable);

            config.Wd.DirectoryCachingTimeoutInMs = (UInt32)settings.DirectoryCachingTimeoutInMs;
            config.Wd.StartThreshold = (UInt32)settings.MouseClickStartThreshold;
            config.Wd.StopThreshold = (UInt32)settings.MouseClickStopThreshold;
            config.Wd.EnableMouseFeedback = (UInt32)settings.EnableMouseFeedback;
            config.Wd.CredentialsQueryTimeout = (UInt32)settings.CredentialsQueryTimeout;
            ft.Log("config.Wd.DirectoryCachingTimeoutInMs = {0}", config.Wd.DirectoryCachingTimeoutInMs);
            ft.Log("config.Wd.StartThreshold = {0}", config.Wd.StartThreshold);
            ft.Log("config.Wd.StopThreshold  = {0}", config.Wd.StopThreshold);
            ft.Log("config.Wd.EnableMouseFeedback = {0}", config.Wd.EnableMouseFeedback);
            ft.Log("config.Wd.CredentialsQueryTimeout = {0}", config.Wd.CredentialsQueryTimeout);

            UInt32 pdClass = (UInt32)settings.PicaTdTcpPdClass;
            // The stored unsigned value is cast through int into the SDCLASS enum.
            config.Pd[0].Create.SdClass = (Obrotro.Portica.ICA.SDCLASS)(int)pdClass;
            config.Pd[0].Create.PdName = settings.PicaTdTcpPdName;
            config.Pd[0].Create.PdDll = settings.PicaTdTcpPdDLL;
            config.Pd[0].Create.PdFlag = (UInt32)settings.PicaTdTcpPdFlag;
            ft.Log("config.Pd[0].Create.SdClass = {0}", config.Pd[0].Create.SdClass);
            ft.Log("config.Pd[0].Create.PdName = {0}", config.Pd[0].Create.PdName);
            ft.Log("config.Pd[0].Create.PdDll = {0}", config.Pd[0].Create.PdDll);
            ft.Log("config.Pd[0].Create.PdFlag = {0}", config.Pd[0].Create.PdFlag);

            config.Pd[0].Create.OutBufLength = (UInt32) winsettings.WsConfigOutputBufferLength;
            config.Pd[0].Create.OutBufCount = (UInt32) winsettings.WsConfigOutputBufferCount;
            config.Pd[0].Create.OutBufDelay = (UInt32) winsettings.WsConfigOutputBufferDelay;
            config.Pd[0].Create.InteractiveDelay = (UInt32) winsettings.WsConfigInteractiveDelay;
            config.Pd[0].Create.PortNumber = (UInt32) icaPolicies.IcaListenerPortNumber;
            ft.Log("config.Pd[0].Create.OutBufLength = {0}", config.Pd[0].Create.OutBufLength);
            ft.Log("config.Pd[0].Create.OutBufCount = {0}", config.Pd[0].Create.OutBufCount);
            ft.Log("config.Pd[0].Create.OutBufDelay = {0}", config.Pd[0].Create.OutBufDelay);
            ft.Log("config.Pd[0].Create.InteractiveDelay = {0}", config.Pd[0].Create.InteractiveDelay);
            ft.Log("config.Pd[0].Create.PortNumber = {0}", config.Pd[0].Create.PortNumber);

            // only allow setting to be applied if whitelisted
            string pdDLL = config.Pd[0].Create.PdDll.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // Pd[0] may have been set from policy, so it goes through the whitelist too.
            // CreateIcaListeners later overwrites PdDll with its own listed names.
            if (m_driverWhiteList.ContainsKey(pdDLL.GetHashCode()) == true &&
                m_driverWhiteList[(pdDLL.GetHashCode())] == pdDLL)
            {
                ft.Log("PdDll {0}: Found in Driver white list.", pdDLL);
            }
            else
            {
                ft.Log("PdDll {0}: Could not be found in the Driver white list.", pdDLL);
                config.Pd[0].Create.PdDll = "";
            }

            ft.Exit();
            return config;
        }

        #endregion Configuration Creation

        /// <summary>
        /// Updates the state of the state machine.
        /// </summary>
        /// <param name="newState">The new state.</param>
        private void UpdateState(StackState newState)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod(),
                                                     FunctionTraceLevel.Summary,
                                                     "state: {0}",
                                                     newState);

            bool updateState = false;
            ListenSubstate listenSubstate = ListenSubstate.Undefined;

            lock (m_lock)
            {
                if (newState == StackState.Listening)
                {
                    // The abort flag swallows exactly one Listening transition and then clears
                    // itself. The state and substate stay unchanged.
                    if (m_bAbortListeningStatusUpdates == false)
                    {
                        if (m_acrListen == true)
                        {
                            // The ACR request is one-shot. The first Listening after
                            // EnableACRListen reports Acr, and later listens report Normal.
                            m_listenSubstate = ListenSubstate.Acr;
                            m_acrListen = false;
                        }
                        else
                        {
                            m_listenSubstate = ListenSubstate.Normal;
                        }
                    }
                    else
                    {
                        // Abort the listening state change after window startup has timed out
                        m_bAbortListeningStatusUpdates = false;
                        ft.Log("Aborted the listener thread startup due to timeout.");
                        ft.Exit();
                        return;
                    }
                }
                else
                {
                    m_listenSubstate = ListenSubstate.Undefined;
                }

                listenSubstate = m_listenSubstate;

                if (newState != this.m_state)
                {
                    ft.Log("Current:{0} New:{1}", this.State, newState);

                    m_state = newState;
                    updateState = true;
                }
            }

            // Other components are notified outside the lock, and only when the state actually
            // changed. Repeated updates to the same state notify nobody.
            if (updateState)
            {
                // Tell the state manager
                Single<SdkServer>.instance.StateManager.SetStackState(newState, listenSubstate);

                // Tell the print service the stack state changed
                Single<PrintManager>.instance.SetStackState(newState);

                // Tell HotCache the stack state has been changed
                Single<HotCache>.instance.State = newState;
            }
            ft.Exit();
        }

        /// <summary>
        /// Frees resources used by this object.
        /// </summary>
        /// <param name="disposing">Whether managed code should be free.</param>
        protected override void SafeDisposeObj(bool disposing)
        {
            if (disposing)
            {
                // Shutdown runs before the handles are closed, so the listener thread is no longer
                // waiting on them.
                Shutdown();

                foreach (EventWaitHandle handle in m_events)
                {
                    if (handle != null)
                    {
                        handle.Close();
                    }
                }
                m_events = null;

                m_sessionInitEvent.Close();
                m_sessionInitEvent = null;
            }
        }

        /// <summary>
        /// Creates the configuration used in unit test which have no GP interface to use.
        /// </summary>
        /// <param name="config">Config for the ICA stack.</param>
        [Conditional("UNIT_TEST")]
        private static void CreateTestConfig(ref WSCONFIGW config)
        {
            config.Create.fEnableWinStation = 1;
            config.Create.MaxInstanceCount = 1;
            config.Wd.WdName = "Obrotro ICA 3.0";
            config.Wd.WdDLL = "wdica";
            config.Wd.WdInputBufferLength = 2048;
            // The WdFlag value is taken as given; the comment to its right lists the flags it is
            // meant to combine.
            config.Wd.WdFlag = 0x0000006e;      // WDFLAG_NOSHADOW | WDFLAG_NOREMOTEDISC | WDFLAG_TSHARE | WDFLAG_CONNECT | WDFLAG_TSHARE;
            config.Pd = new Obrotro.Portica.ICA.PDCONFIGW[ICA_CONST.MAX_PDCONFIG];
            config.Pd[0].Create.PdName = "tcp";
            config.Pd[0].Create.PdDll = "picatdtcp";
            config.Pd[0].Create.OutBufCount = 6;
            config.Pd[0].Create.InteractiveDelay = 10;
            config.Pd[0].Create.OutBufDelay = 100;
            config.Pd[0].Create.OutBufLength = 530;
            config.Pd[0].Create.SdClass = Obrotro.Portica.ICA.SDCLASS.SD_NETWORK;
            config.Pd[0].Create.PdFlag = 78;
            config.Pd[0].Create.PortNumber = 1494;
            config.Pd[0].Params.SdClass = Obrotro.Portica.ICA.SDCLASS.SD_NETWORK;
            config.Config.OEMId.id = new char[4];
        }
    }
}
