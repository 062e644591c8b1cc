using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    #region comiface

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("2F059C35-77F9-4FB0-868E-A184C7750CD3")]
    class SemsComInstance : ISemsComInstance, ISessionManager, ISemsService, ISemsUserNameProvider
    {
        #region Session fiels

        private readonly ISemsObjectFactory factory;
        private readonly ISemsTrace trace;
        private IComClassFactoryRegistration comClassFactory;
        private readonly IProcessNotificationSupport processNotificationSupport;

        private readonly Dictionary<UInt32, SemsSessionInformation> sessions;

        // for monitoring of server startup only, key by winstation name
        private readonly Dictionary<string, ServerStartupForSession> serverStartup;

        #endregion

        #region Session methods

        internal SemsComInstance(ISemsObjectFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory", "The factory parameter may not be null");
            }

            this.factory = factory;
            this.trace = factory.CreateISemsTrace();

            this.sessions = new Dictionary<UInt32, SemsSessionInformation>();
            this.serverStartup = new Dictionary<String, ServerStartupForSession>();

            this.processNotificationSupport = this.factory.CreateProcessNotificationSupport(this);
        }

        /// <summary>
        /// Gets the information object for a session and creates it on first use, so every caller
        /// gets a non-null result. Even a lookup such as GetUserName or DisconnectSession for an
        /// unknown id adds an entry, which stays until TerminateSession removes it.
        /// </summary>
        private SemsSessionInformation GetSemsSessionInformation(UInt32 sessionId)
        {
            this.trace.WriteLine(
                    SemsTraceComponent.ComInterface,
                    SemsTraceMetric.NotMetricRelated,
                    "GetSemsSessionInformation called");
            // All reads and writes of the sessions map go through this lock. The returned object
            // is used outside the lock, so its receiver fields can be set by two callers at once.
            lock (this.sessions) 
            {
                if (!this.sessions.ContainsKey(sessionId))
                {
                    this.trace.WriteLine(
                        SemsTraceComponent.ComInterface,
                        SemsTraceMetric.NotMetricRelated,
                        "GetSemsSessionInformation create new instance");

                    // create a new object to store the client information of the specific session
                    this.sessions[sessionId] = new SemsSessionInformation(
                        sessionId,
                        null,
                        this.factory,
                        this);
                }

                // The user name is looked up from WTS on every access until a non-empty value is
                // returned. A session created before logon therefore picks up its user name later,
                // and a name is never overwritten once it is set.
                if (this.sessions[sessionId].userName == null)
                {
                    string username =
                        factory.ExternalWTSSupport.GetWtsSessionStringValue(
                            sessionId,
                            WtsQueryType.WTSUserName);
                    if(!String.IsNullOrEmpty(username))
                    {
                        sessions[sessionId].userName = username;
                    }
                }

                this.trace.WriteLine(
                     SemsTraceComponent.ComInterface,
                     SemsTraceMetric.NotMetricRelated,
                     "GetSemsSessionInformation returns");

                return this.sessions[sessionId];
            }
        }

        /// <summary>
        /// Used for unit tests only
        /// </summary>
        internal int SessionCount
        {
            get
            {
                lock (this.sessions)
                {
                    return this.sessions.Count;
                }
            }
        }

        /// <summary>
        /// Used for unit tests only
        /// </summary>
        internal int SessionCountByWinstation
        {
            // This count is read without taking the serverStartup lock.
            get
            {
                return this.serverStartup.Count;
            }
        }

        /// <summary>
        /// COM Interface
        /// Return the object to be exposed by the com server to perfmon native code hosted by NTS.
        /// The object returned is a class supporting the IPerformanceMetrics interface.
        /// 
        /// Though only one COM Object instance (of SemsCOmINstance) will be alive for the whole COM Server,
        /// the native perfmon code (which is in contrast to the performance of the ICA connection threads) 
        /// will request such an object for each ICA Connection thread which is established. That is one COM
        /// Object instance (of type IPerfomanceMetrics) will be requested for each ICA connection.
        /// 
        /// Because of the situation described above, the COM Object instance of type IPerfomanceMetrics
        /// must be stored into a dictionary related to the ICA session id.
        /// That is because SemsComInstance needs such an object everytime when the thread within the ica
        /// connection wants to feed in data.
        /// The only difference for the COM Object instance of type IPerfomanceMetrics is the parameter
        /// of the sessionId within the constructor. The sessionId must be readable by the dictionary,
        /// and therefore must be used as key for the dictionary.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public IPerformanceMetrics PerformanceMetrics(int sessionId, ISemsPerformanceCallback callback)
        {
            // The cast keeps the bit pattern, so a negative id such as -1 becomes 4294967295 and
            // no exception is thrown.
            UInt32 sid = (uint) sessionId;
            // The callback is checked after the cast but before any session entry is created, so a
            // null callback leaves the session map unchanged.
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            this.trace.WriteLine(
                SemsTraceComponent.ComInterface,
                SemsTraceMetric.NetworkPerformance,
                "PerformanceMetrics interface request for session {0}",
                sessionId);

            SemsSessionInformation info = GetSemsSessionInformation(sid);
            // On XenDesktop an existing receiver is kept and only its callback is swapped for the
            // new one. On other products the first callback stays bound to the receiver for the
            // life of the session, and later callbacks are ignored.
            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                if (info.perfMetricsReceiver != null)
                {
                    this.trace.WriteLine(
                        SemsTraceComponent.ComInterface,
                        SemsTraceMetric.NetworkPerformance,
                        "Updating callbacks in performanceMetrics interface instance for session {0}",
                        sessionId);
                    factory.UpdateCallbackOfPerformanceMetrics(info.perfMetricsReceiver, callback);
                }
                else
                {
                    this.trace.WriteLine(
                        SemsTraceComponent.ComInterface,
                        SemsTraceMetric.NetworkPerformance,
                        "Creating newPerformanceMetrics interface instance for session {0}",
                        sessionId);
                    info.perfMetricsReceiver =
                        factory.CreatePerformanceMetrics(sid, info.semsSessionId, callback, info.sessionActivity, processNotificationSupport);
                }
            }
            else
            {
                if (info.perfMetricsReceiver == null)
                {
                    this.trace.WriteLine(
                        SemsTraceComponent.ComInterface,
                        SemsTraceMetric.NetworkPerformance,
                        "Creating newPerformanceMetrics interface instance for session {0}",
                        sessionId);
                    info.perfMetricsReceiver =
                        factory.CreatePerformanceMetrics(sid, info.semsSessionId, callback, info.sessionActivity, processNotificationSupport);
                }
            }
            
            return info.perfMetricsReceiver;
        }

        /// <summary>
        /// COM Interface
        /// Return the object to be exposed by the com server to perfmon native code hosted by NTS.
        /// The object returned is a class supporting the IClientStartupMetrics interface.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public IClientStartupMetrics ClientStartupMetrics(int sessionId)
        {
            this.trace.WriteLine(
                SemsTraceComponent.ComInterface,
                SemsTraceMetric.Startup,
                "ClientStartupMetrics interface request for session {0}",
                sessionId);

            UInt32 sid = (uint)sessionId;
            SemsSessionInformation info = GetSemsSessionInformation(sid);
            if (info.clientStartupMetricsReceiver == null)
            {
                this.trace.WriteLine(
                    SemsTraceComponent.ComInterface,
                    SemsTraceMetric.Startup,
                    "Creating new ClientStartupMetrics interface instance for session {0}",
                    sessionId);
                info.clientStartupMetricsReceiver = factory.CreateClientStartupMetrics(info.semsSessionId);
            }
            return info.clientStartupMetricsReceiver;
        }

        /// <summary>
        /// COM Interface
        /// Return the object to be exposed by the com server to perfmon native code hosted by NTS.
        /// The object returned is a class supporting the IServerStartupMetrics interface 
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public IServerStartupMetrics ServerStartupMetrics(int sessionId, string winstationName)
        {
            // Every failure is traced with the full exception and then rethrown unchanged to the
            // COM caller.
            try
            {
                this.trace.WriteLine(
                    SemsTraceComponent.ComInterface,
                    SemsTraceMetric.Startup,
                    "ServerStartupMetrics interface request for session {0}, on winstation {1}",
                    sessionId, winstationName);

                UInt32 sid = (uint)sessionId;
                SemsSessionInformation info = GetSemsSessionInformation(sid);
                ServerStartupForSession ssession;

                // The serverStartup map is guarded by its own lock. It is taken while the sessions
                // lock is not held, so the two locks are never nested here.
                lock (serverStartup)
                {
                    if (this.serverStartup.ContainsKey(winstationName))
                    {
                        this.trace.WriteLine(
                          SemsTraceComponent.ComInterface,
                          SemsTraceMetric.Startup,
                          "ServerStartupMetrics interface instance already exists for session {0}, on winstation {1}",
                          sessionId, winstationName);

                        // Combine data for a second session id with the already existing session id
                        ssession = serverStartup[winstationName];

                        // Only when a different session id asks for a winstation already in the
                        // map, and this session already has its own receiver, is the stored data
                        // merged. Without the null check, CopyData would be called on a null
                        // receiver. A repeat request from the same session id skips this block and
                        // gets the stored proxy back.
                        if (sessionId != ssession.real.SessionId &&         // Check that the new session id isn't the same as the old session id that has been stored
                            info.serverStartupMetricsReceiver != null       // Check that there is already a ServerStartupReceiver for the current session id, serverStartupMetricsReceiver is the real receiver
                            )                                               // This way there won't be any exception if members of SemsSessionInformation are null
                        {
                            // Copy data from one session id to another

                            factory.CreateISemsTrace().WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup, "Copying startup results");
                            IServerStartupReceiver srcReceiver = info.serverStartupMetricsReceiver;
                            // The current session's receiver takes in the data gathered under the
                            // older session id and then replaces it in the map entry. After this,
                            // the winstation entry and this session share one receiver and one
                            // proxy.
                            srcReceiver.CopyData(ssession.real);
                            ssession.real = info.serverStartupMetricsReceiver;
                            ssession.proxy = info.serverStartupMetricProxy;

                            //release the sessionID for the winstation since they are being taken over by a second sessionID
                            if (info.WinstationName != null && serverStartup.ContainsKey(info.WinstationName))
                            {
                                // Remove the dictionary key for the current winstation, since it is being taken over by the new session
                                serverStartup.Remove(info.WinstationName);
                            }
                            // Set the current winstation to the function call's winstationname, i.e. the new sessionID
                            info.WinstationName = winstationName;
                        }
                    }
                    else
                    {
                        this.trace.WriteLine(
                          SemsTraceComponent.ComInterface,
                          SemsTraceMetric.Startup,
                          "Creating new ServerStartupMetrics interface instance for session {0}, on winstation {1}",
                          sessionId, winstationName);

                        IServerStartupReceiver rec = factory.CreateServerStartupReceiver(
                            sid,
                            info.semsSessionId,
                            winstationName,
                            info.sessionActivity,
                            processNotificationSupport);
                        IServerStartupMetrics proxy = factory.CreateServerStartupQueuingProxy(rec);
                        ssession = new ServerStartupForSession(rec, proxy);
                        this.serverStartup.Add(winstationName, ssession);

                        info.WinstationName = winstationName;
                    }
                }

                // Both branches end here, so the session always points at the same receiver and
                // proxy as the winstation entry. Native code gets the queuing proxy, never the
                // receiver itself.
                info.serverStartupMetricsReceiver = ssession.real;
                info.serverStartupMetricProxy = ssession.proxy;

                return ssession.proxy;
            }
            catch (Exception exc)
            {
                this.trace.WriteLine(
                        SemsTraceComponent.ComInterface,
                        SemsTraceMetric.Startup,
                        "Failed to create ServerStartupMetrics instance : {0}",
                        exc);

                throw;
            }
        }

        /// <summary>
        /// COM interface
        /// Return the object to be exposed by the com server
        /// The object returned is a class supporting the ISessionStatus Interface
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public ISessionStatus SessionStatus(int sessionId)
        {
            // Unlike the unchecked casts in the other methods, Convert.ToUInt32 throws
            // OverflowException for a negative id.
            UInt32 sid = Convert.ToUInt32(sessionId);

            SemsSessionInformation info = GetSemsSessionInformation(sid);
            if (info.sessionStatusReceiver == null)
            {
                this.trace.WriteLine(
                    SemsTraceComponent.ComInterface,
                    SemsTraceMetric.Startup,
                    "Creating new SessionStatus interface instance for session {0}",
                    sessionId);
                info.sessionStatusReceiver = this.factory.CreateSessionStatus(
                    sid,
                    info.semsSessionId,
                    this,
                    info.sessionActivity,
                    processNotificationSupport);
            }

            this.trace.WriteLine(
                SemsTraceComponent.ComInterface,
                SemsTraceMetric.Startup,
                "SessionStatus interface instance for session {0} returned as {1}",
                sessionId, info.sessionStatusReceiver);

            return info.sessionStatusReceiver;
        }

        /// <summary>
        /// Registers the COM interface
        /// </summary>
        public void Initialize()
        {
            // Initialize may run only once before Terminate. A second call throws instead of
            // registering the factory with COM again.
            if (this.comClassFactory != null)
            {
                throw new InvalidOperationException("COM instance already registered");
            }

            // The device reader is started only outside XenDesktop, and Terminate stops it under
            // the same condition so the calls stay paired.
            if (ProductInformation.Product != ProductType.XenDesktop)
            {
                this.processNotificationSupport.StartDeviceReader();
            }

            // The factory is stored before it is registered. If registration throws,
            // comClassFactory is still set, so a later Initialize throws and Terminate is the way
            // to clear it.
            this.comClassFactory = factory.SingletonComClassFactory;
            this.comClassFactory.RegisterFactoryWithCom(this);
        }

        /// <summary>
        /// Unregisters the COM interface
        /// </summary>
        public void Terminate()
        {
            // Terminate without a prior Initialize throws and leaves the device reader untouched.
            if (this.comClassFactory == null)
            {
                throw new InvalidOperationException("COM instance not registered");
            }

            if (ProductInformation.Product != ProductType.XenDesktop)
            {
                this.processNotificationSupport.StopDeviceReader();
            }

            // The field is cleared only after unregistration succeeds, so Initialize can be called
            // again afterwards.
            this.comClassFactory.UnregisterFactoryFromCom();
            this.comClassFactory = null;
        }

        /// <summary>
        /// Gets the winstation name based on sessionId
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <returns>Winstation name, null if no winstation name</returns>
        public string GetWinstationNameForSession(UInt32 sessionId)
        {
            var info = GetSemsSessionInformation(sessionId);
            return info.WinstationName;
        }

        public void DisconnectSession(UInt32 sessionId)
        {
            trace.WriteLine(
               SemsTraceComponent.ComInterface,
               SemsTraceMetric.NotMetricRelated,
               "Session {0} is disconnecting",
                sessionId);

            var info = GetSemsSessionInformation(sessionId);
            // Only the winstation mapping is released on disconnect. The session's receivers stay
            // in place, so a reconnect under the same id reuses them.
            if (info.WinstationName != null)
            {
                // Only this session's winstation key is removed. Nothing checks whether another
                // session has since taken over the same winstation name.
                lock (serverStartup)
                {
                    // Remove the session id from the serverStartup dictionary so that the dictionary does not store old data
                    serverStartup.Remove(info.WinstationName);
                }
                info.WinstationName = null;
            }
        }

        public void TerminateSession(UInt32 sessionId)
        {
            trace.WriteLine(
               SemsTraceComponent.ComInterface,
               SemsTraceMetric.NotMetricRelated,
               "Session {0} is terminating",
                sessionId);

            // Remove this session ID from the dictionaries when the session is terminated
            DisconnectSession(sessionId);
            // DisconnectSession must run first, because it reads the session's WinstationName.
            // Removing the session first would make it create a fresh entry with no winstation,
            // and the serverStartup entry would never be freed.
            lock (sessions)
            {
                sessions.Remove(sessionId);
            }
        }

        #endregion

        #region ISemsUserNameProvider implementation

        public string GetUserName(UInt32 sessionId)
        {
            var info = GetSemsSessionInformation(sessionId);
            return info.userName;          
        }
        #endregion

        /// <summary>
        /// Pairs the receiver that records the data with the queuing proxy handed to native code
        /// for one winstation. The fields are changed in place when a second session id takes over
        /// the winstation.
        /// </summary>
        private class ServerStartupForSession
        {
            public IServerStartupMetrics proxy;
            public IServerStartupReceiver real;

            public ServerStartupForSession(IServerStartupReceiver real, IServerStartupMetrics proxy)
            {
                this.real = real;
                this.proxy = proxy;
            }
        }

    }
    #endregion
}
