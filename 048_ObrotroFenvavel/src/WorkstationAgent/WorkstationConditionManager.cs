using System;
using Obrotro.Fenvavel.WorkstationAgent;
using System.Diagnostics;
using System.Threading;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    class WorkstationConditionMonitor
    {
        WorkerStateCache workerStateCache;
        private Object conditionMonitorLock = new Object();
        private Timer conditionMonitorTimer;
        /// <summary>
        /// Tick interval in ms. MonitorData divides the policy period by (monitorSleepMs / 1000)
        /// using integer division, so this must be a whole multiple of 1000 and at least 1000. At
        /// 1000, a 60 s period is 60 ticks.
        /// </summary>
        internal static int monitorSleepMs = 1000;
        private List<MonitorData> workstationMonitorList;
        private List<MonitorData> sessionMonitorList;

        private string SessionStateQuery = KeyName.SessionProperty("*", "State");
        private string SessionUserSidQuery = KeyName.SessionProperty("*", "UserSid");

        internal WorkstationConditionMonitor(WorkerStateCache workerStateCache)
        {
            this.workerStateCache = workerStateCache;
        }
        
        /// <summary>
        /// Start the timer.
        /// </summary>
        public void Start()
        {
            Log.TraceEntryExit("WorkstationConditionMonitor creating Timer.");

            // The CPU monitor is machine-wide and lives until Shutdown. Session monitors come and
            // go with session events.
            workstationMonitorList = new List<MonitorData>();
            sessionMonitorList = new List<MonitorData>();

            string keyName = "Workstation.Condition.CPU";
            workstationMonitorList.Add(new MonitorData("Processor", MonitorData.InstanceTypes._Total, "% Processor Time", keyName, false, workerStateCache, ""));

            // The timer starts before the listeners are added, so the first ticks may run with an
            // empty session list.
            conditionMonitorTimer = new Timer(PerformMonitoringTimerWork);
            conditionMonitorTimer.Change(monitorSleepMs, monitorSleepMs);
            workerStateCache.AddDataChangedListener(SessionStateQuery, SessionStateChangedHandler);
            workerStateCache.AddDataChangedListener(SessionUserSidQuery, SessionUserChangedHandler);

        }

        public void Shutdown()
 
        {
            workerStateCache.RemoveDataChangedListener(SessionStateQuery, SessionStateChangedHandler);
            workerStateCache.RemoveDataChangedListener(SessionUserSidQuery, SessionUserChangedHandler);

            // Stop future callbacks first. Then take the lock so any callback already running
            // finishes before the timer is disposed.
            conditionMonitorTimer.Change(-1, -1);
            
            
            lock (conditionMonitorLock)
            {
                conditionMonitorTimer.Dispose();
                conditionMonitorTimer = null;
            }
           
    

            foreach (MonitorData monitorData in workstationMonitorList)
            {
                monitorData.Dispose();
            }
            workstationMonitorList.Clear();
            workstationMonitorList = null;

            // An empty session id disposes every session monitor.
            deleteSessionList("");
            sessionMonitorList = null;

            Log.TraceEntryExit("WorkstationConditionMonitor deleted Timer.");
        }

        //Respond to message of the form (Create/Update/Delete/Release)Session_NNN\State <sid> 
        private void SessionUserChangedHandler(DataStoreEventArgs e)
        {
            Log.TraceEntryExit("WorkstationConditionMonitor: SessionUserChangedHandler received a user state change message:- {0} (for {1}) {2}", e.Type, e.WorkerId, e.EventKeyElement);
            try
            {
                //the session we're talking about is embedded in the notification
                string sessionId = e.EventKeyElement;
                switch (e.Type)
                {
                    case ChangeType.Add:
                    case ChangeType.Update:
                        // This creates the monitors only if none exist yet. The loop below then
                        // sets the user name on whatever monitors the list holds.
                        createSessionList(sessionId);
                        //get the user
                        string sidString = (string)workerStateCache.GetData(KeyName.SessionProperty(sessionId, "UserSid"));
                        SecurityIdentifier sid = new SecurityIdentifier(sidString);
                        NTAccount userAccount = (NTAccount)sid.Translate(typeof(NTAccount));
                        // The count of 2 splits only at the first backslash, so [1] is the user
                        // part. An account name with no backslash throws here, and the catch below
                        // logs it.
                        string[] userDetails = userAccount.ToString().Split(new char[] { '\\' }, 2);

                         foreach (MonitorData monitorData in sessionMonitorList)
                         {
                             monitorData.UserName = userDetails[1]; //don't need the domain as well so just get the user name
                         }
                        break;
                    case ChangeType.Delete:
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("WorkstationConditionMonitor: SessionUserChangedHandler threw an exception: {0}", ex);
            }
        }

        //Respond to message of the form (Create/Update/Delete/Release)Session_NNN\State <WorkerSessionState>
        private void SessionStateChangedHandler(DataStoreEventArgs e)
        {
            Log.TraceMsg("WorkstationConditionMonitor: Received a state change message:- {0} (for {1}) {2}", e.Type, e.WorkerId, e.EventKeyElement);
            //the session we're talking about is embedded in the notification
            string sessionId = e.EventKeyElement;
            switch (e.Type) 
            {
                case ChangeType.Add:
                case ChangeType.Update:
                    WorkerSessionState sessionState = (WorkerSessionState)workerStateCache.GetData(KeyName.SessionProperty(sessionId, "State"));
                    // Only Active sessions get monitors. Any other state leaves the list
                    // untouched.
                    if (sessionState == WorkerSessionState.Active)
                    {
                        // ConditionManager.Hostagent creates a worker when a ics session is established.  This means that the session component stats are not 
                        // useful until the user has actually logged on.  Because ConditionManager.Hostagent creates a new monitorData instance for 
                        // each new ICS connection, all we need to do is try and create a new monitorData for the session if we don't have one
                        if (sessionMonitorList.Count == 0)
                        {
                            createSessionList(sessionId);
                        }
                        else // We've already got list of monitorData instances for the session, but we may need to recreate the perf counters for them
                        {
                            foreach (MonitorData monitorData in sessionMonitorList)
                            {
                                // Zeroing the countdown makes the next tick retry initialisation
                                // at once instead of waiting out the 10-tick delay.
                                monitorData.resetInitCounter();
                            }
                        }
                    }
                    break;
                case ChangeType.Delete:
                    deleteSessionList(sessionId);
                    break;
            }
        }

        /// <summary>
        /// Create all monitorData instances for the speicified session
        /// </summary>
        /// <param name="sessionId"></param>
        private void createSessionList(string sessionId)
        {
            Log.TraceEntryExit("WorkstationConditionMonitor: createSessionList({0}) called.", sessionId);
            string conditionName;
            // The lock is shared with the timer callback, so the list is never changed while it is
            // being ticked.
            lock (conditionMonitorLock)
            {
                //create new ICA Latency
                if (sessionMonitorList.Count == 0)
                {
                    conditionName = "Condition.ICALatency";
                    sessionMonitorList.Add(new MonitorData("ICA Session", MonitorData.InstanceTypes.ConsoleWithUsername, "Latency - Last Recorded", conditionName, true, workerStateCache, sessionId));

                    conditionName = "Condition.UPMLogonTime";
                    sessionMonitorList.Add(new MonitorData("Obrotro Profile Management", MonitorData.InstanceTypes.SessionWithNumber, "Logon Duration", conditionName, true, workerStateCache, sessionId));
                }
            }
        }

        private void deleteSessionList(string sessionId)
        {
            Log.TraceEntryExit("WorkstationConditionMonitor: deleteSessionList({0}) called.", sessionId);
            lock (conditionMonitorLock)
            {
                if (sessionMonitorList != null)
                {
                    foreach (MonitorData monitorData in sessionMonitorList)
                    {
                        // An empty id matches every monitor. RemoveAll below drops the same ones
                        // that were disposed.
                        if (sessionId == "" | monitorData.SessionId == sessionId)
                        {
                            monitorData.Dispose();
                        }
                    }
                    sessionMonitorList.RemoveAll(m => sessionId == "" | m.SessionId == sessionId);
                }
            }
        }
    
        /// <summary>
        /// Timer callback. Tick all monitorData instances
        /// </summary>
        /// <param name="state">Not used</param>
        private void PerformMonitoringTimerWork(object state)
        {
            lock (conditionMonitorLock)
            {
                // The null checks cover ticks that race with Shutdown, which sets both lists to
                // null.
                if (workstationMonitorList != null)
                {
                    foreach (MonitorData monitorData in workstationMonitorList)
                    {
                        // Each monitor is isolated, so one failing counter does not stop the
                        // others from ticking.
                        try
                        {
                            monitorData.tick();
                        }
                        catch (Exception ex)
                        {
                            Log.TraceErr("WorkstationConditionMonitor {0}.tick() threw an exception: {1}", monitorData.ToString(), ex);
                        }
                    }
                }
                if (sessionMonitorList != null)
                {
                    foreach (MonitorData monitorData in sessionMonitorList)
                    {
                        try
                        {
                            monitorData.tick();
                        }
                        catch (Exception ex)
                        {
                            Log.TraceErr("WorkstationConditionMonitor {0}.tick() threw an exception: {1}", monitorData.ToString(), ex);
                        }
                    }
                }
            }
        }
    }

    class MonitorData
    {
        /// <summary>
        /// After a failed initialisation, the monitor skips this many ticks before trying again
        /// (about 10 s at the 1000 ms interval).
        /// </summary>
        private const int reInitCounterStart = 10;

        private string categoryName;
        private InstanceTypes instanceType;
        private string counterName;
        private string keyName;

        private int threshold;
        private int samplePeriod;

        private bool sessionSpecific;
        private WorkerStateCache wsc;

        /// <summary>
        /// Once set, this is never cleared, so a disabled condition stays off for the life of this
        /// instance even if policy later changes.
        /// </summary>
        private bool disabledByPolicy = false;
        private int ticksPerPeriod;
        private bool initDone = false;
        private int reInitCounter = 0; //if we fail to init, wait this many ticks before retrying
        private PerformanceCounter counter;
        private Queue<float> sampleData;
        private long currentTick;
        private double runningTotal;
        private bool oldVal;

        private IRegistryKey regAccessorDefaults = null;
        private IRegistryKey regAccessorPolicy = null;

        internal string SessionId { get; private set; }
        internal string UserName { get; set; }
        internal uint consoleSessionID { get; set; }

        public enum InstanceTypes { _Total, ConsoleWithUsername, SessionWithNumber }


        internal MonitorData(string categoryName, InstanceTypes instanceType, string counterName, string keyName, bool sessionSpecific, WorkerStateCache wsc, string SessionId)
        {
            this.categoryName = categoryName;
            this.instanceType = instanceType;
            this.counterName = counterName;
            this.keyName = keyName;
            this.sessionSpecific = sessionSpecific;
            this.wsc = wsc;
            this.SessionId = SessionId;
        }

        /// <summary>
        /// Constructing a PerformanceCounter for a MonitorData requires knowledge that we might not have yet.  
        /// In this case, tralk to sendt some failure info back to the caller and ask them to re-init us on the next tick.
        /// </summary>
        internal void resetInitCounter()
        {
            reInitCounter = 0;
        }

        private void tryInit()
        {
            if (!initDone && !disabledByPolicy)
            {
                // This counts down the wait that a previous failure set.
                if (reInitCounter > 0)
                {
                    reInitCounter--;
                    return;
                }
                try
                {
                    // Assume that if we're not enabled in registry that we should set disabledByPolicy and never try to create perfcounters
                    if (!getPolicyEnabled(keyName))
                    {
                        disabledByPolicy = true;
                        return;
                    }

                    threshold = getPolicyThreshold(keyName);
                    samplePeriod = getPolicyPeriod(keyName);
                    // With monitorSleepMs = 1000, ticksPerPeriod equals samplePeriod, so the CPU
                    // default of 60 s gives 60 ticks.
                    ticksPerPeriod = samplePeriod / (WorkstationConditionMonitor.monitorSleepMs / 1000);

                    string instanceName = "";
                    switch (instanceType)
                    {
                        case InstanceTypes._Total:
                            instanceName = "_Total";
                            break;
                        case InstanceTypes.ConsoleWithUsername:
                            // Throwing sends control to the catch, which schedules a retry in 10
                            // ticks. A null UserName fails here the same way.
                            if (UserName.Length == 0) throw new Exception(); //we don't have a user, won't look at this counter on this loop
                            PerformanceCounterCategory category = new PerformanceCounterCategory(categoryName); //have to do this manually because this category does not have a totally unique instance

                            // This takes the first instance whose name contains the user name.
                            foreach (string instance in category.GetInstanceNames())
                            {
                                
                                if (instance.Contains(UserName))
                                {

                                    instanceName = instance;
                                    break;
                                }
                            }

                            if (instanceName.Length == 0)
                                throw new Exception(); //Make sure we try again.  We could abstain from calling this in a loop, but can't tell the difference between temp ICA latency issues an permanently unsupported performance counters.
                            break;
                        case InstanceTypes.SessionWithNumber:
                            // consoleSessionID is filled in by tryInitRegAccess, which has already
                            // run through getPolicyEnabled above.
                            instanceName = "Session " + consoleSessionID;
                            break;
                    }
                    counter = new PerformanceCounter(categoryName, counterName, instanceName);

                    sampleData = new Queue<float>(); //THIS SHOULD BE OUR ONLY REFERENCE TO SAMPLE DATA CONTAINER

                    // The first NextValue of a rate counter has no earlier sample and usually
                    // returns 0. It still counts as the first sample in the window.
                    float firstReading = counter.NextValue(); //need a priming read.
                    runningTotal = firstReading; 
                    currentTick = 1;
                    sampleData.Enqueue(firstReading);

                    //  force the initialization of default false in WSC
                    UpdateData(false, true);
                    oldVal = false;

                    initDone = true;
                    Log.TraceMsg("WorkstationConditionMonitor initDone for {0} (threshold={1} samplePeriod={2}, firstReading = {3})", keyName, threshold, samplePeriod, runningTotal);
                }
                catch (Exception)
                {
                    counter = null;
                    // Any failure, including a missing counter instance, waits reInitCounterStart
                    // ticks before the next attempt.
                    reInitCounter = reInitCounterStart;
                }
            }
        }

        internal void tick()
        {
            tryInit();
            if (initDone)
            {
                // With a zero period, such as the UPMLogonTime default, the priming reading is
                // compared on every tick and the counter is not read again. UpdateData writes only
                // when the result changes.
                if (samplePeriod == 0) //deal with 0-second policies by immediately sending the boolean value
                {
                    UpdateData(runningTotal > threshold, false);
                    return;
                }
                //if we get this far the perfCounter exists.  Accessing will throw an exception if the instance is no longer available (IE: On session logoff).  
                //In this case, need to write to PerfCtrl object member and reinit for next time.
                try
                {
                    currentTick++;
                    float newSample = counter.NextValue();
                    sampleData.Enqueue(newSample);

                    // The sum grows until currentTick reaches ticksPerPeriod. After that, each new
                    // sample replaces the oldest one in the queue.
                    if (currentTick < ticksPerPeriod) //If too early, just add new sample and reset.
                    {
                        runningTotal += newSample;
                    }
                    else
                    {
                        float oldSample = sampleData.Dequeue();
                        runningTotal -= oldSample;
                        runningTotal += newSample;
                        // Example: if ticksPerPeriod is 30 and runningTotal is 6600, the mean is
                        // 220, which exceeds the 200 ms latency default, so the flag is true.
                        double mean = runningTotal / ticksPerPeriod;
                        UpdateData(mean > threshold, false);
                    }
                }
                catch
                {
                    // Failures here, such as the instance going away at logoff, start a fresh
                    // initialisation on the next tick with no retry delay.
                    initDone = false;
                    counter = null;
                }
            }
        }

        internal void Dispose()
        {
            try
            {
                if (regAccessorDefaults != null)
                {
                    regAccessorDefaults.Dispose();
                    regAccessorDefaults = null;
                }

                if (regAccessorPolicy != null)
                {
                    regAccessorPolicy.Dispose();
                    regAccessorPolicy = null;
                }

                // The counter is disposed only while initialised; after a failure it is already
                // null.
                if (initDone) 
                {    
                    counter.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <param name="value">value to update</param>
        /// <param name="force">whether or not to force an update without checking the current known state</param>
        private void UpdateData(bool value, bool force)
        {
            // The store is written only on a change of state, or when forced during
            // initialisation.
            if (force || value != oldVal)
            {
                oldVal = value;
                string loc = keyName;
                if (sessionSpecific)
                {
                    // Session conditions are stored under the session's own key; the CPU condition
                    // uses the bare key name.
                    loc = KeyName.SessionProperty(SessionId, keyName);
                }
                wsc.SetData(loc, value);
            }
        }

        public override string ToString() 
        {
            return "MonitorData(" + keyName + ")";
        }

        /// <summary>
        /// Lookup order is the policy key, then the defaults key, then the hard-coded default. A
        /// null value or an unopened key falls through to the next source.
        /// </summary>
        private object getPolicyFromRegistry(string regValue, object defaultValue)
        {
            tryInitRegAccess();

            try
            {
                object value =  regAccessorPolicy.GetValue(regValue);

                if (value != null)
                    return value;
            }
            catch (Exception) { }

            try
            {
                object value = regAccessorDefaults.GetValue(regValue);

                if (value != null)
                    return value;
            }
            catch (Exception) { }

            return defaultValue;
        }

        static string getPrefixFromSection(string section)
        {
            switch (section)
            {
                case "Workstation.Condition.CPU": return "CPU";
                case "Condition.ICALatency": return "ICALatency";
                case "Condition.UPMLogonTime": return "UPMLogonTime";
                // An unknown section gives value names like "_Enabled", which fall back to the
                // defaults.
                default: return "";
            }
        }

        private void tryInitRegAccess()
        {
            if (regAccessorDefaults == null)
            {
                string path = "Software\\Obrotro\\GroupPolicy\\Defaults\\VirtualDesktopAgent\\Conditions";

                if (sessionSpecific)
                    path = "Software\\Obrotro\\GroupPolicy\\Defaults\\User\\VirtualDesktopAgent\\Conditions";

                try
                {
                    regAccessorDefaults = new Win32Registry().LocalMachine.OpenSubkey(path);
                }
                catch (Exception)
                {
                    //should be an error but can't log if this class will be used by CondMan... (we want the log file to be available even if pserver is down)
                }
            }

            if (regAccessorPolicy == null)
            {
                string path = "Software\\Policies\\Obrotro\\VirtualDesktopAgent\\Conditions";

                if (sessionSpecific)
                {
                    //get console session id
                    uint consoleid = NativeMethods.WTSGetActiveConsoleSessionId();
                    // 0xFFFFFFFF means no session is attached to the console; session 0 is used
                    // instead.
                    if (consoleid == 0xFFFFFFFF)
                    {
                        consoleid = 0;
                    }
                    consoleSessionID = consoleid;
                    // The per-user policy path is keyed by the console session number.
                    path = "Software\\Policies\\Obrotro\\" + consoleid.ToString() + "\\User\\VirtualDesktopAgent\\Conditions";
                }

                try
                {
                    regAccessorPolicy = new Win32Registry().LocalMachine.OpenSubkey(path);
                }
                catch (Exception)
                {
                    //should be an error but can't log if this class will be used by CondMan... (we want the log file to be available even if pserver is down)
                }
            }
        }

        internal bool getPolicyEnabled(string section)
        {
            try
            {
                string reg = getPrefixFromSection(section) + "_Enabled";
                object value = getPolicyFromRegistry(reg, 1); // assume enabled
                // Only an integer 1 counts as enabled. A stored value of any other number or type
                // disables the condition, while an absent value defaults to 1.
                return value is int && (int) value == 1;
            }
            catch (Exception)
            {
                return true; //assume enabled
            }
        }

        private int getPolicyThreshold(string section)
        {
            int retval = 0;
            string reg = getPrefixFromSection(section) + "_Threshold";
            switch (section)
            {
                case "Workstation.Condition.CPU":
                    reg += "Percent";
                    retval = 95;
                    break;
                case "Condition.ICALatency":
                    reg += "Ms";
                    retval = 200;
                    break;
                case "Condition.UPMLogonTime":
                    reg += "Sec";
                    retval = 60;
                    break;
            }

            //load it
            try 
            {
                object value = getPolicyFromRegistry(reg, retval);

                int regThreshold = value is int ? (int)value : retval;
                if (section == "Condition.UPMLogonTime") 
                    regThreshold *= 1000;
                return regThreshold;
            }
            catch (Exception)
            {
                return retval;
            }
        }

        private int getPolicyPeriod(string section)
        {
            int retval = 0;
            string reg = getPrefixFromSection(section) + "_PeriodSeconds";
            switch (section)
            {
                case "Workstation.Condition.CPU":
                    retval = 60;
                    break;
                case "Condition.ICALatency":
                    retval = 30;
                    break;
                case "Condition.UPMLogonTime":
                    retval = 0;
                    break;
            }

            //load it
            try
            {
                object value = getPolicyFromRegistry(reg, retval);
                // A non-integer registry value falls back to the per-section default.
                return value is int? (int)value : retval;
            }
            catch (Exception)
            {
                return retval;
            }
        }
    }

    class NativeMethods
    {
        //retrieves the session id of the session attached to the physical console.
        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        public static extern uint WTSGetActiveConsoleSessionId();
    }
}
