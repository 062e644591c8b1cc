namespace Obrotro.Euem.Sems.Library.Logging
{
    #region LogId enum
    /// <summary>
    /// Log id enum to demarcate all the errors that SEMS can report in the event log.
    /// </summary>
    public enum LogId
    {
        /// <summary>
        /// Indicates that the number of queued method calls in SEMS processing 
        /// queue, <see cref="SemsMethodProcessingQueue"/>, has reached its limit. Therefore,
        /// all subsequent method calls will be dropped until sufficient queue space is available.
        /// </summary>
        MethodProcessingQueueLengthLimitExceeded,
        
        /// <summary>
        /// Indicates that the number of queued method calls in SEMS processing 
        /// queue, <see cref="SemsMethodProcessingQueue"/>, had dropped to permit more queuing of 
        /// method calls, and the SEMS subsystem is now ready to service method
        /// calls once again.<br />
        /// This informational errors signifies that SEMS successfully recovered from
        /// previously reaching its queue limit.
        /// </summary>
        MethodProcessingQueueLengthLimitRecovered,
        
        /// <summary>
        /// Indicates that the plugin loader has encountered
        /// an exception in the initialization phase and could not correctly load
        /// and initialize all the SEMS plugins.
        /// Plugins must not throw exceptions during initialization otherwise they will
        /// NOT be properly loaded by SEMS.
        /// </summary>
        PluginLoaderFailed,

        /// <summary>
        /// Indicates that the Plugin Loader has encountered a duplicate configured plugin
        /// in Plugins registry key.
        /// Duplicate plugins will be skipped and this error log will be posted.
        /// </summary>
        PluginLoaderDuplicate,

        /// <summary>
        /// Indicates that the Plugin Loader has encountered an error whilst trying to
        /// SafeRelease a COM interface loaded from a plugin. The plugin will be closed
        /// in any case.
        /// </summary>
        PluginLoaderUnloadFailed,

        /// <summary>
        /// Indicates that the Sems has initialized successfully 
        /// and started its run duration
        /// </summary>
        SemsStartedSuccessfully,

        /// <summary>
        /// Indicates that the Sems has stopped successfully
        /// and finished its activity.
        /// </summary>
        SemsStoppedSuccessfully,

        /// <summary>
        /// Indicates that the Sems has failed to initialize successfully
        /// and its core COM instance has been terminated.
        /// </summary>
        SemsFailedToStart,

        /// <summary>
        /// Indicates that the Sems has not been able to discover any configured plugins
        /// and therefore its core COM instance has been terminated.
        /// </summary>
        SemsStoppedAsThereAreNoPlugins
    };
    #endregion LogId enum
    
}
