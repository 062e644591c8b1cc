namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Threading;
    using Obrotro.Euem.Sems.Library.Logging;
    using Obrotro.Euem.Sems.Library.Tracing;
    using Obrotro.ICA;

    /// <summary>
    /// Class for queuing method calls as named Method Calls and processing them in their own
    /// specific thread.
    /// 
    /// Note, this implements IDisposable for resource clean-up.
    /// </summary>
    internal class MethodCallProcessingQueue : IDisposable, IMethodCallProcessingQueue
    {
        #region Constants

        /// <summary>
        /// Tostring of the processing thread.
        /// </summary>
        public const String ThreadName = "Method Call Processing";

        /// <summary>
        /// The name of the registry entry that stores the configurable length limit of the SEMS method
        /// processing queue
        /// </summary>
        public const string SemsProcessingQueueLengthLimitKeyName = "SemsProcessingQueueLengthLimit";

        /// <summary>
        /// The length limit of the SEMS processing queue to use if the registry entry cannot be retrieved
        /// </summary>
        public const uint DefaultQueueLengthLimit = 1000;

        #endregion

        #region Private Members

        /// <summary>
        /// The queue of methods to be processed.
        /// </summary>
        private readonly Queue<MethodCallInfo> queueProcessing;

        /// <summary>
        /// Event which is used to indicate that the processing thread is running.
        /// </summary>
        private readonly ManualResetEvent eventThreadIsRunning;

        /// <summary>
        /// Event which indicates that the processing thread is waiting.
        /// </summary>
        private readonly ManualResetEvent eventThreadIsWaiting;

        /// <summary>
        /// Event which indicates the processing queue is empty
        /// </summary>
        private readonly ManualResetEvent eventQueueIsEmpty;

        /// <summary>
        /// Thread for processing the queue.
        /// </summary>
        private readonly Thread threadProcessing;

        /// <summary>
        /// The ISemsTrace instance to use for all calls to log trace output.
        /// </summary>
        private readonly ISemsTrace trace;

        /// <summary>
        /// SEMS log
        /// </summary>
        private readonly ISemsLog log;

        /// <summary>
        /// The registry access object
        /// </summary>
        private readonly ISemsRegistryAccessor registry;

        /// <summary>
        /// Flag indicating whether this instance has been disposed
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Flag indicating whether the processing queue is processing.
        /// </summary>
        private bool isStarted;

        /// <summary>
        /// Flag indicating whether we have logged that we have exceeded the processing queue limit since
        /// we were last below 90% of the lenght limit
        /// </summary>
        private bool haveLoggedQueueLengthExceed;

        /// <summary>
        /// The number of method calls discarded after the queue processing length exceeds tolerable limits
        /// </summary>
        private uint methodsDroppedDueToFullQueue;

        #endregion

        #region Public Properties

        /// <summary>
        /// Get whether the processing queue is started.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                return this.isStarted;
            }
        }

        /// <summary>
        /// The maximum number of messages that can be waiting to be processed before additional
        /// messages are simply dropped
        /// </summary>
        public readonly uint QueueLengthLimit = DefaultQueueLengthLimit;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="factory">Factory to use for object creation</param>
        internal MethodCallProcessingQueue(ISemsObjectFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            this.trace = factory.CreateISemsTrace();
            this.log = factory.SemsLog;
            this.registry = factory.RegistryAccess;

            // The empty event starts signalled because the queue starts with no items.
            this.queueProcessing = new Queue<MethodCallInfo>();
            this.eventThreadIsRunning = new ManualResetEvent(false);
            this.eventThreadIsWaiting = new ManualResetEvent(false);
            this.eventQueueIsEmpty = new ManualResetEvent(true);
            this.threadProcessing = new Thread(this.ThreadForQueueProcessing);
            this.threadProcessing.IsBackground = true;
            this.threadProcessing.Name = ThreadName;
            // The worker starts before the limit is read, so a call added during construction is
            // checked against the default limit of 1000.
            this.threadProcessing.Start();
            // Blocks until the worker has reached its first wait, so the thread is parked before
            // the constructor returns.
            this.eventThreadIsWaiting.WaitOne();

            // get queue length limit from Portica
            QueueLengthLimit = DefaultQueueLengthLimit;
            try
            {
                if (EUEMSettingsAccessors.Settings == null)
                {
                    // The shared settings are initialised only if no other code has already done
                    // so.
                    EUEMSettingsAccessors.Initialize(false);
                }
                // Any failure reading the setting, including a failed initialisation, is caught
                // below and the limit stays at the default.
                QueueLengthLimit = (uint)EUEMSettingsAccessors.Settings.SemsProcessingQueueLengthLimit;
                this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                    "SemsProcessingQueueLengthLimit policy retrieved: {0}",
                    QueueLengthLimit);
            }
            catch (Exception e)
            {
                this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                    "Error getting SemsProcessingQueueLengthLimit from Portica settings" + e.ToString());
            }
            // A configured limit of 0 would make every add drop a call, so 0 is replaced by the
            // default.
            if (QueueLengthLimit == 0)
            {
                QueueLengthLimit = DefaultQueueLengthLimit;
            }

            this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "MethodCallProcessingQueue successfully created using queue length limit of {0}.", QueueLengthLimit);
        }

        #endregion

        #region IMethodCallProcessingQueue implementation

        /// <summary>
        /// Queue method and its arguments for processing in queue.
        /// </summary>
        /// <param name="obj">Object to call method on</param>
        /// <param name="name">name of method to call</param>
        /// <param name="args">arguments to method call</param>
        public void AddMethod(object obj, String name, object[] args)
        {
            this.AssertDisposed();

            if (null == obj)
            {
                throw new ArgumentNullException("obj");
            }

            if (null == name)
            {
                // The exception reports the parameter name "method" even though the parameter
                // itself is called name.
                throw new ArgumentNullException("method");
            }

            MethodCallInfo info = new MethodCallInfo(obj, name, args);

            lock (this.queueProcessing)
            {
                int numberInQueue = this.queueProcessing.Count;
                // When the queue is full, the oldest call is dropped to make room, and the new
                // call is always enqueued. The length therefore never exceeds the limit by the
                // action of this method.
                if (numberInQueue >= QueueLengthLimit)
                {
                    this.methodsDroppedDueToFullQueue++;
                    MethodCallInfo methodCallDropped = this.queueProcessing.Dequeue();
                    this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                        "WARNING - {0} dropped as queue length exceeded tolerance limit of {1}.", methodCallDropped.ToString(),
                        this.QueueLengthLimit);
                    // The warning is written to the event log only once for each overflow episode.
                    // The worker clears the flag once the queue has drained to 90% of the limit.
                    if (!this.haveLoggedQueueLengthExceed)
                    {
                        this.haveLoggedQueueLengthExceed = true;
                        this.log.LogWarning(LogId.MethodProcessingQueueLengthLimitExceeded, QueueLengthLimit);
                    }
                }
                this.queueProcessing.Enqueue(info);
                // The empty event is reset inside the lock, so a waiter cannot see the queue as
                // empty while this call is pending.
                this.eventQueueIsEmpty.Reset();

                // Use 'set' and 'reset' to ensure that the thread is running only when there
                // is something to process.
                this.SetThreadIsRunningEventToCorrectState();
            }

            // The count is read outside the lock, so another thread may already have changed it by
            // the time it is logged.
            this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "AddMethod called (queue length is now {0} items) for {1}.", this.queueProcessing.Count, info.ToString());
        }

        /// <summary>
        /// Number of items waiting to be processed in the queue
        /// </summary>
        public int QueueLength
        {
            get
            {
                return this.queueProcessing.Count;
            }
        }

        /// <summary>
        /// Start the queue processing thread waiting for messages to process.
        /// </summary>
        public void Start()
        {
            this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated, "Start called.");

            // Calls may be queued before Start. Starting releases the worker at once if the queue
            // already holds items.
            this.isStarted = true;
            this.SetThreadIsRunningEventToCorrectState();
        }

        /// <summary>
        /// Stop the queue processing thread waiting for messages to process.
        /// </summary>
        public void Stop()
        {
            this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated, "Stop called.");

            // Stop only holds the worker back from taking the next call. Queued items stay in the
            // queue, and a call already running is not interrupted.
            this.isStarted = false;
            this.SetThreadIsRunningEventToCorrectState();
        }

        /// <summary>
        /// Property to access the wait handle that will be signalled when the queue is empty
        /// </summary>
        public WaitHandle EmptyQueueWaitHandle
        {
            get { return this.eventQueueIsEmpty; }
        }

        /// <summary>
        /// Property to access the wait handle that will be signalled when the processing thread has entered a wait
        /// state, waiting for messages to arrive in the queue
        /// </summary>
        public WaitHandle ThreadWaitingWaitHandle
        {
            get { return this.eventThreadIsWaiting; }
        }

        /// <summary>
        /// Method to test whether the processing thread has entered a wait state, waiting for
        /// items to be placed in the queue.
        /// </summary>
        /// <returns>Whether thread is suspended</returns>
        public bool IsThreadSuspended()
        {
            // This is true whenever the worker is in any wait, sleep or join state, not only the
            // wait for queue items.
            if ((this.threadProcessing.ThreadState & ThreadState.WaitSleepJoin) == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The total number of method calls discarded after the queue processing length exceeds
        /// the queue length limit
        /// </summary>
        public uint MethodsDroppedDueToQueueLengthLimit
        {
            get { return this.methodsDroppedDueToFullQueue; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Throws if this instance has been disposed
        /// </summary>
        private void AssertDisposed()
        {
            if (this.isDisposed)
            {
                // ToString is the default object ToString here, so the message holds the type
                // name.
                throw new ObjectDisposedException(ToString());
            }
        }

        /// <summary>
        /// Method for queue processing thread.
        /// </summary>
        private void ThreadForQueueProcessing()
        {
            while (!this.isDisposed)
            {
                this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                    "Entering wait processing trigger set to '{1}' with start '{0}'.", this.isStarted, this.eventThreadIsRunning.ToString());

                // Atomic signal and wait.
                WaitHandle.SignalAndWait(this.eventThreadIsWaiting, this.eventThreadIsRunning);

                this.eventThreadIsWaiting.Reset();

                // Dispose sets the running event to wake the worker, so the worker re-checks the
                // flag here rather than dequeuing from an empty queue.
                if (!this.isDisposed)
                {
                    MethodCallInfo callInfo;

                    // Remove the message to process from the queue, but only do this atomically
                    lock (this.queueProcessing)
                    {
                        // The running event is set only while started and the queue is non-empty,
                        // so the queue holds at least one item at this point. After dequeuing, the
                        // event is re-evaluated so the worker parks once the queue is empty.
                        callInfo = this.queueProcessing.Dequeue();
                        this.SetThreadIsRunningEventToCorrectState();
                    }

                    try
                    {
                        this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                            "Calling {0}.", callInfo.ToString());

                        Type type = callInfo.Obj.GetType();
                        // Only public instance methods are matched, by name and argument types. A
                        // binding failure such as MissingMethodException is not a
                        // TargetInvocationException, so it is traced by its own handler below.
                        type.InvokeMember(callInfo.MethodName,
                                          BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                                          null,
                                          callInfo.Obj,
                                          callInfo.Args,
                                          CultureInfo.CurrentCulture);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // An exception thrown by the invoked method is traced and dropped, so one
                        // failing call does not stop the processing of the rest.
                        this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                            "{0} has resulted in exception:\n{1}.", callInfo.ToString(), ex.InnerException.ToString());
                    }
                    catch (MissingMethodException ex)
                    {
                        // A call that matches no public instance method is traced and dropped.
                        this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                            "{0} has resulted in exception:\n{1}.", callInfo.ToString(), ex.ToString());
                    }

                    lock (this.queueProcessing)
                    {
                        uint queueLength = (uint)this.queueProcessing.Count;

                        this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                            "Queue length is now {0} items long.", queueLength);

                        if (queueLength == 0)
                        {
                            // The empty event is signalled only after the last call has finished
                            // running, not merely when it was dequeued.
                            this.eventQueueIsEmpty.Set();
                        }
                        else if (this.haveLoggedQueueLengthExceed && (queueLength <= QueueLengthLimit * 0.9))
                        {
                            // we've had the queue length go over QueueLengthLimit and weSHOULD have logged that,
                            // we've logged the exceed, and we have logged being back below the limit, so log
                            // we are back below the limit. Hysterisis is to stop us from having oscillated around
                            // the limit sending multiple ok/not-ok messages
                            this.haveLoggedQueueLengthExceed = false;
                            this.log.LogWarning(LogId.MethodProcessingQueueLengthLimitRecovered);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method to change the event signal for whether the processing thread is required for when the queue is
        /// not empty.
        /// </summary>
        private void SetThreadIsRunningEventToCorrectState()
        {
            lock (this.queueProcessing)
            {
                if (this.isStarted && this.QueueLength > 0)
                {
                    this.eventThreadIsRunning.Set(); // Do work!
                }
                else
                {
                    this.eventThreadIsRunning.Reset(); // Wait not doing anything!
                }
            }
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Dispose Method for clean up of all resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method for clean up of all resources.
        /// </summary>
        /// <param name="isDisposing">flag indicate whether to clean up resources.</param>
        protected virtual void Dispose(bool isDisposing)
        {
            if (this.isDisposed)
            {
                this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                    "Ignoring repeated dispose of MethodCallProcessingQueue.");
                return;
            }
            this.trace.WriteLine(SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "Disposing MethodCallProcessingQueue.");
            // The flag is set before the worker is woken, so the worker exits its loop instead of
            // processing more calls.
            this.isDisposed = true;

            this.eventThreadIsRunning.Set(); // break out of wait.
            // Signalling the empty event releases any caller waiting for the queue to drain.
            this.eventQueueIsEmpty.Set();
            // The worker is joined before the handles are closed, so it never waits on a closed
            // handle. If disposal runs on the worker thread itself, this join never returns.
            this.threadProcessing.Join();
            this.eventThreadIsRunning.Close();
            // Calls still queued at disposal are discarded without being run.
            this.queueProcessing.Clear();
            this.eventQueueIsEmpty.Close();
            this.eventThreadIsWaiting.Close();
        }

        #endregion
    }
}
