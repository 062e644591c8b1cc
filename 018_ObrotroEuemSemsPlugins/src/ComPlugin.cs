/*
 * Forwards selected metrics events from a publisher to COM data sinks, and uses a timer to keep
 * idle sinks alive. Initialize checks the license, registers the COM class factory with this
 * instance and subscribes SemsEvent to the publisher; after that, sinks join and leave through
 * RegisterForSemsData and UnregisterForSemsData. SemsEvent maps the event's runtime type to a
 * published data type, flattens its parameters into name/value pairs and hands the same array to
 * each sink, dropping any sink that throws. The keep-alive timer is started when the first sink
 * registers and stopped when the last is removed. Each tick pings sinks that got no data since the
 * previous tick and drops those failing with a COMException. The receiver dictionary is shared by
 * callers and the timer thread, is locked on itself, and sinks are always called from a copy of
 * its records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Plugins.Support;
using Obrotro.Euem.Sems.SemsComPluginTypes;
using Obrotro.Euem.Sems.Service.ComHosting;

namespace Obrotro.Euem.Sems.Plugins
{
    /// <summary>
    /// Empty type whose attributes identify the tracing module; the default ComPlugin constructor
    /// passes this type to the Trace that backs ComPluginTrace.
    /// </summary>
    [RunInstaller(true)]
    [TracingModuleAttribute("MF_Service_SEMSComPlugin", "38D457F0-67D5-4d6a-A3F5-CB1B213BD8C8")]
    public class ComPluginCdfTraceModule : TraceModule { }

    /// <summary>
    /// Exposed to COM with a fixed class GUID and no generated class interface, so COM clients
    /// reach it only through the interfaces it implements.
    /// </summary>
    [ComVisible(true)]
    [Guid("8234912E-2BF4-46b0-9C6A-F923F1D1D4C9")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ComPlugin : ISemsPublishPlugin, IDisposable, SemsComPluginTypes.ISemsComPlugin
    {
        /// <summary>
        /// License name that Initialize passes to WaitForLicenseResult.
        /// </summary>
        private const string requiredLicense = "ENT";
        /// <summary>
        /// Default keep-alive period: 15000 ms is 15 seconds between timer ticks.
        /// </summary>
        private const int defaultKeepAlivePeriodMS = 15000;

        private IComPluginTrace trace;
        private ISemsMetricsPublisher publisher;
        /// <summary>
        /// Created once and stored, so the same delegate given to Register in Initialize can be
        /// given to Unregister in Dispose.
        /// </summary>
        private readonly EventHandler<SemsMetricsPublishingEventArgs> publishedEventHandler;
        private IComClassFactoryRegistration registrar;
        /// <summary>
        /// Keyed by the sink object itself, so a sink can be registered at most once; the
        /// dictionary also serves as the lock object for every change to it.
        /// </summary>
        private Dictionary<ISemsDataSink, ReceiverRecord> dataRecievers;
        /// <summary>
        /// Keys are exact runtime types, because SemsEvent looks up evtArgs.GetType(), so a
        /// subclass of a listed type is not forwarded.
        /// </summary>
        private Dictionary<Type, SemsPublishedDataType> eventTypeMap;
        private int keepAlivePeriodMS;
        private System.Threading.Timer keepAliveTimer;
        /// <summary>
        /// Holds the last exception seen by the timer handler; later ticks that succeed do not
        /// reset it.
        /// </summary>
        private Exception exceptionCaughtByTimer;
        private ILicenseQuery licenseQuery;
        /// <summary>
        /// Signalled at the end of every timer tick; as an AutoResetEvent it releases one waiter
        /// and then resets itself.
        /// </summary>
        private AutoResetEvent timerFiredEvent;

        /// <summary>
        /// Pairs a sink with an activity flag. SemsEvent sets seenActivity after a successful
        /// publish, and each timer tick clears it, so a keep-alive goes only to sinks that were
        /// idle for a full period.
        /// </summary>
        private class ReceiverRecord
        {
            public SemsComPluginTypes.ISemsDataSink receiver;
            public bool seenActivity;
            public ReceiverRecord(SemsComPluginTypes.ISemsDataSink receiver)
            {
                this.receiver = receiver;
            }
        }

        /// <summary>
        /// Parameterless constructor used when the class is created by COM; it builds the real
        /// trace and chains to the constructors below.
        /// </summary>
        public ComPlugin()
            : this(new ComPluginTrace(new Obrotro.Diagnostics.Trace(typeof(ComPluginCdfTraceModule))))
        {
        }

        /// <summary>
        /// Builds the real class factory and license query, with the license query sharing the same
        /// trace instance.
        /// </summary>
        private ComPlugin(IComPluginTrace trace)
            : this(new ComClassFactory(), trace, new LicenseQuery(trace))
        {
        }

        /// <summary>
        /// Main constructor; all three dependencies must be non-null. The timer is created but does
        /// not run until RegisterForSemsData or the KeepAlivePeriodMS setter calls Change.
        /// </summary>
        public ComPlugin(IComClassFactoryRegistration registrar, IComPluginTrace trace, ILicenseQuery licenseQuery)
        {
            if (registrar == null)
            {
                throw new ArgumentNullException("registrar");
            }

            if (trace == null)
            {
                throw new ArgumentNullException("trace");
            }

            if (licenseQuery == null)
            {
                throw new ArgumentNullException("licenseQuery");
            }

            this.registrar = registrar;
            this.trace = trace;
            this.licenseQuery = licenseQuery;
            
            timerFiredEvent = new AutoResetEvent(false);
            keepAlivePeriodMS = defaultKeepAlivePeriodMS;
            // The single-argument Timer constructor sets an infinite due time and period, so no
            // tick happens yet.
            keepAliveTimer = new System.Threading.Timer(KeepAliveTimerHandler);
            trace.Trace("COM Plugin starting, keepAlive period is {0}", keepAlivePeriodMS);

            this.publishedEventHandler = new EventHandler<SemsMetricsPublishingEventArgs>(this.SemsEvent);
            dataRecievers = new Dictionary<SemsComPluginTypes.ISemsDataSink, ReceiverRecord>();

            // Only these nine event-args types are forwarded; SemsEvent returns early for any
            // other type.
            eventTypeMap = new Dictionary<Type, SemsPublishedDataType>();
            eventTypeMap.Add(typeof(SemsRoundtripEventArgs), SemsPublishedDataType.IcaRoundtripResult);
            eventTypeMap.Add(typeof(SemsAutoreconnectEventArgs), SemsPublishedDataType.Autoreconnect);
            eventTypeMap.Add(typeof(SemsServerStartupTimesEventArgs), SemsPublishedDataType.ServerStartup);
            eventTypeMap.Add(typeof(SemsApplicationLaunchEventArgs), SemsPublishedDataType.ApplicationLaunch);
            eventTypeMap.Add(typeof(SemsClientConnectionEventArgs), SemsPublishedDataType.ClientConnect);
            eventTypeMap.Add(typeof(SemsClientDisconnectionEventArgs), SemsPublishedDataType.ClientDisconnect);
            eventTypeMap.Add(typeof(SemsClientStartupTimesEventArgs), SemsPublishedDataType.ClientStartup);
            eventTypeMap.Add(typeof(SemsSessionTerminationEventArgs), SemsPublishedDataType.SessionTerminate);
            eventTypeMap.Add(typeof(SemsUnresponsiveApplicationEventArgs), SemsPublishedDataType.UnresponsiveApplication);

            this.trace.Trace("COM Plugin started");
        }
        internal IComClassFactoryRegistration Registrar
        {
            get
            {
                return this.registrar;
            }
        }

        internal Exception ExceptionCaughtByTimer
        {
            get
            {
                return this.exceptionCaughtByTimer;
            }
        }

        /// <summary>
        /// A new period applies at once only while sinks are registered; otherwise it is used when
        /// the first sink registers and starts the timer.
        /// </summary>
        internal int KeepAlivePeriodMS
        {
            get
            {
                return this.keepAlivePeriodMS;
            }
            set
            {
                this.keepAlivePeriodMS = value;
                if (this.keepAliveTimer != null && this.dataRecievers.Count > 0)
                {
                    this.keepAliveTimer.Change(this.keepAlivePeriodMS, this.keepAlivePeriodMS);
                }
            }
        }

        internal int NumberOfRegisteredClients
        {
            get { return this.dataRecievers.Count; }
        }

        internal WaitHandle TimerFiredEvent
        {
            get { return this.timerFiredEvent; }
        }

        /// <summary>
        /// Removing a sink that is no longer present does nothing. When the last sink is removed,
        /// the timer is set to infinite so ticks stop until another sink registers.
        /// </summary>
        private void RemoveReceiver(SemsComPluginTypes.ISemsDataSink receiver)
        {
            this.trace.Trace("Removing receiver {0} from the list of active COM data recievers", receiver);
            lock (dataRecievers)
            {
                dataRecievers.Remove(receiver);

                //are we finished?
                if (dataRecievers.Count == 0)
                {
                    //stop the timer
                    this.keepAliveTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// The records, copied under the lock, so sinks can be called while the timer thread or
        /// another caller changes the dictionary.
        /// </summary>
        private List<ReceiverRecord> CopyOfReceivers()
        {
            lock (dataRecievers)
            {
                return new List<ReceiverRecord>(dataRecievers.Values);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. For example, a sink that received data within the last
        /// period is skipped and has its flag cleared, so it gets a keep-alive on the next tick
        /// unless more data arrives first. Any exception is traced and stored, but only a
        /// COMException marks the sink for removal. Removals are done after the loop, through
        /// RemoveReceiver, so the timer also stops if no sinks remain.
        /// </summary>
        private void KeepAliveTimerHandler(object state)
        {
            List<ReceiverRecord> stalePlugins = new List<ReceiverRecord>();
            foreach (ReceiverRecord record in CopyOfReceivers())
            {
                try
                {
                    if (!record.seenActivity)
                    {
                        this.trace.Trace("COM Plugin sending keep alive");
                        record.receiver.SemsKeepAlive();
                    }
                }
                catch (System.Exception problem)
                {
                    this.trace.Trace("COM Plugin failed during keep alive check: {0}", problem);
                    this.exceptionCaughtByTimer = problem;
                    if (problem is COMException)
                    {
                        stalePlugins.Add(record);
                    }
                }
                // Cleared whether or not the keep-alive succeeded, which starts a new idle period
                // for the sink.
                record.seenActivity = false;
            }
            foreach (ReceiverRecord record in stalePlugins)
            {
                RemoveReceiver(record.receiver);
            }
            // Lets a waiter on TimerFiredEvent know that a full tick, including removals, has
            // finished.
            this.timerFiredEvent.Set();
        }

        /// <summary>
        /// Runs for every published metrics event. Types not in eventTypeMap are ignored, and so
        /// are events that arrive while no sinks are registered. For example, a roundtrip event
        /// whose roundtripTime is -1 is forwarded without that parameter.
        /// </summary>
        internal void SemsEvent(object source, SemsMetricsPublishingEventArgs evtArgs)
        {
            SemsPublishedDataType dataType;

            // Convert the metric to a publishable data type if it's one we're interested in
            if (!eventTypeMap.TryGetValue(evtArgs.GetType(), out dataType))
            {
                // Not one we want
                return;
            }
            
            this.trace.Trace("COM Plugin passing on event {0} to {1} listeners", evtArgs, this.dataRecievers.Count);
            // Returns before any parameter conversion work when no sinks are listening.
            if (this.dataRecievers.Count == 0)
            {
                return;
            }

            // Null values are never forwarded. A string list becomes one string joined with ';',
            // so ["a","b","c"] gives "a;b;c" and an empty list gives an empty string. The two enum
            // types become their names. An Int32 of -1 for the three named parameters, and a uint
            // of 0 for the two bandwidth parameters on roundtrip events only, are treated as
            // absent and left out.
            ICollection<string> parameterNames = evtArgs.ParameterNames;
            List<SemsPublishedDataParameter> parameters = new List<SemsPublishedDataParameter>(parameterNames.Count);
            foreach (string parameterName in parameterNames)
            {
                object rawValue = evtArgs.GetParameter(parameterName);
                if (rawValue != null)
                {
                    // Convert arrays to semicolon-seperated strings
                    IList<string> valueAsArray = rawValue as IList<string>;
                    if (valueAsArray != null)
                    {
                        StringBuilder listAsString = new StringBuilder();
                        foreach (string entry in valueAsArray)
                        {
                            if (listAsString.Length > 0)
                            {
                                listAsString.Append(';');
                            }
                            listAsString.Append(entry);
                        }
                        rawValue = listAsString.ToString();
                    }
                    else if ((rawValue is ClientStartupLaunchType) || (rawValue is SemsUnresponsiveApplicationEventArgs.UnresponsiveState))
                    {
                        rawValue = rawValue.ToString();
                    }
                    else if (rawValue is Int32)
                    {
                        // A -1 under any other parameter name is forwarded unchanged.
                        if ((int)rawValue == -1)
                        {
                            if (parameterName == "windowCookie" ||
                                parameterName == "roundtripTime" ||
                                parameterName == "networkLatency")
                            {
                                rawValue = null;
                            }
                        }
                    }
                    else if (rawValue is uint)
                    {
                        if ((uint)rawValue == 0)
                        {
                            if (dataType == SemsPublishedDataType.IcaRoundtripResult)
                            {
                                if (parameterName == "outputBandwidthAvailable" ||
                                    parameterName == "inputBandwidthAvailable")
                                {
                                    rawValue = null;
                                }
                            }
                        }
                    }

                    if (rawValue != null)
                    {
                        SemsPublishedDataParameter parameter = new SemsPublishedDataParameter();
                        parameter.parameterName = parameterName;
                        parameter.parameterValue = rawValue;

                        parameters.Add(parameter);
                    }
                }
            }

            // This one array goes to every sink for this event.
            SemsPublishedDataParameter[] parameterDefinitions = parameters.ToArray();

            this.trace.Trace("COM Plugin parsed event type {0} has {1} parameters", dataType, parameterDefinitions.Length);

            List<ReceiverRecord> stalePlugins = new List<ReceiverRecord>();
            // Unlike the keep-alive check, any exception here marks the sink for removal, not only
            // a COMException.
            foreach (ReceiverRecord record in CopyOfReceivers())
            {
                try
                {
                    record.receiver.SemsDataPublished(dataType, parameterDefinitions);
                    // Tells the next timer tick that this sink needs no keep-alive.
                    record.seenActivity = true;
                }
                catch (System.Exception problem)
                {
                    this.trace.Trace("COM Plugin caught COM problem from data sink : {0}", problem);
                    stalePlugins.Add(record); // Delay the action as we are part way through iterating the current list
                }
            }
            foreach (ReceiverRecord record in stalePlugins)
            {
                RemoveReceiver(record.receiver);
            }
        }

        /// <summary>
        /// Both arguments must be non-null. The license check may block for a long time, and if it
        /// fails, NotSupportedException is thrown before the factory is registered or the handler
        /// subscribed. Setting publisher is what makes the plugin count as initialized for
        /// RegisterForSemsData and UnregisterForSemsData.
        /// </summary>
        public void Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config)
        {
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            trace.Trace("COM Plugin initialising");

            // The license check is skipped entirely for this one product type.
            if (ProductInformation.Product != ProductType.Netscaler)
            {
                bool isLicensed = licenseQuery.WaitForLicenseResult(ComPlugin.requiredLicense);

                if (!isLicensed)
                {
                    throw new NotSupportedException("Not Licensed");
                }
            }

            this.publisher = publisher;
            this.registrar.RegisterFactoryWithCom(this);

            // ignore the actual events, just pass them on
            this.publisher.Register(this.publishedEventHandler);

            trace.Trace("COM Plugin initialised");
        }

        /// <summary>
        /// Sinks are told of termination first, and a sink that throws does not stop the others
        /// from being notified. The teardown block runs only if Initialize completed. Because
        /// publisher is set to null, a second Dispose skips it, and a later RegisterForSemsData
        /// throws "Not Initialized".
        /// </summary>
        public void Dispose()
        {
            if (dataRecievers.Count > 0)
            {
                // send termination notification to all
                foreach (ReceiverRecord receiver in CopyOfReceivers())
                {
                    try
                    {
                        receiver.receiver.SemsTerminationNotification();
                    }
                    catch (System.Exception problem)
                    {
                        trace.Trace("COM Plugin failed to send termination notification to data sink : {0}", problem);
                    }
                }

                lock (dataRecievers)
                {
                    dataRecievers.Clear();
                }
            }

            if (this.publisher != null)
            {
                trace.Trace("COM Plugin disposing");
                this.publisher.Unregister(this.publishedEventHandler);
                this.registrar.UnregisterFactoryFromCom();
                this.publisher = null;
                this.keepAliveTimer.Dispose();
                this.keepAliveTimer = null;
                trace.Trace("COM Plugin disposed");
            }
        }

        /// <summary>
        /// The sink must be non-null, the plugin must be initialized, and the sink must not already
        /// be registered. For the first sink, the timer is started with its first tick after one
        /// full period and then repeats every keepAlivePeriodMS, 15000 ms by default.
        /// </summary>
        public void RegisterForSemsData(SemsComPluginTypes.ISemsDataSink dataSinkCallback)
        {
            trace.Trace("COM Plugin RegisterForSemsData called for callback {0}", dataSinkCallback);

            if (dataSinkCallback == null)
            {
                throw new ArgumentNullException("dataSinkCallback");
            }
            if (this.publisher == null)
            {
                throw new InvalidOperationException("Not Initialized");
            }
            if (this.dataRecievers.ContainsKey(dataSinkCallback))
            {
                throw new System.InvalidOperationException("Already Registered");
            }
            
            lock (dataRecievers)
            {
                // Enough to start listening?
                if (dataRecievers.Count == 0)
                {
                    // Make sure the timers are started
                    this.keepAliveTimer.Change(this.keepAlivePeriodMS, this.keepAlivePeriodMS);
                }

                // Record the new object
                dataRecievers.Add(dataSinkCallback, new ReceiverRecord(dataSinkCallback));
            }
        }

        /// <summary>
        /// Throws if the sink is null, if the plugin is not initialized, or if the sink is not
        /// registered. Otherwise it removes the sink and stops the timer when no sinks are left.
        /// </summary>
        public void UnregisterForSemsData(SemsComPluginTypes.ISemsDataSink dataSinkCallback)
        {
            trace.Trace("COM Plugin UnregisterForSemsData called for callback {0}", dataSinkCallback);

            if (dataSinkCallback == null)
            {
                throw new ArgumentNullException("dataSinkCallback");
            }
            if (this.publisher == null)
            {
                throw new InvalidOperationException("Not Initialized");
            }
            if (!this.dataRecievers.ContainsKey(dataSinkCallback))
            {
                throw new System.InvalidOperationException("Not Registered");
            }

            RemoveReceiver(dataSinkCallback);
        }
    }
}
