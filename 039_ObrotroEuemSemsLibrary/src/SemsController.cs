/*
 * Controls the running state of the service. Construction opens a named Windows event with its own
 * access list. Start loads plugins on a new thread and, if at least one loads, creates and
 * initializes the COM instance, sets the event and marks the controller started; the outcome goes
 * to the caller's callback. Stop and Dispose undo this through InternalStop, which resets the
 * event, unloads plugins, terminates the COM instance and clears the started flag. The event lives
 * in the Global namespace, so other processes that hold Synchronize rights can observe the running
 * state.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    public class SemsController : IDisposable
    {
        /// <summary>
        /// To avoid potential deadlock, only call StartCompletedCallback on a new thread.
        /// </summary>
        /// <param name="success"></param>
        public delegate void StartCompletedCallback(bool success);

        /// <summary>
        /// The Global\ prefix puts the event in the machine-wide kernel namespace, so it is shared
        /// across sessions; openEvent opens it under this name.
        /// </summary>
        internal const string RunningEventName = @"Global\OBROTRO_EuemSemsServiceRunning";

        /// <summary>
        /// Set when a start succeeds and reset by InternalStop; closed by InternalDispose.
        /// </summary>
        private readonly EventWaitHandle semsRunningEvent;
        private readonly ISemsObjectFactory objectFactory;
        private readonly ISemsTrace trace;
        /// <summary>
        /// Created only after at least one plugin has loaded, and null until then; InternalStop
        /// checks for null before calling Terminate.
        /// </summary>
        private ISemsComInstance comInstance;
        /// <summary>
        /// True only after the COM instance has initialized and the event has been set; while it is
        /// false, InternalStop(true) does nothing.
        /// </summary>
        private bool started;
        /// <summary>
        /// Lets Dispose(bool) run its work once; a second call returns at once.
        /// </summary>
        private bool disposed;

        public SemsController(ISemsObjectFactory objectFactory, INamedEventSupport namedEventSupport)
        {
            // Any failure in this block closes the event if it was opened and then rethrows. If
            // the factory check fails, trace is still null, so that failure is not traced.
            try
            {
                if (objectFactory == null)
                {
                    throw new ArgumentNullException("objectFactory", "Object factory was null");
                }
                if (namedEventSupport == null)
                {
                    throw new ArgumentNullException("namedEventSupport", "Event support was null");
                }

                this.objectFactory = objectFactory;
                // trace is assigned before openEvent, so a failure while opening the event can
                // still be traced in the catch.
                trace = this.objectFactory.CreateISemsTrace();

                semsRunningEvent = openEvent(namedEventSupport);
                trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Successfully constructed.");
            }
            catch(Exception ex)
            {
                if (trace != null)
                {
                    trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Failed to construct SemsController : {0}", ex);
                }
                InternalDispose();
                throw;
            }
        }

        /// <summary>
        /// Returns at once. The outcome arrives only through completedCallback, which runs on the
        /// new thread and is called with false on failure.
        /// </summary>
        public void Start(StartCompletedCallback completedCallback)
        {
            Thread t = new Thread(StartThread);
            t.Start(completedCallback);
        }

      
        /// <summary>
        /// arg is the StartCompletedCallback passed to Thread.Start by Start.
        /// </summary>
        private void StartThread(Object arg)
        {
            StartCompletedCallback completedCallback = (StartCompletedCallback)arg;

            // Because this method cannot throw exceptions we catch anything thrown to make sure something is logged.
            try
            {
                trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Starting.");

                // ClearSuppression() in SemsController.Start() is to avoid legitimate messages to be suppressed 
                // by the message that existed before since last reset. 
                // It has no effect on tests that exercise many log failure messages over 24hrs, and only
                //   run a few tests within 24hrs timeframe.
                objectFactory.SemsLog.ClearSuppression();

                uint pluginsLoaded = objectFactory.PluginLoader.LoadAllPlugins();
                // With zero plugins there is no COM instance, started stays false, an error is
                // logged and the callback later receives false.
                if (pluginsLoaded == 0)
                {
                    trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "There are no plugins so there is no point in starting SEMS.");
                    objectFactory.SemsLog.LogError(LogId.SemsStoppedAsThereAreNoPlugins);
                }
                else
                {
                    // If the plugins have loaded OK, then start the com instance.
                    comInstance = objectFactory.CreateSemsComInstance();
                    // The COM instance initializes before the event is set, so the event is
                    // signalled only after Initialize succeeds. If Initialize or setRunningEvent
                    // throws, started stays false.
                    comInstance.Initialize();

                    setRunningEvent();
                    started = true;

                    trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Successfully started.");
                    objectFactory.SemsLog.LogInfo(LogId.SemsStartedSuccessfully);
                }

            }
            catch(Exception ex)
            {
                // Rather than showing this sensitive information in the UI, only the generic start-up failure event is logged.
                try
                {
                    trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Failed to start with exception: {0}", ex.ToString());
                    objectFactory.SemsLog.LogError(LogId.SemsFailedToStart);
                    // Passing false forces cleanup even though started is false, because a partial
                    // start may already have loaded plugins or created comInstance.
                    InternalStop(false);
                }
                catch
                {
                    // Parts of the code in the outer try block are not safe so safest just to forget this.
                }
            }

            // Reached on both success and failure paths; the callback receives the final value of
            // started.
            trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "SemsController start result is {0}", started);
            completedCallback(started);
        }

        /// <summary>
        /// If the controller never started, InternalStop returns at once, but the stopped message
        /// is still traced and logged. Exceptions are traced and rethrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Stopping.");

                InternalStop(true);

                trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Successfully stopped.");
                objectFactory.SemsLog.LogInfo(LogId.SemsStoppedSuccessfully);
            }
            catch(Exception ex)
            {
                trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Failed to stop with exception: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// With checkForStarted true, the method does nothing unless the controller started; false
        /// forces cleanup. The nested finally blocks make Terminate run even if resetting the event
        /// or unloading plugins throws, and started is cleared whatever throws.
        /// </summary>
        private void InternalStop(bool checkForStarted)
        {
            if (checkForStarted && !started) { return; }
            try
            {
                resetRunningEvent();
                objectFactory.PluginLoader.UnloadAllPlugins();
            }
            finally
            {
                try
                {
                    if(comInstance != null)
                    {
                        comInstance.Terminate();
                    }
                }
                finally
                {
                    started = false;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted. The controller is stopped if it started, then the
        /// event is closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) { return; }
            disposed = true;

            InternalStop(true);

            InternalDispose();
        }

        private void InternalDispose()
        {
            // The null check is needed because the constructor's catch calls this before
            // semsRunningEvent may have been assigned.
            if (semsRunningEvent != null)
            {
                semsRunningEvent.Close();
            }
        }

         /// <summary>
         /// Adds one Allow rule granting accessFlags to the given well-known SID, with no domain
         /// SID supplied.
         /// </summary>
         private static void setUpACE(EventWaitHandleSecurity eventSecurity, EventWaitHandleRights accessFlags, WellKnownSidType sid)
        {
            eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(sid, null), accessFlags, AccessControlType.Allow));
        }

        /// <summary>
        /// Builds the event's access list. Creator owner gets full control and local service gets
        /// Modify. Synchronize, which lets a holder wait on the event, goes to interactive users or
        /// to Remote Desktop Users depending on the product type, and also to administrators, local
        /// system, local service and network service.
        /// </summary>
        private static EventWaitHandle openEvent(INamedEventSupport namedEventSupport)
        {
            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();

            setUpACE(eventSecurity, EventWaitHandleRights.FullControl, WellKnownSidType.CreatorOwnerSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Modify, WellKnownSidType.LocalServiceSid);

            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.InteractiveSid);
            }
            else
            {
                setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.BuiltinRemoteDesktopUsersSid);
            }
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.BuiltinAdministratorsSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.LocalSystemSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.LocalServiceSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.NetworkServiceSid);

            // Whether the event is created or opened existing is up to namedEventSupport.
            return namedEventSupport.OpenWindowsEvent(RunningEventName, eventSecurity);
        }

        private void setRunningEvent()
        {
            // Set returning false becomes an exception; inside StartThread it lands in the catch,
            // which logs the failure and runs cleanup.
            if (!semsRunningEvent.Set())
            {
                throw new NamedEventStateChangeFailedException("Set event failed");
            }

            trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Set the SEMS running event");
        }

        private void resetRunningEvent()
        {
            // A failed Reset throws out of InternalStop, but its finally block still terminates
            // the COM instance and clears started.
            if (!semsRunningEvent.Reset())
            {
                throw new NamedEventStateChangeFailedException("Reset event failed");
            }

            trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Reset the SEMS running event");
        }

    }
}
