using System;
using System.Collections.Generic; // Dictionary
using System.Reflection;         // MethodBase
using System.ServiceModel;

using Obrotro.Utils.Diagnostics;  // FunctionTrace, FunctionTraceLevel

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Owns the two named-pipe service hosts and the registry of connected clients for both
    /// protocols, keyed by upper-cased session ID. A single lock guards both registries and both
    /// running flags.
    /// </summary>
    internal class SdkServer
    {
        public SdkServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), 
                                                   FunctionTraceLevel.Short);

            // Each protocol gets its own state manager, so logon and stack state are tracked
            // separately for the two endpoints.
            m_stateMgr = new SdkStateManager(this, 
                                             SdkStateManager.ProtocolType.Ica);
            m_rdpStateMgr = new SdkStateManager(this,
                                                SdkStateManager.ProtocolType.Rdp);
            m_callbackProvider = new SdkCallback(this);
            m_rdpCallbackProvider = new RdpSdkCallback(this);
            m_controllersLock = new object();
            m_controllers = new Dictionary<string, SdkImplementation>();
            m_rdpControllers = new Dictionary<string, RdpSdkImplementation>();
            m_bIsRunning = false;
            m_bRdpIsRunning = false;
            m_policyConfigMode = PolicyConfigModeEnum.QueryWhenUserLogsOn;

            ft.Exit();
        }

        /// <summary>
        /// Callback object for the SDK service.
        /// </summary>
        public SdkCallback Callback
        {
            get { return m_callbackProvider; }
        }


        /// <summary>
        /// Callback object for the SDK service.
        /// </summary>
        public RdpSdkCallback RdpCallback
        {
            get { return m_rdpCallbackProvider; }
        }


        /// <summary>
        /// Gets/Sets the PolicyConfig notification mode
        /// </summary>
        public PolicyConfigModeEnum PolicyConfigMode
        {
            get { return m_policyConfigMode; }
            set { m_policyConfigMode = value; }
        }

        /// <summary>
        /// Holds the ICA state
        /// </summary>
        public SdkStateManager StateManager
        {
            get { return m_stateMgr; }
        }


        /// <summary>
        /// Holds the RDP state
        /// </summary>
        public SdkStateManager RdpStateManager
        {
            get { return m_rdpStateMgr; }
        }


        /// <summary>
        /// Creates and opens a service host to serve clients.
        /// </summary>
        public void Start()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Summary);
            // A second call to Start leaves a host that is already open alone. Each host is
            // checked on its own, so a missing one can be opened without touching the other.
            if (m_host == null)
            {
                Uri baseAddress = new Uri(@"net.tcp://localhost:11167/Obrotro/PorticaSdk");

                m_host = new PicaServiceHost(typeof(SdkImplementation),
                                             new Uri[] { baseAddress });

                // The running flag is set only after Open succeeds. If Open throws, the field
                // still holds the unopened host, so a later Start will skip it.
                m_host.Open();

                m_bIsRunning = true;
                                             
                // Logs the effective endpoints and binding timeouts, which are not set in this
                // method.
                ft.Log("SDK Server running with endpoints:");

                foreach (System.ServiceModel.Description.ServiceEndpoint ep in m_host.Description.Endpoints)
                {
                    ft.Log("\t{0} - {1}", ep.Name, ep.Address);
                    ft.Log("\t\tTimeouts, open={0}, close={1}, send={2}, receive={3}",
                           ep.Binding.OpenTimeout,
                           ep.Binding.CloseTimeout,
                           ep.Binding.SendTimeout,
                           ep.Binding.ReceiveTimeout);
                }

            }

            if (m_rdpHost == null)
            {
                Uri baseAddress = new Uri(@"net.tcp://localhost:11168/Obrotro/PicaSvcRdpSdk");

                m_rdpHost = new RdpServiceHost(typeof(RdpSdkImplementation),
                                             new Uri[] { baseAddress });

                m_rdpHost.Open();

                m_bRdpIsRunning = true;

                ft.Log("RDP SDK Server running with endpoints:");

                foreach (System.ServiceModel.Description.ServiceEndpoint ep in m_rdpHost.Description.Endpoints)
                {
                    ft.Log("\t{0} - {1}", ep.Name, ep.Address);
                    ft.Log("\t\tTimeouts, open={0}, close={1}, send={2}, receive={3}",
                           ep.Binding.OpenTimeout,
                           ep.Binding.CloseTimeout,
                           ep.Binding.SendTimeout,
                           ep.Binding.ReceiveTimeout);
                }
            }

            ft.Exit();
        }

        public void Stop()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Summary);
            // Only the first host is checked here, but both are closed below. The RDP host is
            // assumed to have been started together with it.
            if (m_host != null)
            {
                ft.Log("Requesting connected SDK clients to disconnect...");
                // Clearing the running flag under the same lock that registration takes means no
                // new client can register once shutdown requests start going out.
                lock (m_controllersLock)
                {
                    // Only the first flag is cleared. RDP clients can still register while Stop is
                    // running and will then be counted as active connections.
                    m_bIsRunning = false;
                    foreach (SdkImplementation sdkInstance in m_controllers.Values)
                    {
                        // Asks each client to disconnect. Clients that do so are expected to
                        // unregister, which lets the count below reach zero. Mono raises no Closing
                        // when a client closes its session, so a gone client may still be listed.
                        try { sdkInstance.Callback.ServiceShutdown(); } catch (ObjectDisposedException) { }
                    }
                    foreach (RdpSdkImplementation sdkInstance in m_rdpControllers.Values)
                    {
                        try { sdkInstance.Callback.ServiceShutdown(); } catch (ObjectDisposedException) { }
                    }
                }

                ft.Log("Closing SDK server...");
                int nActiveConnections = 0;

                // Waits for clients to unregister, polling five times at 200 ms intervals, so
                // about one second at most before giving up.
                for (int i = 0; i < 5; i++)
                {
                    lock (m_controllersLock)
                    {
                        nActiveConnections = m_controllers.Count + m_rdpControllers.Count;
                    }

                    if (nActiveConnections == 0)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }

                // A graceful Close could block on open sessions, so the hosts are aborted if any
                // client is still registered.
                if (nActiveConnections == 0)
                {
                    ft.Log(FunctionTraceLevel.Full, "No current client connections, so closing normally.");
                    m_host.Close();
                    m_rdpHost.Close();
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Short, "There are still {0} client connections, so aborting the SDK server.", nActiveConnections);
                    m_host.Abort();
                    m_rdpHost.Abort();
                }

                m_host = null;
                m_rdpHost = null;
            }

            ft.Exit();
        }

        /// <summary>
        /// Don't attempt to close the service, just abandon the connection.
        /// </summary>
        public void Abort()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Summary);
            if (m_host != null)
            {
                // Only the first host is aborted here. The RDP host and both running flags are
                // left unchanged.
                m_host.Abort();
                m_host = null;
            }

            ft.Exit();
        }


        /// <summary>
        /// Registers a client connection instance.  Called by a new SDK server-side instance.
        /// </summary>
        /// <param name="sessionId">Unique ID for the session for which we are registering this instance.</param>
        /// <param name="instance">Reference to the server-side SDK instance.</param>
        /// <returns>True if the server is running, false if the server is shutting down.</returns>
        public bool RegisterConnection(string sessionId, SdkImplementation instance)
        {
            if ((sessionId == null) || (instance == null))
            {
                throw new ArgumentNullException();
            }
            if (sessionId.Length == 0)
            {
                throw new ArgumentException("Empty session ID");
            }

            // Keys are upper-cased so that session IDs differing only by case map to the same
            // entry.
            string sessionIdKey = sessionId.ToUpper();
            lock (m_controllersLock)
            {
                if (m_bIsRunning)
                {
                    // If there's already an existing connection(!), clean out the old implementation.
                    if (m_controllers.ContainsKey(sessionIdKey))
                    {
                        m_controllers.Remove(sessionIdKey);
                    }
                    m_controllers.Add(sessionIdKey, instance);
                }
            }

            // Reads the flag outside the lock, so the value may already reflect a Stop that
            // started after the registration.
            return m_bIsRunning;
        }


        /// <summary>
        /// Registers a client connection instance.  Called by a new SDK server-side instance.
        /// </summary>
        /// <param name="sessionId">Unique ID for the session for which we are registering this instance.</param>
        /// <param name="instance">Reference to the server-side SDK instance.</param>
        /// <returns>True if the server is running, false if the server is shutting down.</returns>
        public bool RdpRegisterConnection(string sessionId, RdpSdkImplementation instance)
        {
            // Unlike the first protocol, the result is captured inside the lock, so the return
            // value matches what happened to the registry.
            bool bRetval = false;
            if ((sessionId == null) || (instance == null))
            {
                throw new ArgumentNullException();
            }
            if (sessionId.Length == 0)
            {
                throw new ArgumentException("Empty session ID");
            }

            lock (m_controllersLock)
            {
                string sessionIdKey = sessionId.ToUpper();
                if (m_bRdpIsRunning)
                {
                    // If there's already an existing connection(!), clean out the old implementation.
                    if (m_rdpControllers.ContainsKey(sessionIdKey))
                    {
                        m_rdpControllers.Remove(sessionIdKey);
                    }

                    m_rdpControllers.Add(sessionIdKey, instance);
                    bRetval = true;
                }
            }
            return bRetval;
        }

        /// <summary>
        /// Unregisters a client connection.  Called by a SDK server-side instance.
        /// </summary>
        /// <param name="sessionId">Unique ID for the session whose server-side SDK instance is going away.</param>
        public void UnregisterConnection(string sessionId)
        {
            // Null or empty IDs are ignored here instead of throwing, so unregistering from
            // cleanup paths cannot fail.
            if ((sessionId != null) && (sessionId.Length > 0))
            {
                string sessionIdKey = sessionId.ToUpper();
                lock (m_controllersLock)
                {
                    // The registries are checked in order, and only one entry is removed. If both
                    // registries hold the same ID, the RDP entry stays.
                    if (m_controllers.ContainsKey(sessionIdKey))
                    {
                        m_controllers.Remove(sessionId.ToUpper());
                    }
                    else if (m_rdpControllers.ContainsKey(sessionIdKey))
                    {
                        m_rdpControllers.Remove(sessionId.ToUpper());
                    }
                }
            }
        }


        /// <summary>
        /// Gets the (first) server-side instance that is managing the client for the specified connection.
        /// </summary>
        /// <returns>SDK server-side instance.</returns>
        public SdkImplementation GetClient()
        {
            lock (m_controllersLock)
            {
                // Dictionary enumeration order is not defined, so which client counts as "first"
                // is arbitrary when several are registered.
                if (m_controllers.Count > 0)
                {
                    IEnumerator<SdkImplementation> iter = m_controllers.Values.GetEnumerator();
                    iter.MoveNext();
                    return iter.Current;
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Gets the (first) server-side instance that is managing the client for the specified connection.
        /// </summary>
        /// <returns>SDK server-side instance.</returns>
        public RdpSdkImplementation RdpGetClient()
        {
            lock (m_controllersLock)
            {
                if (m_rdpControllers.Count > 0)
                {
                    IEnumerator<RdpSdkImplementation> iter = m_rdpControllers.Values.GetEnumerator();
                    iter.MoveNext();
                    return iter.Current;
                }
                else
                {
                    return null;
                }
            }
        }

        public ICollection<SdkImplementation> GetClients()
        {
            lock (m_controllersLock)
            {
                // Convert the values into a List that we can return.  This is so other threads can access
                // the list without having to take into consideration the lifetime of the enumerator results,
                // (since this results in a deferred event-based execution).
                List<SdkImplementation> result = new List<SdkImplementation>(m_controllers.Values);
                return result;
            }
        }

        public ICollection<RdpSdkImplementation> RdpGetClients()
        {
            lock (m_controllersLock)
            {
                // Convert the values into a List that we can return.  This is so other threads can access
                // the list without having to take into consideration the lifetime of the enumerator results,
                // (since this results in a deferred event-based execution).
                List<RdpSdkImplementation> result = new List<RdpSdkImplementation>(m_rdpControllers.Values);
                return result;
            }
        }


        private PicaServiceHost m_host;
        private RdpServiceHost m_rdpHost;

        private SdkCallback m_callbackProvider;
        private RdpSdkCallback m_rdpCallbackProvider;
        private bool m_bIsRunning;
        private bool m_bRdpIsRunning;

        private Dictionary<string, SdkImplementation> m_controllers;
        private Dictionary<string, RdpSdkImplementation> m_rdpControllers;
        private PolicyConfigModeEnum m_policyConfigMode;
        private SdkStateManager m_stateMgr;
        private SdkStateManager m_rdpStateMgr;
        private object m_controllersLock;
    }
}
