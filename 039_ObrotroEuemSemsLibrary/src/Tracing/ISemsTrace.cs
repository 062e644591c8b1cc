using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>SemsTraceComponent lists all components where we could trace execution information.
    /// This is configurable. System administrators admin SEMS to specify what to trace.</summary>
    public enum SemsTraceComponent
    { 
        /// <summary>Infrastructure is the ISemsObjectFactory component.</summary>
        Infrastructure,

        /// <summary>SemsController is the SEMS component which kick starts SEMS.</summary>
        SemsController,

        /// <summary>ComInterface is ClientStartup, WfIcaNotification.</summary>
        ComInterface,

        /// <summary>
        /// The numeric order of these members should not change without also updating whatever
        /// consumes the numbers.
        /// </summary>
        MethodRedirection,

        /// <summary>rngThread in the SEMS eventq architecture.</summary>
        MethodCallQueueProcessing,

        /// <summary>collator thread in the SEMS event queue architecture.</summary>
        MetricCollation,

        /// <summary>threadpool thread in the SEMS event queue architecture.</summary>
        MetricProcessing,

        /// <summary>publisher thread in the SEMS event queue architecture.</summary>
        MetricPublication,

        /// <summary>PluginLoader activities</summary>
        PluginManagement, 
        
        /// <summary>ISemsComInstance activities and wfeng activities</summary>
        Service,

        /// <summary>ISemsProcessNotification - process tree and process monitoring</summary>
        ProcessNotification
    }

    /// <summary>SemsTraceMetric specifies the metric with which a trace is associated.</summary>
    //Beware renumbering as it would require updating SEMSTraceContextMask.mc.
    public enum SemsTraceMetric
    { 
        /// <summary> Indicates trace is not associated with any target metrics </summary>
        NotMetricRelated,

        /// <summary> Trace is associated with IcaRoundtrip metric. </summary>
        IcaRoundtrip,

        /// <summary> Trace is associated with NetworkPerformance metric. </summary>
        NetworkPerformance,

        /// <summary> Trace is associated with TransportReconnections metric. </summary>
        Autoreconnects, 

        /// <summary> Trace is associated with Startup metric. </summary>
        Startup ,

        /// <summary> Trace is agnostic to any metric. </summary>
        MetricAgnostic ,

        /// <summary> Trace is associated with UnresponsiveApplication metric. </summary>
        UnresponsiveApplication
    }

    /// <summary>ISemsTrace interface provides methods to support writing of lines to the SEMS trace file.</summary>
    public interface ISemsTrace
    {
        /// <summary> WriteLine writes the specified string to the trace with tab padding. </summary>
        /// <param name="component">The tracing component generating the trace output.</param>
        /// <param name="metric">The metric related to the trace output.</param>
        /// <param name="msg">The message to be written.</param>
        void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg);

        /// <summary>WriteLine writes the specified string to the trace with tab padding.</summary>
        /// <param name="component">The tracing component generating the trace output.</param>
        /// <param name="metric">The metric related to the trace output.</param>
        /// <param name="msg">The message to be written.</param>
        void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg, params object[] args);

        /// <summary>Provides access to the external trace facility.</summary>
        ISemsExternalTrace SemsExternalTrace { get; }
    }
}
