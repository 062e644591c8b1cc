/*
 * Central factory holding the service's shared objects. The constructor rejects null for each of
 * its nine dependencies, then builds the trace, log, registry access, metrics publisher and plugin
 * loader, passing itself to those that need to reach the others. Receiver factory methods wrap
 * each new receiver in a RedirectMethodCallsThroughProcessingQueue bound to one lazily created
 * shared queue, and return its transparent proxy cast to the receiver's interface. Other members
 * hand back the shared instances or build new helpers. Dispose releases the registry accessor, the
 * plugin loader and, if it was ever created, the queue.
 */
using System;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Logging;

namespace Obrotro.Euem.Sems.Library
{
    class SemsObjectFactory : ISemsObjectFactory, IDisposable
    {
        /// <summary>
        /// One instance serves every caller; CreateISemsTrace returns this same object each time.
        /// </summary>
        private readonly SemsTrace semsTrace;
        private readonly SemsLog log;
        /// <summary>
        /// Not readonly because it stays null until SingletonIMethodCallProcessingQueue is first
        /// read.
        /// </summary>
        private MethodCallProcessing.MethodCallProcessingQueue processingQueue;
        private readonly ISemsMetricsPublisher publisher;
        private readonly IComClassFactoryRegistration comRegistrar;
        private readonly RegistryAccess registryAccessor;
        private readonly IPluginLoader pluginLoader;
        private readonly ISemsExternalSmcProvider smcProvider;
        private readonly ITimestampSource timestampSource;
        private readonly IDeviceExternalSupport extDeviceSupport;
        private readonly IExternalPathMapping extPathMappingSupport;
        private readonly IExternalWtsSupport extWTSSupport;

        /// <summary>
        /// Every argument is checked before any field is set; the first null found throws
        /// ArgumentNullException naming it.
        /// </summary>
        internal SemsObjectFactory(ISemsExternalTrace externalTrace, ISemsExternalEventLog log, IComClassFactoryRegistration comRegistrar,
            ISemsExternalRegistryAccess extRegistry, ISemsExternalSmcProvider smcProvider, ITimestampSource timestampSource,
            IDeviceExternalSupport extDeviceSupport, IExternalPathMapping extPathMappingSupport, IExternalWtsSupport extWTSSupport)
        {
            if (externalTrace == null)
            {
                throw new ArgumentNullException("externalTrace");
            }

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (comRegistrar == null)
            {
                throw new ArgumentNullException("comRegistrar");
            }

            if (extRegistry == null)
            {
                throw new ArgumentNullException("extRegistry");
            }

            if (smcProvider == null)
            {
                throw new ArgumentNullException("smcProvider");
            }

            if (timestampSource == null)
            {
                throw new ArgumentNullException("timestampSource");
            }

            if (extDeviceSupport == null)
            {
                throw new ArgumentNullException("extDeviceSupport");
            }

            if (extPathMappingSupport == null)
            {
                throw new ArgumentNullException("extPathMappingSupport");
            }

            if (extWTSSupport == null)
            {
                throw new ArgumentNullException("extWTSSupport");
            }

            this.extDeviceSupport = extDeviceSupport;
            this.extPathMappingSupport = extPathMappingSupport;
            this.extWTSSupport = extWTSSupport;

            // Order matters: pluginLoader takes publisher and registryAccessor as arguments, so
            // both are built first.
            semsTrace = new SemsTrace(externalTrace);
            this.log = new SemsLog(log, extRegistry);
            registryAccessor = new RegistryAccess(this, extRegistry);
            publisher = new SemsMetricsPublisher(this);
            pluginLoader = new PluginLoader(this, publisher, registryAccessor);
            this.comRegistrar = comRegistrar;
            this.smcProvider = smcProvider;
            this.timestampSource = timestampSource;
        }

        public ISemsTrace CreateISemsTrace()
        {
            return semsTrace;
        }

        #region Callbacks to receivers factory
        public void UpdateCallbackOfPerformanceMetrics(IPerformanceMetrics performanceMetricsInstance, ISemsPerformanceCallback callback)
        {
            // Acts only when the argument is a PerformanceMetricsReceiver; for any other type, or
            // null, the call does nothing. The callback is set before the settings call that goes
            // through it.
            if (performanceMetricsInstance is PerformanceMetricsReceiver)
            {
                (performanceMetricsInstance as PerformanceMetricsReceiver).SetCallback(callback);
                (performanceMetricsInstance as PerformanceMetricsReceiver).SetSettingsViaCallback();
            }
        }
        #endregion

        /// <summary>
        /// The first receiver created through any of these methods reads
        /// SingletonIMethodCallProcessingQueue and so creates and starts the shared queue.
        /// </summary>
        public IPerformanceMetrics CreatePerformanceMetrics(uint sessionId, string semsSessionId, ISemsPerformanceCallback callback,
                                                            ISessionActivityActivation sessionActivity,
                                                            IProcessNotificationSupport processNotification)
        {
            PerformanceMetricsReceiver performanceMetricsInstance = new PerformanceMetricsReceiver(this, sessionId,
                                             semsSessionId, callback, sessionActivity, processNotification);
            MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<PerformanceMetricsReceiver>
                processingQueueProxy = new MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<PerformanceMetricsReceiver>(
                    this, SingletonIMethodCallProcessingQueue, performanceMetricsInstance, typeof (IPerformanceMetrics));
            return (IPerformanceMetrics)
                   processingQueueProxy.GetTransparentProxy();
        }

        public ISessionStatus CreateSessionStatus(uint sessionId, string semsSessionId, ISemsUserNameProvider userNameProvider, 
                                                        ISessionActivityActivation sessionActivity, IProcessNotificationSupport processNotification)
        {
            SessionStatusReceiver sessionStatusInstance = new SessionStatusReceiver(semsSessionId, this, publisher, timestampSource, sessionActivity,
                userNameProvider, processNotification);
            MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<SessionStatusReceiver>
                processingQueueProxy = new MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<SessionStatusReceiver>(
                    this, SingletonIMethodCallProcessingQueue, sessionStatusInstance, typeof (ISessionStatus));
            return (ISessionStatus)
                   processingQueueProxy.GetTransparentProxy();
        }

        public IClientStartupMetrics CreateClientStartupMetrics(string semsSessionId)
        {
            ClientStartupTimesReceiver clientStartupTimesInstance = new ClientStartupTimesReceiver(this, publisher, timestampSource, semsSessionId);
            MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<ClientStartupTimesReceiver>
                processingQueueProxy = new MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<ClientStartupTimesReceiver>(
                    this, SingletonIMethodCallProcessingQueue, clientStartupTimesInstance, typeof (IClientStartupMetrics));
            return (IClientStartupMetrics)
                   processingQueueProxy.GetTransparentProxy();
        }

        /// <summary>
        /// Unlike the other receivers, this one is returned unwrapped; wrapping it is a separate
        /// step through CreateServerStartupQueuingProxy.
        /// </summary>
        public IServerStartupReceiver CreateServerStartupReceiver(uint sessionId, string semsSessionId, string winstationName, ISessionActivity sessionActivity,
             IProcessNotificationSupport processNotification)
        {
            return new ServerStartupTimesReceiver(this, publisher, timestampSource,
                sessionActivity, processNotification, sessionId, semsSessionId, winstationName);
        }

        /// <summary>
        /// Accepts only the concrete ServerStartupTimesReceiver that CreateServerStartupReceiver
        /// returns. Null throws ArgumentNullException, and any other implementation throws
        /// ArgumentException.
        /// </summary>
        public IServerStartupMetrics CreateServerStartupQueuingProxy(IServerStartupReceiver obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            ServerStartupTimesReceiver instance = obj as ServerStartupTimesReceiver;
            if(instance == null)
            {
                throw new ArgumentException("Object to be proxied must be a ServerStartupReciever", "obj" );
            }

            var processingQueueProxy = new MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue<ServerStartupTimesReceiver>(
                this, SingletonIMethodCallProcessingQueue, instance, typeof (IServerStartupMetrics));
            return (IServerStartupMetrics)
                   processingQueueProxy.GetTransparentProxy();
        }

        /// <summary>
        /// Returns a new SessionActivity on each call, so callers do not share one.
        /// </summary>
        public ISessionActivityActivation CreateSessionActivity()
        {
            return new SessionActivity();
        }

        public IComClassFactoryRegistration SingletonComClassFactory
        {
            get { return comRegistrar; }
        }

        public ISemsLog SemsLog
        {
            get { return log; }
        }

        #region ISemsCreator implementation
        /// <summary>
        /// Returns a new instance on each call; SemsController creates one per successful plugin
        /// load in StartThread.
        /// </summary>
        public ISemsComInstance CreateSemsComInstance()
        {
            return new SemsComInstance(this);
        }

        public IProcessNotificationSupport CreateProcessNotificationSupport(ISessionManager comInstance)
        {
            return new ProcessNotificationSupport(this, extDeviceSupport, comInstance);
        }

        public ISemsProcessPathMapper CreateISemsProcessPathMapper()
        {
            return new SemsProcessPathMapper(this, extPathMappingSupport);
        }

        public ISemsProcessTree CreateISemsProcessTree()
        {
            return new SemsProcessTree(this);
        }

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor. The cast throws
        /// InvalidCastException if the type does not implement ISemsPublishPlugin.
        /// </summary>
        public ISemsPublishPlugin CreatePluginInstance(Type pluginClass)
        {
            return (ISemsPublishPlugin)Activator.CreateInstance(pluginClass);
        }

        public ISemsRegistryAccessor RegistryAccess
        {
            get
            {
                return registryAccessor;
            }
        }

        public IPluginLoader PluginLoader
        {
            get { return pluginLoader; }
        }

        /// <summary>
        /// Passes straight through to the provider for the given session; nothing is cached here.
        /// </summary>
        public ISmcSession CreateSmcSession(uint sessionId)
        {
            return smcProvider.GetSmcSession(sessionId);
        }

        public ITimestampSource TimestampSource
        {
            get
            {
                return timestampSource;
            }
        }

        public ISemsMetricsPublisher EventPublisher
        {
            get
            {
                return publisher;
            }
        }

        public IExternalWtsSupport ExternalWTSSupport
        {
            get
            {
                return extWTSSupport;
            }
        }

        #endregion

        /// <summary>
        /// The first read creates and starts the queue, and later reads return that same instance.
        /// Before any read, Dispose has no queue to release.
        /// </summary>
        public MethodCallProcessing.IMethodCallProcessingQueue SingletonIMethodCallProcessingQueue
        {
            get {
                if (processingQueue == null) {
                    processingQueue = new MethodCallProcessing.MethodCallProcessingQueue(this);
                    processingQueue.Start();
                }
                return processingQueue;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted. The queue is disposed only if it was ever created
        /// through the property above.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            registryAccessor.Dispose();
            pluginLoader.Dispose();

            if (processingQueue != null)
            {
                processingQueue.Dispose();
            }
        }
    }
}
