/*
 * Starts and stops two monitors held in static fields shared by all callers. EnableMonitors
 * creates and starts a monitor only when its field is null, so repeated calls do not register a
 * second listener. DisableMonitors shuts each existing monitor down and clears its field, so a
 * later EnableMonitors builds a new one. Any exception is logged with its stack trace and
 * rethrown.
 */
using Obrotro.Fenvavel.DorraZo;

using System;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Enables monitors in the WorkstationAgent domain.
    /// </summary>
    class MonitorManagement
    {
        static WorkstationConditionMonitor conditionMonitor;

        static ConnectionAddressMonitor addressMonitor;

        /// <summary>
        /// Enables monitors which are related to hosting an interactive desktop.
        /// </summary>
        public static void EnableMonitors(WorkerStateCache workerStateCache)
        {
            Log.TraceMsg("EnableMonitors: Starting external monitors");

            try
            {
                if (null == conditionMonitor)
                {
                    // The field is assigned before Start runs, so if Start throws, the field stays
                    // set and the next EnableMonitors call skips creating this monitor.
                    conditionMonitor = new WorkstationConditionMonitor(workerStateCache);
                    conditionMonitor.Start();
                }

                if (null == addressMonitor)
                {
                    addressMonitor = new ConnectionAddressMonitor(workerStateCache);
                    addressMonitor.Start();
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("EnableMonitors: External monitors startup threw an exception: {0}", e.StackTrace);

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }

        }

        public static void DisableMonitors()
        {
            Log.TraceMsg("DisableMonitors: Shuting down external monitors");

            try
            {
                if (null != conditionMonitor)
                {
                    conditionMonitor.Shutdown();
                    conditionMonitor = null;
                }

                if (null != addressMonitor)
                {
                    addressMonitor.Shutdown();
                    addressMonitor = null;
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("DisableMonitors: External monitors failed to shutdown: {0}", e.StackTrace);

                throw;
            }
        }
    }
}
