/*
 * Loads a native library that reports the VDA operation mode and supplies licensing and
 * configuration hooks, then picks a listening strategy for that mode and drives the ICA protocol
 * stack into listening. The constructor runs in a fixed order: it loads the library, which sets
 * the mode, then checks high availability, which can turn Brokered into BrokeredHA, then binds the
 * strategy delegate, writes policy settings and, for any mode but Brokered, starts a background
 * thread. Stack notifications arrive through TrySetListening under a lock. The stand-alone and HDX
 * strategy wakes the background thread, which calls ActualStartListening. The high-availability
 * strategy calls ActualStartListening directly. Both strategies share the saved stack and session
 * states, so a repeated notification is ignored. Dispose stops the thread, the timer and the HDX
 * host, then frees the native library.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.ICA;
using Obrotro.GroupPolicy.Accessors;
using CacheSetting = Obrotro.GroupPolicy.Accessors.CacheSetting;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Definitions for C++ support methods
    /// </summary>
    public class VdaEnvironmentClass
    {

        /// <summary>
        /// The native QueryOperationMode returns this type, and the constructor writes it as an int
        /// to the "VdaOperationalMode" setting, so the numeric values matter. LoadVdaEnvironmentDll
        /// folds every value other than HdxDemo and StandAlone to Brokered.
        /// </summary>
        public enum VdaOperationMode
        {
            Brokered = 1,
            BrokeredHA = 2,
            StandAlone = 3,
            HdxDemo = 4,
            Client = 5,
        };

        #region Delegates for unmanaged methods

        /// <summary>
        /// Cdecl delegate signatures for the exports that LoadVdaEnvironmentDll resolves by name
        /// from the native library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate VdaOperationMode QueryOperationMode();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool IsSessionLicensed(string userName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool SetConfiguration();

        #endregion        
        /// <summary>
        /// These stay null when the library is absent or fails to load, and IsSessionLicensedMethod
        /// and SetConfigurationMethod then use their defaults.
        /// </summary>
        private QueryOperationMode m_OperationMode;
        private IsSessionLicensed m_IsSessionLicensed;
        private SetConfiguration m_SetConfiguration;

        /// <summary>
        /// Holds the C++ dll handle and calls the dispose method to release
        /// </summary>
        UnmanagedLibrary m_VdaEnvironmentDll = null;
        /// <summary>
        /// A one-shot cooling-off timer used only in HdxDemo. While it is non-null it marks a
        /// pending start, so a second timer is not created. The background thread, HdxStopListening
        /// and Dispose each dispose it and null it.
        /// </summary>
        private ITimer m_StartListeningTimer;
        private IWorkerStateCache m_cache;
        private delegate void TryListeningDelegate(string protocolName, ProtocolStackState protocolListeningState, ProtocolSessionState? protocolSessionState);
        /// <summary>
        /// These hold the last stack and session states a strategy acted on. A notification that
        /// equals both is ignored. The starting pair is NotListening with Unknown.
        /// </summary>
        private ProtocolStackState m_SavedProtocolStackState = ProtocolStackState.NotListening;
        private ProtocolSessionState? m_SavedProtocolSessionState = ProtocolSessionState.Unknown;
        private ITimerFactory m_TimerFactory;
        /// <summary>
        /// Serialises TrySetListening, so the compare-and-update of the saved states is not
        /// interleaved between callers.
        /// </summary>
        object m_LockInstance;
        /// <summary>
        /// Set by the first ICA notification in StandAlone or HdxDemo. That first call only makes
        /// the initial attempt and does not update the saved states.
        /// </summary>
        bool m_InitialListeningTried;
        /// <summary>
        /// Built from the protocol name and the enum name, giving "ICA:NotListening".
        /// </summary>
        string m_IcaNotListening = "ICA:" + ProtocolStackState.NotListening.ToString();

        private TryListeningDelegate m_TryListeningDelegate = null;
        /// <summary>
        /// Stays Brokered when the native library is missing or its load throws.
        /// </summary>
        private VdaOperationMode m_VdaOperationMode = VdaOperationMode.Brokered;
        /// <summary>
        /// WCF host for HDXConnect. It is opened only in HdxDemo mode and closed in Dispose.
        /// </summary>
        private System.ServiceModel.ServiceHost m_HdxHost;

        /// <summary>
        /// Session states in which ICA may be put into listening. Active is not among them. A null
        /// session state does not match any entry, so no listening starts for it.
        /// </summary>
        HashSet<ProtocolSessionState?> m_IcaAvailableForListeningStates = 
            new HashSet<ProtocolSessionState?>
            {ProtocolSessionState.Disconnected, ProtocolSessionState.Unknown, ProtocolSessionState.Available, ProtocolSessionState.ConsoleLoggedIn};
        /// <summary>
        /// Policy accessors created with locking and caching on; values are written through
        /// PolicyWriter.
        /// </summary>
        private PicaSessionParametersAccessors m_picaSessionSettings = new PicaSessionParametersAccessors(LockSetting.Yes, CacheSetting.Yes);
        private ICAPoliciesAccessors m_icaPoliciesAccessors = new ICAPoliciesAccessors(LockSetting.Yes, CacheSetting.Yes);
        /// <summary>
        /// Holds StackListenTimeout as it was when high-availability mode began, so
        /// ExitHighAvailabilityMode can restore it.
        /// </summary>
        private int m_SavedStackListenTimeout;
        /// <summary>
        /// An auto-reset event. Each Set releases the background thread for one pass, and several
        /// Sets made before it wakes collapse into one pass.
        /// </summary>
        private AutoResetEvent m_DoStartListenEvent;
        private Thread m_DoStartListeningThread;
        private bool m_TerminateStartListeningThread;
        /// <summary>
        /// Stamped when an HdxDemo session becomes Active. Until then it holds DateTime.MinValue,
        /// so the elapsed-time check in TryStandAloneHdxListening sees a very large interval.
        /// </summary>
        private DateTime m_HdxStartTime;


        /// <summary>
        /// Set VDA Environment
        /// 
        /// Options for VDA Operational Mode are:
        ///     Brokered, 
        ///     BrokeredHA, 
        ///     StandAlone,
        ///     HdxDemo 
        /// </summary>
        /// <param name="cache"></param>
        public VdaEnvironmentClass(IWorkerStateCache cache)
            :
            this(cache, new Win32TimerFactory())
        {
        }


        /// <summary>
        /// The timer factory is injected so the cooling-off timer can be replaced. The listening
        /// strategy chosen here is fixed for the life of the instance.
        /// </summary>
        public VdaEnvironmentClass(IWorkerStateCache cache, ITimerFactory timerFactory)
        {
            Log.TraceEntryExit("VdaEnvironmentClass constructor - entry");

            m_cache = cache;
            m_TimerFactory = timerFactory;
            m_LockInstance = new object();

            // Must run before QueryForHighAvailability, because high availability is considered
            // only when the mode is still Brokered after the library load.
            LoadVdaEnvironmentDll(cache.VdaEnviromentDllFileSpec);

            QueryForHighAvailability();

            Log.TraceMsg("VdaEnvironmentClass::VdaEnvironmentClass - VDA Operational Mode: {0} ", m_VdaOperationMode);

            // After the folding in LoadVdaEnvironmentDll and QueryForHighAvailability, only
            // Brokered, BrokeredHA, HdxDemo and StandAlone can reach this switch. Both brokered
            // modes use the high-availability strategy, which does nothing until
            // InHighAvailabilityMode is set.
            switch (m_VdaOperationMode)
            {
                case VdaOperationMode.Brokered:
                case VdaOperationMode.BrokeredHA:
                    m_TryListeningDelegate = new TryListeningDelegate(TryHighAvailabilityListening);
                    break;

                case VdaOperationMode.HdxDemo:
                    m_TryListeningDelegate = new TryListeningDelegate(TryStandAloneHdxListening);
                    try
                    {
                        // HDXConnect is given this instance before the host opens, so service
                        // calls can reach it. If opening fails, the exception is only logged and
                        // construction continues.
                        HDXConnect.SetVdaEnvironment(this);
                        m_HdxHost = new ServiceHost(typeof(HDXConnect));
                        m_HdxHost.Open();
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("VdaEnvironmentClass: failure to start HDX host service {0}", e);
                    }
                    break;

                case VdaOperationMode.StandAlone:
                    m_TryListeningDelegate = new TryListeningDelegate(TryStandAloneHdxListening);
                    break;

                default:
                    break;
            }
            if ((m_VdaOperationMode == VdaOperationMode.HdxDemo) || (m_VdaOperationMode == VdaOperationMode.StandAlone))
            {
                // Non-brokered modes record the executing assembly version as BrokerVersion and
                // set FullArmorFarm.
                Version executingVersion = Assembly.GetExecutingAssembly().GetName().Version;
                PolicyWriter.SetSetting(m_picaSessionSettings, "BrokerVersion", executingVersion.ToString());
                PolicyWriter.SetSetting(m_picaSessionSettings, "FullArmorFarm", true);
            }

            // Plain Brokered mode gets no event and no thread, so m_DoStartListenEvent stays null
            // in that mode. BrokeredHA does get them.
            if (m_VdaOperationMode != VdaOperationMode.Brokered)
            {
                m_DoStartListenEvent = new AutoResetEvent(false);
                m_DoStartListeningThread = new Thread(new ThreadStart(DoStartListeningThread));
                m_DoStartListeningThread.Name = "VDA Environment Start Listening Background Thread";
                m_DoStartListeningThread.IsBackground = true;
                m_DoStartListeningThread.Start();
            }
            m_TerminateStartListeningThread = false;

            // The enum is stored as its number, for example StandAlone as 3 or BrokeredHA as 2.
            PolicyWriter.SetSetting(m_picaSessionSettings, "VdaOperationalMode", (int)m_VdaOperationMode);
        }

        /// <summary>
        /// Load the VdaEnvironmentDll and find entry points:
        ///     VdaOperationMode
        ///     IsSessionLicensed
        ///     SetConfiguration
        /// </summary>
        /// <param name="vdaEnvironmentDllFileSpec">Full path to the C++ dll</param>
        private void LoadVdaEnvironmentDll(string vdaEnvironmentDllFileSpec)
        {
            // If the path is empty, the file is missing or any step throws, the mode stays as it
            // was, and the exception is logged rather than rethrown.
            Log.TraceEntryExit("VdaEnvironmentClass::LoadVdaEnvironmentDll - entry {0}", vdaEnvironmentDllFileSpec);

            try
            {
                if (!string.IsNullOrEmpty(vdaEnvironmentDllFileSpec) && File.Exists(vdaEnvironmentDllFileSpec))
                {
                    m_VdaEnvironmentDll = new UnmanagedLibrary(vdaEnvironmentDllFileSpec);

                    Log.TraceMsg("VdaEnvironmentClass::LoadVdaEnvironmentDll - Try loading Dll {0}", vdaEnvironmentDllFileSpec);
                    m_OperationMode = m_VdaEnvironmentDll.GetUnmanagedFunction<VdaEnvironmentClass.QueryOperationMode>("QueryOperationMode");
                    m_IsSessionLicensed = m_VdaEnvironmentDll.GetUnmanagedFunction<VdaEnvironmentClass.IsSessionLicensed>("IsSessionLicensed");
                    m_SetConfiguration = m_VdaEnvironmentDll.GetUnmanagedFunction<VdaEnvironmentClass.SetConfiguration>("SetConfiguration");
                    Log.TraceMsg("VdaEnvironmentClass::LoadVdaEnvironmentDll - Dll loaded");

                    // QueryOperationMode
                    m_VdaOperationMode = m_OperationMode.Invoke();
                    Log.TraceMsg("VdaEnvironmentClass::LoadVdaEnvironmentDll - Operational Mode {0}", m_VdaOperationMode);

                    // For example, a native result of Client (5) or BrokeredHA (2) becomes
                    // Brokered. BrokeredHA comes only from the cache setting in
                    // QueryForHighAvailability.
                    if ((m_VdaOperationMode != VdaOperationMode.HdxDemo) && (m_VdaOperationMode != VdaOperationMode.StandAlone))
                    {
                        // Any mode other than HdxDemo and StandAlone falls back to Brokered.
                        m_VdaOperationMode = VdaOperationMode.Brokered;
                    }

                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("VdaEnvironmentClass::oadVdaEnvironmentDll - error {0}", e);
            }

            Log.TraceEntryExit("VdaEnvironmentClass::LoadVdaEnvironmentDll - exit {0}", m_VdaOperationMode);

        }

        public bool IsSessionLicensedMethod(string UserUpn)
        {
            // Defaults to true, so without the native export every user is treated as licensed.
            bool isLicensed = true;

            Log.TraceMsg("IsSessionLicensedMethod entry: {0}", m_IsSessionLicensed);

            if (m_IsSessionLicensed != null)
            {
                isLicensed = m_IsSessionLicensed.Invoke(UserUpn);
            }

            return isLicensed;
        }

        /// <summary>
        /// Does nothing without the native export. The stand-alone strategy calls it before each
        /// listening attempt.
        /// </summary>
        public void SetConfigurationMethod()
        {
            Log.TraceMsg("SetConfigurationMethod entry: {0}", m_SetConfiguration);

            if (m_SetConfiguration != null)
            {
                m_SetConfiguration.Invoke();
            }
        }

        /// <summary>
        /// Configure Protocol Listeners
        /// </summary>
        /// <param name="protocolSessionState"></param>
        public void TrySetListening(string protocolName, ProtocolStackState protocolListeningState, ProtocolSessionState? protocolSessionState)
        {
            // The delegate runs while the lock is held, so any wait inside it, such as the
            // ActualStartListening retries on the high-availability path, holds the lock too.
            lock (m_LockInstance)
            {
                m_TryListeningDelegate(protocolName, protocolListeningState, protocolSessionState);
            }
        }

        /// <summary>
        /// Takes an object argument so it can also serve as the timer callback. It only signals the
        /// background thread and returns at once.
        /// </summary>
        public void DoStartListening(object args)
        {
            Log.TraceMsg("DoStartListening: Set the ICA stack to listening.");
            m_DoStartListenEvent.Set();
        }

        public void DoStartListeningThread()
        {
            Log.TraceMsg("DoStartListeningThread: Started");

            // WaitOne without a timeout returns true only when signalled. The termination flag is
            // checked after each wake, before any work.
            while (m_DoStartListenEvent.WaitOne() == true)
            {
                if (m_TerminateStartListeningThread)
                {
                    break;
                }
                Log.TraceMsg("DoStartListeningThread: Set the ICA stack to listening.");

                // A pending cooling-off timer is dropped because listening starts now. When the
                // timer itself fired this wake, it is its own timer that gets disposed here.
                if (m_StartListeningTimer != null)
                {
                    Log.TraceMsg("Stopping m_StartListeningTimer");
                    m_StartListeningTimer.Dispose();
                    m_StartListeningTimer = null;
                }

                ActualStartListening();
                Log.TraceMsg("DoStartListeningThread: returned from StartListening call.");
            }
        }

        void ActualStartListening()
        {
            // The session state is read once. Every retry in the loop below uses this same value.
            ProtocolSessionState? sessionState = m_cache.StackController.ReturnProtocolSessionState("ICA");
            Log.TraceMsg("ActualStartListening: Do stack controller's start listening within try/catch block. ICA Session State = {0}", sessionState);

            while (true)
            {
                try
                {
                    // When the state is not in the allowed set, the loop breaks at once and does
                    // nothing.
                    if (m_IcaAvailableForListeningStates.Contains(sessionState))
                    {
                        // Activate the protocol
                        m_cache.StackController.ActivateProtocol("ICA", "SessionIdForFutureUseNotUsedNow");

                        // Start listening so HdxConnect can find the worker
                        m_cache.StackController.StartListening(string.Empty, TimeSpan.MaxValue, null);
                    }
                    break;
                }
                catch
                {
                    // Sometimes StartListening throws an ICA error.
                    // Sleep a few seconds and try again.
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Sets the enabled flag first, so later HdxDemo notifications may restart listening, then
        /// wakes the background thread.
        /// </summary>
        public void HdxStartListening(object args)
        {
            Log.TraceMsg("HdxStartListening: Set the ICA stack to listening.");

            m_cache.IsHdxConnectEnabled = true;
            DoStartListening(args);
        }

        /// <summary>
        /// Clears the enabled flag, so the stand-alone strategy will not restart listening in
        /// HdxDemo. It cancels any pending cooling-off timer, then stops listening on the caller's
        /// thread.
        /// </summary>
        public void HdxStopListening()
        {
            Log.TraceMsg("ActualStopListening: Stop ICA from listening.");

            m_cache.IsHdxConnectEnabled = false;

            if (m_StartListeningTimer != null)
            {
                Log.TraceMsg("Stopping m_StartListeningTimer");
                m_StartListeningTimer.Dispose();
                m_StartListeningTimer = null;
            }

            m_cache.StackController.StopListening(string.Empty);
        }

        public bool IsHdxEnabled()
        {
            return m_cache.IsHdxConnectEnabled;
        }


        /// <summary>
        /// Acts only on ICA. The first call makes one initial attempt: always in StandAlone, and in
        /// HdxDemo only if HDX connect is enabled. Later calls act only when the stack or session
        /// state changes.
        /// </summary>
        void TryStandAloneHdxListening(string protocolName, ProtocolStackState protocolStackState, ProtocolSessionState? protocolSessionState)
        {
            if (protocolName == "ICA")
            {
                Log.TraceMsg("TryStandAloneHDXListening: Protocol Name {0}, Listening State {1}, Stack State {2}, Initial Listening Tried {3}",
                            protocolName, protocolStackState, protocolSessionState, m_InitialListeningTried);

                Log.TraceMsg("TryStandAloneHDXListening: m_SavedProtocolListeningState  = {0}, m_SavedProtocolStackState = {1}", 
                            m_SavedProtocolStackState, m_SavedProtocolSessionState);

                if (!m_InitialListeningTried)
                {
                    m_InitialListeningTried = true;

                    if ((m_VdaOperationMode == VdaOperationMode.StandAlone) ||
                        ((m_VdaOperationMode == VdaOperationMode.HdxDemo) && m_cache.IsHdxConnectEnabled))
                    {
                        Log.TraceMsg("TryStandAloneListening: Initial Listening m_VdaOperationMode  = {0}", m_VdaOperationMode);

                        SetConfigurationMethod();
                        DoStartListening("");
                        return;
                    }
                }
                else
                {
                    // Only a change in either state goes further. A repeat of the last pair
                    // returns without effect.
                    if ((protocolStackState != m_SavedProtocolStackState) || (protocolSessionState != m_SavedProtocolSessionState))
                    {
                        m_SavedProtocolStackState = protocolStackState;
                        m_SavedProtocolSessionState = protocolSessionState;

                        // In HdxDemo, becoming Active only stamps the start time. The later return
                        // to an allowed state measures the session's length from this stamp.
                        if ((m_VdaOperationMode == VdaOperationMode.HdxDemo) && (protocolSessionState == ProtocolSessionState.Active))
                        {
                            m_HdxStartTime = DateTime.Now;
                            return;
                        }

                        if ((protocolStackState == ProtocolStackState.NotListening) && m_IcaAvailableForListeningStates.Contains(protocolSessionState))
                        {
                            SetConfigurationMethod();

                            if (m_VdaOperationMode == VdaOperationMode.HdxDemo)
                            {
                                if (m_cache.IsHdxConnectEnabled)
                                {
                                    // SessionConnectionTimerInterval is taken as minutes, so a
                                    // setting of 5 gives 00:05:00. InterConnectionDelay is used as
                                    // seconds below.
                                    TimeSpan sessionConnectionTimerInterval = new TimeSpan(0, m_icaPoliciesAccessors.SessionConnectionTimerInterval, 0);
                                    int coolingOffTime = m_picaSessionSettings.InterConnectionDelay;

                                    Log.TraceMsg("TryStandAloneListening HDX mode enabled: InterConnectionDelay = {0}, sessionConnectionTimerInterval = {1}",
                                        m_picaSessionSettings.InterConnectionDelay, sessionConnectionTimerInterval);

                                    // Example with a 5-minute interval and a delay of 30: a
                                    // session that went Active at 10:00 and ended at 10:07 has 7
                                    // elapsed minutes, which is at least 5, so a 30-second timer
                                    // defers listening. Had it ended at 10:03, listening would
                                    // start at once. A delay of 0 always starts at once.
                                    if ((DateTime.Now - m_HdxStartTime >= sessionConnectionTimerInterval) && (coolingOffTime > 0))
                                    {
                                        if (m_StartListeningTimer == null)
                                        {
                                            Log.TraceMsg("TryStandAloneListening HDX mode enabled: starting the cooling off period timer");
                                            // Fires once after the cooling-off delay. The period
                                            // of -1 ms equals Timeout.InfiniteTimeSpan.
                                            m_StartListeningTimer = m_TimerFactory.CreateTimer(DoStartListening, null, TimeSpan.FromSeconds(coolingOffTime), TimeSpan.FromMilliseconds(-1));
                                        }
                                        else
                                        {
                                            Log.TraceMsg("TryStandAloneListening HDX timer already enabled");
                                        }
                                    }
                                    else
                                    {
                                        DoStartListening("");
                                    }
                                }
                                else
                                {
                                    Log.TraceMsg("TryStandAloneListening HDX mode not enabled");
                                }

                            }
                            else
                            {
                                DoStartListening("");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the last saved state, not a live query of the stack. The first stand-alone
        /// notification is never saved.
        /// </summary>
        public bool IsStackListening()
        {
            return m_SavedProtocolStackState == ProtocolStackState.Listening;
        }

        /// <summary>
        /// Read HighAvailability.
        /// 
        /// Determine the initial value - valid only for Brokered oeration. 
        /// Other operation modes don't try brokered operation.
        /// </summary>
        private void QueryForHighAvailability()
        {
            // Runs after the library load. In Brokered mode the HighAvailabilitySetting is copied,
            // and a true value turns the mode into BrokeredHA. Every other mode clears
            // HighAvailabilityActive. InHighAvailabilityMode always starts false.
            Log.TraceEntryExit("VdaEnvironmentClass::QueryForHighAvailability - entry");

            if (m_VdaOperationMode == VdaOperationMode.Brokered)
            {
                m_cache.HighAvailabilityActive = m_cache.HighAvailabilitySetting;
                if (m_cache.HighAvailabilityActive)
                {
                    // Effectively a submode of Brokered.
                    m_VdaOperationMode = VdaOperationMode.BrokeredHA;
                }
            }
            else
            {
                m_cache.HighAvailabilityActive = false;
            }

            m_cache.InHighAvailabilityMode = false;

            Log.TraceEntryExit("VdaEnvironmentClass::QueryForHighAvailability state {0} - exit", m_cache.HighAvailabilityActive);
        }

        /// <summary>
        /// Called whenever the broker doesn't respond to a registration request.
        /// If the time since the first registration attempt exceeds the configured registration
        /// timeout, the worker enters High Availability mode to provide service when the broker is down.
        /// </summary>
        public void DetermineHighAvailabilityMode(DateTime? firstRegistrationAttemptTime)
        {
            // Acts only when HA is active, not already entered, and a first attempt time is given.
            // A null time does nothing. Example: with a 2-minute timeout and a first attempt 3
            // minutes ago, 3 is greater than 2, so HA mode starts.
            Log.TraceMsg("Register FAILURE: HighAvailabilityActive = {0},  InHighAvailabilityMode = {1}, _firstRegistrationAttemptTime = {2}, HighAvailabilityRegistrationTimout = {3}", 
                        m_cache.HighAvailabilityActive, m_cache.InHighAvailabilityMode, firstRegistrationAttemptTime, m_cache.HighAvailabilityRegistrationTimeout);

            if (m_cache.HighAvailabilityActive && !m_cache.InHighAvailabilityMode && firstRegistrationAttemptTime.HasValue)
            {
                TimeSpan? elapsedRegistrationAttemptTime = DateTime.Now - firstRegistrationAttemptTime;
                if (elapsedRegistrationAttemptTime > m_cache.HighAvailabilityRegistrationTimeout)
                {
                    m_cache.InHighAvailabilityMode = true;
                    // The flag, the end time (now plus HaModeAvailableTime, stored as ticks) and
                    // this machine's name are set together, because TryHighAvailabilityListening
                    // checks all three.
                    PolicyWriter.SetSettingLocalDefault(m_picaSessionSettings, "InHighAvailabilityMode", true);

                    m_cache.HaModeEndTime = DateTime.Now.Add(m_cache.HaModeAvailableTime).Ticks;
                    m_cache.HaModeComputerName = Environment.MachineName;

                    // The current timeout is saved, then raised to 24 hours, which is 86,400,000
                    // ms, while in HA mode.
                    m_SavedStackListenTimeout = m_icaPoliciesAccessors.StackListenTimeout;
                    PolicyWriter.SetSettingLocalDefault(m_icaPoliciesAccessors, "StackListenTimeout", (int)TimeSpan.FromHours(24).TotalMilliseconds);

                    // Sends a NotListening with Available notification so listening starts without
                    // waiting for a stack event. It passes the change check unless the saved pair
                    // already equals it.
                    TryHighAvailabilityListening("ICA", ProtocolStackState.NotListening, ProtocolSessionState.Available);
                    Log.TraceMsg("Entering High Availability Mode {0}", Environment.MachineName);
                }
            }
        }

        /// <summary>
        /// Reverses the entry steps and stops listening. It does nothing when HA mode is not
        /// active.
        /// </summary>
        public void ExitHighAvailabilityMode ()
        {
            if (m_cache.InHighAvailabilityMode)
            {
                PolicyWriter.SetSettingLocalDefault(m_picaSessionSettings, "InHighAvailabilityMode", false);
                m_cache.HaModeEndTime = 0;
                m_cache.HaModeComputerName = string.Empty;
                m_cache.InHighAvailabilityMode = false;
                m_cache.StackController.StopListening(string.Empty);

                PolicyWriter.SetSettingLocalDefault(m_icaPoliciesAccessors, "StackListenTimeout", m_SavedStackListenTimeout);
                Log.TraceMsg("Leaving High Availability Mode {0}", Environment.MachineName);
            }
        }
        /// <summary>
        /// Listens only in HA mode, for ICA, on a real state change to NotListening with an allowed
        /// session state. ActualStartListening runs on the caller's thread.
        /// </summary>
        void TryHighAvailabilityListening (string protocolName, ProtocolStackState protocolListeningState, ProtocolSessionState? protocolSessionState)
        {
            if (m_cache.InHighAvailabilityMode && (protocolName == "ICA"))
            {
                Log.TraceMsg("TryHighAvailabilityListening: Protocol Name {0}, Listening State {1}, Stack State {2}", protocolName, protocolListeningState, protocolSessionState);

                if ((protocolListeningState != m_SavedProtocolStackState) || (protocolSessionState != m_SavedProtocolSessionState))
                {
                    m_SavedProtocolStackState = protocolListeningState;
                    m_SavedProtocolSessionState = protocolSessionState;

                    if ((protocolListeningState == ProtocolStackState.NotListening) && m_IcaAvailableForListeningStates.Contains(protocolSessionState))
                    {
                        // Both the recorded machine name and the tick deadline must still hold.
                        // Once HaModeEndTime has passed, notifications no longer restart
                        // listening.
                        if ((m_cache.HaModeComputerName == Environment.MachineName) && (DateTime.Now.Ticks < m_cache.HaModeEndTime))
                        {
                            ActualStartListening();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the mode after folding, including BrokeredHA when the HA setting was on.
        /// </summary>
        public VdaOperationMode VdaOperationModeValue
        {
            get
            {
                return m_VdaOperationMode;
            }
        }

        #region IDisposable
        /// <summary>
        /// For disposing the unamanged dll
        /// </summary>
        ~VdaEnvironmentClass()
        {
            // If this method was triggered by the destructor, the disposing flag is false to ensure that just
            // the unmanaged resources are freed.
            Dispose(false);
        }

        /// <summary>
        /// Cleans up managed and native resources, then suppresses the finaliser, which would
        /// otherwise free only the native library.
        /// </summary>
        public void Dispose()
        {
            // This call is from the IDispoable call to release the references
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The managed part runs only from Dispose(). The native library is released on both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // There is a chance that the DoStartListening thread is already executing 
                //variables like m_StartListeningTimer or code within this.ActualStartListening(m_DoStartListenTimer).
                //If disposing happens in that time, it causes unhandled exception. To avoid that we need to check
                //that the thread is nulled before accessing the timer/variables. And also first close the thread and
                //then null it.

                if (m_DoStartListeningThread != null)
                {
                    // The flag is set before the event, so the woken thread sees it and exits.
                    // Join also waits for any ActualStartListening call in progress, including its
                    // retry loop.
                    m_TerminateStartListeningThread = true;
                    m_DoStartListenEvent.Set();
                    m_DoStartListeningThread.Join();
                    m_DoStartListeningThread = null;
                }

                if (m_StartListeningTimer != null)
                {
                    Log.TraceMsg("Stopping m_StartListeningTimer");
                    m_StartListeningTimer.Dispose();
                    m_StartListeningTimer = null;
                }
                if (m_HdxHost != null)
                {
                    // HDXConnect's reference to this instance is cleared before the host is
                    // closed.
                    HDXConnect.SetVdaEnvironment(null);
                    m_HdxHost.Close();
                    m_HdxHost = null;
                }
            }

            // Free our native library resources and set them null
            if (m_VdaEnvironmentDll != null)
            {
                // Nulling the delegates makes IsSessionLicensedMethod return true and
                // SetConfigurationMethod do nothing after disposal.
                m_VdaEnvironmentDll.Dispose();
                m_IsSessionLicensed = null;
                m_OperationMode = null;
                m_SetConfiguration = null;
            }
        }
        #endregion

    }
}
