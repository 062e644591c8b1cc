using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Utils
{
    class CtxThreadPool
    {
        /// <summary>
        /// Manually control the thread in the pool.  Provide methods to adjust max/min, queue workitem, implement workitem callback, and shutdown.
        /// This is used in place of .NET thread pool when client want to explicit control the max/min of the thread pool.
        /// </summary>
        class CtxThread
        {
            public delegate void WorkItemCompletedCallback(object context);

            private Thread m_thread;
            private AutoResetEvent m_workItemEvent;
            private AutoResetEvent m_shutdownEvent;
            private AutoResetEvent m_shutdownCompleteEvent;

            private WaitCallback m_execute;
            private Object m_parameter;

            private WorkItemCompletedCallback m_workItemCompleteCallback;
            private Object m_workItemCompleteContext;

            public CtxThread()
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

                m_workItemEvent = new AutoResetEvent(false);

                m_workItemCompleteCallback = null;
                m_workItemCompleteContext = null;

                m_shutdownEvent = new AutoResetEvent(false);
                m_shutdownCompleteEvent = new AutoResetEvent(false);

                m_execute = null;
                m_parameter = null;

                // The worker starts at once and waits on its events. It is a foreground thread, so
                // it keeps the process alive until it is shut down.
                m_thread = new Thread(ThreadMain);
                m_thread.Start();

                ft.Exit();
            }

            /// <summary>
            /// Register callback method for work item complete.
            /// </summary>
            /// <param name="callback">Callback method.</param>
            /// <param name="callbackContext">Callback parameter.</param>
            public void RegisterWorkItemCompletedCallback(WorkItemCompletedCallback callback, object callbackContext)
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

                m_workItemCompleteCallback = callback;
                m_workItemCompleteContext = callbackContext;

                ft.Exit();
            }

            /// <summary>
            /// Event for thread shutdown complete.  Thread should set this event on exit.
            /// </summary>
            public AutoResetEvent ShutdownComplete
            {
                get { return m_shutdownCompleteEvent; }
            }

            /// <summary>
            /// Thread ID.
            /// </summary>
            public int ThreadId
            {
                get { return m_thread.ManagedThreadId; }
            }

            /// <summary>
            /// Signal thread to shutdown.
            /// </summary>
            public void Shutdown()
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
                
                m_shutdownEvent.Set();

                ft.Exit();
            }

            /// <summary>
            /// Thread main loop.  See ExceuteWorkItem for working detail.  See Shutdown for thread shutdown detail. 
            /// </summary>
            /// <param name="eventArg">Generic argument for thread start.</param>
            private void ThreadMain(Object eventArg)
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

                //Thread has started and is now idle.  Wait for any event.
                WaitHandle[] events = new WaitHandle[2];
                events[0] = m_workItemEvent;
                events[1] = m_shutdownEvent;

                bool shutdown = false;
                while (!shutdown)
                {
                    // WaitAny returns the lowest signalled index, so pending work is taken before
                    // a shutdown request that is signalled at the same moment.
                    int eventIndex = WaitHandle.WaitAny(events);
                    switch (eventIndex)
                    {
                        case 0:
                            // Reached if the event is set before any work item has been assigned.
                            // The completion callback still runs so the owner marks the thread
                            // Idle again.
                            if (m_execute == null)
                            {
                                ft.Log(FunctionTraceLevel.Error, "WorkItem not set");

                                //Thread is currently idle.  Signaling complete workitem callback to set state to idle.
                                if (m_workItemCompleteCallback != null)
                                {
                                    m_workItemCompleteCallback(m_workItemCompleteContext);
                                }
                                break;
                            }

                            // Exceptions from the work item are caught and logged so this worker
                            // thread keeps running and still reports completion.
                            try
                            {
                                m_execute(m_parameter);
                            }
                            catch (Exception ex)
                            {
                                ft.Log(FunctionTraceLevel.Error, "WorkItem threw an exception: {0}", ex);
                            }

                            //Thread is currently idle.  Signaling complete workitem callback to set state to idle.
                            if (m_workItemCompleteCallback != null)
                            {
                                m_workItemCompleteCallback(m_workItemCompleteContext);
                            }
                            break;

                        case 1:
                            ft.Log("Thread shutdown requested.");
                            shutdown = true;
                            break;

                        default:
                            ft.Log(FunctionTraceLevel.Error, "Unknown wait event triggered. WaitIndex = {0}", eventIndex);
                            break;
                    }
                }

                //Here we are requesting thread shutdown.  Setting the thread shutdown complete event so that owner thread knows we have stopped.
                //Owner thread should ensure all worker thread has shutdown before it is allow to complete shutdown.
                m_shutdownCompleteEvent.Set();

                ft.Exit();
            }

            /// <summary>
            /// Signal worker to work on the workitem.
            /// </summary>
            /// <param name="execute">Workitem to execute.</param>
            /// <param name="parameter">Workitem parameter.</param>
            public void ExecuteWorkItem(WaitCallback execute, Object parameter)
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
                
                // The delegate and parameter are plain fields written before the event is set. A
                // second call before the worker reads them overwrites the first item, because the
                // AutoResetEvent does not count.
                m_execute = execute;
                m_parameter = parameter;
                m_workItemEvent.Set();

                ft.Exit();
            }
        }

        class CtxWorkItem
        {
            public WaitCallback ExecuteMethod;
            public Object Parameter;
        }

        enum ThreadState
        {
            Idle = 0,
            Busy = 1
        }

        class CtxPoolThread
        {
            public CtxThread CtxThread;
            public int ThreadState;
        }

        /// <summary>Maximum pending queue size</summary>
        private const int c_maxPendingWorkItemLimit = 5000;

        /// <summary>Default max thread value</summary>
        private const int c_defaultMaxThreads = 60;

        /// <summary>Default min thread value</summary>
        private const int c_defaultMinThreads = 5;

        /// <summary>Timer interval to calculate moving average.</summary>
        private const int c_movingAveragePeriodInSec = 5;

        /// <summary>Timer interval to calculate moving average.</summary>
        private const int c_movingAveragePeriodMillisec = c_movingAveragePeriodInSec * 1000;

        /// <summary>Moving average scale factor.</summary>
        private const int c_movingAverageWeightPeriodInMin = 15;

        /// <summary>Thread Shutdown wait time</summary>
        private const int c_shutdownTimeout = 10000;

        /// <summary>Max thread count.  Thread count can fluctuate between min/max thread count depend on moving average.</summary>
        int m_maxThreads;

        /// <summary>Min thread count.  This thread count is always running idle to take on any workitem at the moment it is queue.</summary>
        int m_minThreads;

        /// <summary>Workitem queue.  This queue is always processed first.</summary>
        Queue<CtxWorkItem> m_workItemQueue;

        /// <summary>Backlog queue.  This queue is processed only if there are no pending and idle thread.</summary>
        Queue<CtxWorkItem> m_backlog;

        /// <summary>Worker item counter</summary>
        Semaphore m_workItemSemaphore;

        /// <summary>Thread pool.  This pool can fluctuate between min/max thread count.</summary>
        List<CtxPoolThread> m_threads;

        /// <summary>Thread pool manager.</summary>
        Thread m_managementThread;

        /// <summary>Thread pool manager shutdown event.</summary>
        AutoResetEvent m_shutdownEvent;

        /// <summary>Thread pool manager shutdown complete event.</summary>
        AutoResetEvent m_shutdownEventComplete;
        
        /// <summary>Min/Max thread change event.</summary>
        AutoResetEvent m_threadCountChangeEvent;

        /// <summary>Timer to calculate moving average.</summary>
        Timer m_movingAverageTimer;

        ///<summary>Moving average</summary>
        double m_previousMovingAverage;

        ///<summary>Moving average expotential coffecient</summary>
        double m_expCoffMovingAverage;

        /// <summary>Counter for busy threads</summary>
        long m_busyThreadCount;

        public CtxThreadPool()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            
            //Initialize members.
            m_maxThreads = c_defaultMaxThreads;
            m_minThreads = c_defaultMinThreads;
            m_shutdownEvent = new AutoResetEvent(false);
            m_shutdownEventComplete = new AutoResetEvent(false);
            m_threadCountChangeEvent = new AutoResetEvent(false);
            m_workItemQueue = new Queue<CtxWorkItem>();
            m_backlog = new Queue<CtxWorkItem>();
            // Each queued item releases the semaphore once. Queuing more than 5000 items that the
            // manager has not yet taken makes Release throw SemaphoreFullException.
            m_workItemSemaphore = new Semaphore(0, c_maxPendingWorkItemLimit);
            m_threads = new List<CtxPoolThread>();
            m_busyThreadCount = 0;

            //This event is required to notify us when thread pool manager has been initialized.
            AutoResetEvent threadInitEvent = new AutoResetEvent(false);

            //Thead pool manager.
            //This thread stay alive for the duration of the portica instance.  This thread is responsible for
            //maintaining the min/max threads and monitoring idle/busy thread and adjusting the count accordingly.
            //Initial min threads is started. 
            m_managementThread = new Thread(ThreadMain);
            m_managementThread.Start(threadInitEvent);

            // Blocks until the manager has created the minimum number of workers, so the pool is
            // usable when the constructor returns.
            threadInitEvent.WaitOne();

            m_previousMovingAverage = m_busyThreadCount;
            // -1 marks the coefficient as not yet computed; the first timer tick computes it.
            m_expCoffMovingAverage = -1.0;

            //The following timer logic will monitor the "busy" thread count and adjust the thread pool accordingly as described below.
            //The moving average value will allow us to reduce the number of threads when usage goes down.  And it will allow us to
            //rebalance the pool when usage steadly goes up.  One way to think of it is leaky bucket mechanism where the count will arrive at 
            //the average over the time period c_movingAveragePeriodInSec.

            m_movingAverageTimer = new Timer(CalculateMovingAverage, null, c_movingAveragePeriodMillisec, c_movingAveragePeriodMillisec);

            ft.Exit();
        }

        /// <summary>
        /// Public method.  Return max thread count.
        /// </summary>
        /// <returns></returns>
        public int GetMaxThreads()
        {
            return m_maxThreads;
        }

        /// <summary>
        /// Public method.  Return min thread count.
        /// </summary>
        /// <returns></returns>
        public int GetMinThreads()
        {
            return m_minThreads;
        }

        /// <summary>
        /// Public method.  Set max thread to the new value.  If new value if lower than current max threads, then excess number of threads will be 
        /// terminate when thread become idle.
        /// </summary>
        /// <param name="maxWorkerThread">New max thread.  This value can't be lower than min thread.</param>
        /// <returns>true: max thread set successful.  false:  operation fail.</returns>
        public bool SetMaxThreads(int maxWorkerThread)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            
            // Compared against the current minimum only. The value takes effect when the manager
            // runs AdjustMinMaxThreadCount, which removes threads from the end of the list whether
            // or not they are busy.
            if (maxWorkerThread < m_minThreads)
            {
                ft.Log("You can't set Max threads lower than minimum.");
                return false;
            }
            m_maxThreads = maxWorkerThread;

            //Signal management thread that min/max has changed.
            m_threadCountChangeEvent.Set();
            
            ft.Exit("maxWorkerThread set to {0}", m_maxThreads);
            return true;
        }

        /// <summary>
        /// Public method.  Set min thread to the new value.  If new value if higher than current min threads, then thread pool will be
        /// adjusted immediately to incorporate the new min thread settings.
        /// </summary>
        /// <param name="minWorkerThread">New min thread.  This value can't be higher than max thread.</param>
        /// <returns>true: min thread set successful.  false:  operation fail.</returns>
        public bool SetMinThreads(int minWorkerThread)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            
            // A lower minimum does not remove threads here; surplus idle threads are retired later
            // by the moving-average timer.
            if (minWorkerThread > m_maxThreads)
            {
                ft.Log("You can't set min threads greater than maximum.");
                return false;
            }
            m_minThreads = minWorkerThread;

            //Signal management thread that min/max has changed.
            m_threadCountChangeEvent.Set();

            ft.Exit("minWorkerThread set to {0}", m_minThreads);
            return true;
        }

        /// <summary>
        /// Public method.  Queue an item for thread pool to dispatch as a worker thread work item.  This method is accepting a worker 
        /// delegate method.
        /// </summary>
        /// <param name="workItem">Method to execute in a work thread.</param>
        /// <returns>true: Queue successful.  false:  Queue fail.</returns>
        public bool QueueUserWorkItem(WaitCallback workItem)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            CtxWorkItem item = new CtxWorkItem();
            item.ExecuteMethod = workItem;

            // The queue is shared with the manager thread, which dequeues under the same lock.
            lock (m_workItemQueue)
            {
                m_workItemQueue.Enqueue(item);
            }

            //Release the semaphore so that we are signalling management thread that work item is available.
            m_workItemSemaphore.Release();

            ft.Exit();
            return true;
        }

        /// <summary>
        /// Public method.  Queue an item for thread pool to dispatch as a worker thread work item.  This method is accepting a worker 
        /// delegate method.
        /// </summary>
        /// <param name="workItem">Method to execute in a work thread.</param>
        /// <param name="state">Parameter to the work item.</param>
        /// <returns>true: Queue successful.  false:  Queue fail.</returns>
        public bool QueueUserWorkItem(WaitCallback workItem, Object state)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            CtxWorkItem item = new CtxWorkItem();
            item.ExecuteMethod = workItem;
            item.Parameter = state;

            lock (m_workItemQueue)
            {
                m_workItemQueue.Enqueue(item);
            }

            //Release the semaphore so that we are signalling management thread that work item is available.
            m_workItemSemaphore.Release();

            ft.Exit();
            return true;
        }

        /// <summary>
        /// Public method.  Shutdown all thread and wait for thread to complete. If thread is stuck, the shutdown will wait no more than
        /// c_ShutdownTimeout.  Shutdown will also stop moving average timer so that thread count will not be affected.
        /// </summary>
        public void Shutdown()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            //Signal managment thread to shutdown and wait for thread completion.
            m_shutdownEvent.Set();
            // Waits at most 10 seconds. After a timeout, shutdown may still be in progress when
            // this returns.
            m_shutdownEventComplete.WaitOne(c_shutdownTimeout);

            ft.Exit();
        }

        /// <summary>
        /// Work item complete callback method.  When work thread complete a work item and become idle, this method is called.
        /// See CtxThread.RegiaterWorkItemCompleteCallback and ex use.
        /// </summary>
        /// <param name="context"></param>
        private void WorkItemComplete(object context)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            CtxPoolThread thread = (CtxPoolThread)context;
            CtxWorkItem workItem = null;

            lock (m_backlog)
            {
                //Check if backlog has pending item.  If yes, keep thread busy by re-queueing workitem.
                if (m_backlog.Count > 0)
                {
                    workItem = m_backlog.Dequeue();
                }
                else
                {
                    Interlocked.Exchange(ref thread.ThreadState, (int)ThreadState.Idle);
                }
            }

            // Taking a backlog item keeps this thread Busy and leaves the busy count unchanged, so
            // backlog items never pass through the dispatcher.
            if (workItem != null)
            {
                //Re-queue workitem from the backlog.
                ft.Log("Backlog found. Queue workitem");
                thread.CtxThread.ExecuteWorkItem(workItem.ExecuteMethod, workItem.Parameter);

            }
            else
            {
                //No work item found in backlog.  Mark thread as idle and allow management thread to retire thread.
                ft.Log("Thread workitem completed.  Now idle");
                // The state is set back to Idle before the busy count is decremented. This
                // callback runs on the worker thread, while the dispatcher reads ThreadState under
                // the m_threads lock.
                Interlocked.Decrement(ref m_busyThreadCount);
            }

            ft.Exit();
        }

        /// <summary>
        /// Create CtxThread instance.  Thread is automatically started by CtxThread.
        /// </summary>
        /// <returns>CtxPoolThread instance.  Contains the new CtxThread instance and ThreadState marker.</returns>
        private CtxPoolThread CreatePoolThread()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            CtxPoolThread poolThread = new CtxPoolThread();
            poolThread.CtxThread = new CtxThread();
            poolThread.ThreadState = (int)ThreadState.Idle;

            // The pool thread itself is the callback context, so the completion callback knows
            // which entry to mark Idle.
            poolThread.CtxThread.RegisterWorkItemCompletedCallback(WorkItemComplete, poolThread);

            ft.Exit();

            return poolThread;
        }

        /// <summary>
        /// This method should NOT execute in a thread pool thread since we have direct dependency to the managing thread.
        /// </summary>
        /// <param name="parameter">Signaling event. Simple signalling due to thread start is required.</param>
        private void ThreadMain(Object parameter)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            AutoResetEvent threadStartEvent = (AutoResetEvent)parameter;

            //Start minimum idle threads.
            for (int i = 0; i < m_minThreads; i++)
            {
                CtxPoolThread poolThread = CreatePoolThread();
                m_threads.Add(poolThread);
            }

            threadStartEvent.Set();

            //The management threads will sit idle until either workitem arrives, min/max thread value have changed, or shutdown has been requested.
            //For workitem situation, managment thread will dispatch accordingly.  See DispatchWorkitem.
            //For min/max changed situation, managment thread will create more/retire threads accordingly.  See AdjustMinMaxThreadCount.
            //For shutdown situation, managment thread will stop all thread and set shutdown event.
            WaitHandle[] events = new WaitHandle[3];
            events[0] = m_workItemSemaphore;
            events[1] = m_threadCountChangeEvent;
            events[2] = m_shutdownEvent;

            bool exit = false;
            while (!exit)
            {
                int eventIndex = WaitHandle.WaitAny(events);
                switch(eventIndex)
                {
                    case 0:
                        DispatchWorkitem();
                        break;

                    case 1:
                        AdjustMinMaxThreadCount();
                        break;

                    case 2:
                        exit = true;
                        break;
                }
            }

            //Stop monitoring moving average thread.
            ft.Log("Stop moving average timer.");
            // The timer is stopped first so it cannot change the thread list while workers are
            // shut down.
            m_movingAverageTimer.Dispose();

            //Check pool thread and shutdown one by one when idle.  Create array to aggregate complete events in order to WaitAll.
            lock (m_threads)
            {
                int threadCount = m_threads.Count;
                if (threadCount > 0)
                {
                    WaitHandle[] waitHandles = new WaitHandle[threadCount];
                    for (int i = 0; i < threadCount; i++)
                    {
                        m_threads[i].CtxThread.Shutdown();
                        waitHandles[i] = m_threads[i].CtxThread.ShutdownComplete;
                    }

                    ft.Log("Wait for all thread to shutdown.");
                    // Workers still running an item stop only after that item ends; after 10
                    // seconds the list is cleared anyway.
                    Stopwatch shutdownTimer = Stopwatch.StartNew();
                    foreach (WaitHandle waitHandle in waitHandles)
                    {
                        waitHandle.WaitOne(Math.Max(0, c_shutdownTimeout - (int)shutdownTimer.ElapsedMilliseconds));
                    }
                    ft.Log("Thread shutdown complete.");
                }

                //Clean up pool thread list.
                ft.Log("Clear thread list.");
                m_threads.Clear();
            }

            //Remove thread count as zero so that caller can continue thread shutdown and release.
            m_shutdownEventComplete.Set();

            ft.Exit();
        }

        /// <summary>
        /// Timer callback to calculate moving average.  Adjust the threads as necessary.
        /// </summary>
        /// <param name="parameter">Timer callback parameter.  Not used.</param>
        private void CalculateMovingAverage(Object parameter)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            //Get the thread count and busy thread count.
            int threadCount = 0;
            long busyThreadCount = 0;
            lock (m_threads)
            {
                threadCount = m_threads.Count;
                busyThreadCount = Interlocked.Read(ref m_busyThreadCount);
            }
            ft.Log("TotalThreadCount = {0}", threadCount);
            ft.Log("BusyThreadCount = {0}", busyThreadCount);

            //Calculate moving average.  To avoid doubles for incremental value, we use 60 seconds for scale factor so that we get an integer
            //thread count for moving average result.
            if (m_expCoffMovingAverage == -1.0)
            {
                //Calculate the Exponential coffecient
                m_expCoffMovingAverage = Math.Exp(-1.0 * c_movingAveragePeriodInSec / (c_movingAverageWeightPeriodInMin * 60));
                ft.Log("expCoff = {0}", m_expCoffMovingAverage);
            }
            ft.Log("prevAverage = {0}", m_previousMovingAverage);
            // Exponential smoothing: with a 5 second tick and a 15 minute weight period the
            // coefficient is exp(-5/900), about 0.9945, so each tick moves the average only about
            // 0.55% of the way toward the current busy count.
            double movingAverage = (1 - m_expCoffMovingAverage) * busyThreadCount + m_expCoffMovingAverage * m_previousMovingAverage;
            m_previousMovingAverage = movingAverage;
            ft.Log("Moving average = {0}", movingAverage);
            int roundedMoving = (int)Math.Round(movingAverage, 0);
            ft.Log("Rounded Moving average = {0}", roundedMoving);

            //Check if moving average indicate that we need to remove some idle threads from the pool.
            //We don't try to reduce work threads if average class in between total thread count and busy thread count since client
            //will frequently start new tasks and the reducing thread count will negate the thread creation process.
            if (roundedMoving < threadCount && roundedMoving > busyThreadCount)
            {
                ft.Log("Moving average is lower than thread count and larger than busy thread count.");
                int shutdownCount = threadCount - roundedMoving;
                lock (m_threads)
                {
                    int count = 0;
                    int idleThreadCount = m_threads.Count;
                    // The retire count is capped so the pool never drops below the minimum. If the
                    // pool is already at or under the minimum, the count becomes zero or negative
                    // and nothing is retired.
                    if ((idleThreadCount - shutdownCount) < m_minThreads)
                    {
                        ft.Log("Shutdown count is attempting to shutdown more threads than min thread count.  Re-adjust.");
                        shutdownCount = idleThreadCount - m_minThreads;
                    }

                    List<CtxPoolThread> newThreadList = new List<CtxPoolThread>();
                    for (int i = 0; i < idleThreadCount; i++)
                    {
                        // Only threads marked Idle are shut down, so fewer than shutdownCount may
                        // go if too few are idle; every thread not shut down is kept in the new
                        // list.
                        if (count < shutdownCount && m_threads[i].ThreadState == (int)ThreadState.Idle)
                        {
                            ft.Log("Shutting down idle thread.");
                            m_threads[i].CtxThread.Shutdown();
                            count++;
                        }
                        else
                        {
                            newThreadList.Add(m_threads[i]);
                        }
                    }

                    // If every thread was shut down, the new list is empty and the old list is
                    // left in place, so shut-down entries remain in m_threads.
                    if (newThreadList.Count > 0)
                    {
                        m_threads.Clear();
                        m_threads.AddRange(newThreadList);
                    }
                }
            }

        
            ft.Exit();
        }

        /// <summary>
        /// Search for idle threads and dispatch the workitem to idle thread.  If no idle thread are found, create a new thread and dispatch
        /// to that thread.  Otherwise, queue the workitem in backlog.
        /// </summary>
        private void DispatchWorkitem()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            //We need to dequeue workitem prior to taking the lock.  Otherwise interlock counter will deadlock.
            CtxWorkItem workItem = null;

            lock (m_workItemQueue)
            {
                // A semaphore count can arrive with the queue already empty, so an empty queue is
                // treated as nothing to do.
                if (m_workItemQueue.Count > 0)
                {
                    workItem = m_workItemQueue.Dequeue();
                }
                else
                {
                    ft.Log("Workitem queue is empty.");
                }
            }

            if (workItem == null)
            {
                ft.Log("No workitem found.");
                return;
            }

            //Search for idle thread and dispatch work item.
            bool queueWorkItem = DispatchToIdleThread(workItem, ft);

            if (!queueWorkItem)
            {
                //Still have not found queueable thread.  Check if we could create new thread and queue it.
                lock (m_threads)
                {
                    // Growth is bounded by m_maxThreads. The lock is taken again after the idle
                    // search, so another thread may change the count in between.
                    if (m_threads.Count < m_maxThreads)
                    {
                        ft.Log("Create new thread and Queue workitem.");
                        CtxPoolThread poolThread = CreatePoolThread();
                        // Marked Busy before the thread is published in the list, so another
                        // dispatch cannot pick it as idle.
                        poolThread.ThreadState = (int)ThreadState.Busy;
                        m_threads.Add(poolThread);
                        poolThread.CtxThread.ExecuteWorkItem(workItem.ExecuteMethod, workItem.Parameter);
                        m_previousMovingAverage = Math.Max(Interlocked.Increment(ref m_busyThreadCount), m_previousMovingAverage);
                        queueWorkItem = true;
                    }
                }
            }

            if (!queueWorkItem)
            {
                //Unable to queue workitem to  an idle thread.  Queue this workitem to backlog so that it can be processed later.
                ft.Log("No idle thread and max thread reached.  Queue to backlog.");
                lock (m_backlog)
                {
                    // A worker may have gone idle since the search above; it sets Idle only under
                    // m_backlog, so this second search cannot miss one. Backlog items are drained
                    // only by workers finishing an item, in WorkItemComplete.
                    if (!DispatchToIdleThread(workItem, ft))
                    {
                        m_backlog.Enqueue(workItem);
                    }
                }
            }
 
            ft.Exit();
        }

        /// <summary>
        /// Hands the work item to the first idle thread, marking it Busy; false when none is idle.
        /// </summary>
        private bool DispatchToIdleThread(CtxWorkItem workItem, FunctionTrace ft)
        {
            lock (m_threads)
            {
                foreach (CtxPoolThread poolThread in m_threads)
                {
                    //Check for idle thread condition.
                    if (poolThread.ThreadState == (int)ThreadState.Idle)
                    {
                        ft.Log("Found idle thread.  Queue workitem.");
                        Interlocked.Exchange(ref poolThread.ThreadState, (int)ThreadState.Busy);
                        poolThread.CtxThread.ExecuteWorkItem(workItem.ExecuteMethod, workItem.Parameter);
                        // The running average is raised to at least the new busy count at once, so
                        // a burst of work is never under-counted until the next timer tick; only
                        // the timer lets it decay.
                        m_previousMovingAverage = Math.Max(Interlocked.Increment(ref m_busyThreadCount), m_previousMovingAverage);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Create or remove threads based on max/min value.  Threads are created as idle status.
        /// </summary>
        private void AdjustMinMaxThreadCount()
        {
            lock (m_threads)
            {
                int threadCount = m_threads.Count;
                if (threadCount > m_maxThreads)
                {
                    //Remove threads from the pool.
                    for (int i = threadCount; i > m_maxThreads; i--)
                    {
                        m_threads[i - 1].CtxThread.Shutdown();
                        m_threads.RemoveAt(i - 1);
                    }
                }
                else if (threadCount < m_minThreads)
                {
                    //Create threads and add to the pool.
                    for (int i = threadCount; i < m_minThreads; i++)
                    {
                        CtxPoolThread poolThread = CreatePoolThread();
                        m_threads.Add(poolThread);
                    }
                }                
            }
        }
    }
}
