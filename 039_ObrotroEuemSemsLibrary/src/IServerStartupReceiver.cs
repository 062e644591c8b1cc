using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// IServerStartupReceiver defines the methods available of IServerStartupReceiver in addition to IServerStartupMetrics.
    /// </summary>
    public interface IServerStartupReceiver : IServerStartupMetrics
    {
        /// <summary>CALLBACK is the callback object supplied by WF_ICA for SEMS to callback with process id
        /// of those processes spawned on the server by client startup during the server start up phase.</summary>
        ISemsServerStartupCallback Callback { get; }

        /// <summary>The session id of the IServerStartupReceiver instance that this proxy is serving.</summary>
        uint SessionId { get; }

        /// <summary>LaunchRequestTimeQueueLength returns the number of client startup tokens this instance is holding.</summary>
        /// <remarks>This interface is only for the real implementation (like ServerStartupReceiver) but not the proxy.</remarks>
        int LaunchRequestTimeQueueLength { get; }

        /// <summary>For the new created receiver for the new session to copy the state of the broken receiver.</summary>
        void CopyData(IServerStartupReceiver copyFrom);
    }
}
