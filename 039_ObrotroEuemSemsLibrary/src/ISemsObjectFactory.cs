using System;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.MethodCallProcessing;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Interface to object creation factory for managed SEMS objects used throughout the SEMS COM instance.
    /// </summary>
    public interface ISemsObjectFactory
    {
        #region Property Accessors
        /// <summary>
        /// Singleton properties return shared instances; the Create methods construct new objects
        /// on each call.
        /// </summary>
        IMethodCallProcessingQueue SingletonIMethodCallProcessingQueue { get; }

        IComClassFactoryRegistration SingletonComClassFactory { get; }

        ISemsLog SemsLog { get; }

        ISemsRegistryAccessor RegistryAccess { get; }

        IPluginLoader PluginLoader { get; }

        ITimestampSource TimestampSource { get; }

        ISemsMetricsPublisher EventPublisher { get; }

        IExternalWtsSupport ExternalWTSSupport { get; }
        #endregion Property Accessors

        #region Public Methods

        /// <summary>CreateISemsTrace creates the ISemsTrace instance.</summary>
        ISemsTrace CreateISemsTrace();

        /// <summary>
        /// UpdateCallbackOfPerformanceMetrics updates the callback interface of the unmanaged instance.
        /// </summary>
        void UpdateCallbackOfPerformanceMetrics(IPerformanceMetrics instance, ISemsPerformanceCallback callback);

        /// <summary>CreatePerformanceMetrics creates the performance managed instance.</summary>
        IPerformanceMetrics CreatePerformanceMetrics(uint sessionId,
            string semsSessionId,
            ISemsPerformanceCallback callback,
            ISessionActivityActivation sessionActivity,
            IProcessNotificationSupport processNotification);

        /// <summary>CreateSessionStatus creates the session status managed instance.</summary>
        ISessionStatus CreateSessionStatus(uint sessionId,
            string semsSessionId,
            ISemsUserNameProvider userNameProvider,
            ISessionActivityActivation sessionActivity,
            IProcessNotificationSupport processNotification);

        /// <summary>CreateClientStartupMetrics creates the client startup managed instance.</summary>
        IClientStartupMetrics CreateClientStartupMetrics(string semsSessionId);

        /// <summary>
        /// CreateServerStartupReceiver constructs the implementation object of IServerStartupMetrics.
        /// </summary>
        IServerStartupReceiver CreateServerStartupReceiver(uint sessionId,
            string semsSessionId, string winstationName, ISessionActivity sessionActivity, IProcessNotificationSupport processNotification);

        /// <summary>
        /// CreateServerStartupQueuingProxy constructs an object as the proxy to
        /// the implementation object of IServerStartupMetrics.
        /// </summary>
        IServerStartupMetrics CreateServerStartupQueuingProxy(IServerStartupReceiver obj);

        /// <summary>CreateSessionActivity creates the session activity object for SEMS.</summary>
        ISessionActivityActivation CreateSessionActivity();

        /// <summary>
        /// CreateSemsComInstance creates the SEMS COM instance essential for bootstrapping
        /// all other components for the SEMS COM instance.
        /// </summary>
        ISemsComInstance CreateSemsComInstance();

        /// <summary>CreateProcessNotificationSupport constructs an object that intefaces with process notification.</summary>
        IProcessNotificationSupport CreateProcessNotificationSupport (ISessionManager comInstance);

        /// <summary>CreateISemsProcessPathMapper creates the path mapper for SEMS process notification.</summary>
        ISemsProcessPathMapper CreateISemsProcessPathMapper();

        /// <summary> CreateISemsProcessTree creates the process tree for SEMS process notification. </summary>
        ISemsProcessTree CreateISemsProcessTree();

        /// <summary>
        /// CreatePluginInstance loads a single plugin instance.
        /// </summary>
        ISemsPublishPlugin CreatePluginInstance(Type pluginClass);

        /// <summary>CreateSmcSession creates an object to access information related to Smart Card redirection.</summary>
        ISmcSession CreateSmcSession(uint sessionId);
        #endregion Public Methods
    }
}
