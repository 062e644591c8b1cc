/*
 * Runs as a Windows service that hosts a COM server and an SDK server and passes session events on
 * to a shared SessionManager. OnStart runs a fixed sequence: it initializes the configuration
 * singleton, sets up tracing from it, reads the timeout-disable flags into static fields that
 * other classes read through the properties, starts the COM server, creates the SDK server,
 * SessionManager and HotCache, and queues the SDK server's Start onto the thread pool. Any
 * exception along the way, and any failure of the queued SDK start, is logged to the event log and
 * ends the process with exit code 1. OnStop and OnShutdown both run StopService, which saves the
 * configuration and tears the singletons down in a fixed order.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Obrotro.Utils.Diagnostics;
using Obrotro.ICA;
using Obrotro.GroupPolicy.Accessors;
using Microsoft.Win32;
using Obrotro.Portica.EventLogger;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Sdk;
using Obrotro.Portica.Utils;

using Obrotro.Utils.COMServer;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    /// <summary>
    /// PicaService hosts the primary COM ortica component.
    /// </summary>
    public class PorticaService : ServiceBase
    {
        public const string ComAppName = "Obrotro PortICA COM Server";
        public const string TypelibName = "PicaRuntime.tlb";
        public static readonly Guid AppId = new Guid("{F719ECBB-1FB8-4DDE-AAFA-848F9E1479D4}");

        /// <summary>
        /// Registry key under HKLM that ConfigureTracing reads first. The two level values count
        /// only when stored as DWORDs, and LogPath only as a string; values of any other type are
        /// ignored.
        /// </summary>
        private const string PicaSvcRegKey = @"Software\Obrotro\PortICA\PicaSvc";
        private const string TraceLevel = "TraceLevel";
        private const string LogFileLevel = "LogFileLevel";
        private const string LogPath = "LogPath";

        // Override timeouts
        private const string PicaTimeoutsRegKey = @"Software\Obrotro\PortICA\Timeouts";
        /// <summary>
        /// Value names under PicaTimeoutsRegKey. A nonzero DWORD sets the matching static flag to
        /// true; a zero, a missing value or a non-DWORD leaves it false.
        /// </summary>
        private const string DisablePicaSvcGinaTimeoutsRegValue = @"DisablePicaSvcGinaTimeouts";
        private const string DisablePicaSvcDisplayManagerTimeoutsRegValue = @"DisablePicaSvcDisplayManagerTimeouts";
        private const string DisablePicaShellStopTimeoutRegValue = @"DisablePicaShellStopTimeout";
        // These settings need to be static as they are used in many classes to determine whether we set timeouts or not
        private static bool disablePicaSvcGinaTimeouts = false;
        private static bool disablePicaSvcDisplayManagerTimeouts = false;
        private static bool disablePicaShellStopTimeout = false;

        /// <summary>
        /// Read-only views of the static flags. They stay false until OnStart reaches
        /// InitializeDisableTimeoutsFromRegistry, and nothing in this class resets them to false
        /// afterwards.
        /// </summary>
        public static bool DisablePicaSvcGinaTimeouts
        {
            get { return disablePicaSvcGinaTimeouts; }
        }
        public static bool DisablePicaSvcDisplayManagerTimeouts
        {
            get { return disablePicaSvcDisplayManagerTimeouts; }
        }
        public static bool DisablePicaShellStopTimeout
        {
            get { return disablePicaShellStopTimeout; }
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Static so that the static ProcessInitError can write to the event log, including when it
        /// is called on a thread-pool worker from StartSdk.
        /// </summary>
        private static readonly Win32EventLogger m_logger = new Win32EventLogger("Obrotro ICA Service");

        public PorticaService()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The PicaConfig factory is registered in the constructor, so it is already in place
            // when OnStart later calls Server.instance.Start.
            InitializeComponent();

            // Instantiate all COM factories.
            Server.instance.RegisterFactory(new ClassFactoryImp<PicaConfig>());

            trace.Exit();
        }


        // Mono lacks ServiceBase.RequestAdditionalTime (NotImplementedException); there is no start timeout there.
        private new void RequestAdditionalTime(int milliseconds)
        {
            // The base call asks the service control manager to extend the pending-start wait.
            // Only NotImplementedException is swallowed; any other exception propagates into
            // OnStart's catch and ends the process.
            try { base.RequestAdditionalTime(milliseconds); } catch (NotImplementedException) { }
        }

        // The main entry point for the service. 
        protected override void
            OnStart(string[] args)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // Each request extends the wait before the next step. Across the sequence the
                // requests add up to 2000 + 1000 + 2000 + 2000 + 2000 + 2000 = 11000 ms.
                RequestAdditionalTime(2000); // 2 sec

                // Initializes the ConfigurationManager singleton. The singleton implementation
                // does not fail on the access to the Initialize() method, the ConfigurationManager
                // object is instantiated only once but its Initialize() method *may* be executed 
                // multiple times.
                ConfigurationManager configurationManager = Single<ConfigurationManager>.instance;
                // A false result throws, and the catch at the end of OnStart turns that into a
                // process exit. trace.Exit is called first because the throw skips the later Exit
                // call.
                if (!configurationManager.Initialize())
                {
                    trace.Exit();
                    throw new PorticaException("ConfigurationManager.Initalize() failure");
                }

                RequestAdditionalTime(1000); // 1 sec

                // Now configure tracing, since this relies on the loaded store configuration
                ConfigureTracing();
                // ConfigureTracing must come after Initialize, because its second source reads the
                // OnDisk* values from this same ConfigurationManager singleton.
                trace.Log(FunctionTraceLevel.Summary, "Trace options configured.");

                // Now initialize the DisablePicaSvcGinaTimeouts setting from registry
                InitializeDisableTimeoutsFromRegistry();

                // The timeout flags are set before either server starts, so code that the servers
                // run sees their final values rather than the false defaults.
                RequestAdditionalTime(2000); // 2 sec

                // Startup COM Server first so that Shell can connect
                Server.instance.Start();
                // Paired with Server.instance.Unlock in StopService, which is called there before
                // Server.instance.Stop.
                Server.instance.Lock();
                trace.Log(FunctionTraceLevel.Summary, "COM server started");

                RequestAdditionalTime(2000); // 2 sec

                // Create the SDK Server so that SDK Applications may connect (via PortICASDK.exe)
                SdkServer sdkServer = Single<SdkServer>.instance;
                // Reading the instance only constructs the SDK server. Its Start runs later in
                // StartSdk on a worker thread, so OnStart does not wait for it.
                trace.Log(FunctionTraceLevel.Summary, "SDK server created");

                RequestAdditionalTime(2000); // 2 sec

                // Create SessionManager singleton
                if (Single<SessionManager>.instance.Initialize())
                {
                    trace.Log(FunctionTraceLevel.Summary, "SessionManager initialized");
                }
                else
                {
                    // A false result from Initialize throws with the localized message, which
                    // ProcessInitError then logs as the reason before exiting.
                    throw new PorticaException(LocalizableStrings.SessionMgrInitFailed);
                }

                RequestAdditionalTime(2000); // 2 sec

                // Start the SDK server
                Single<CtxThreadPool>.instance.QueueUserWorkItem(new WaitCallback(StartSdk));
                // OnStart can return before the work item runs. A failure inside StartSdk still
                // ends the process, even after the service has reported that it started.
                trace.Log(FunctionTraceLevel.Summary, "StartSdk queued");

                HotCache hotCache = Single<HotCache>.instance;
                // Touching the instance creates the HotCache here. PrintManager writes its
                // PrintSessionState into this same singleton.
                trace.Log(FunctionTraceLevel.Summary, "HotCache created");

                // Only writes trace output, and catches its own exceptions, so it cannot make
                // startup fail.
                TraceCredentialProviderWhitelist();

                trace.Exit();
            }
            catch (Exception e)
            {
                // Passing a null extended reason gives the two-part message, ServiceFailedToStart
                // followed by e.Message. ProcessInitError then exits the process, so OnStart never
                // returns from this path.
                ProcessInitError(e.Message, null);
            }
        }

        /// <summary>
        /// Runs on a CtxThreadPool worker, which catches what a work item throws, so every
        /// exception is turned into a process exit here.
        /// </summary>
        private static void StartSdk(object context)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // Whatever Start throws ends in the same call: SdkInitFailed as the reason and the
                // exception message as the extended reason.
                Single<SdkServer>.instance.Start();
                trace.Log(FunctionTraceLevel.Summary, "SDK server started");
                trace.Exit();
            }
            catch (ArgumentNullException e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
            catch (System.UriFormatException e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
            catch (System.TimeoutException e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
            catch (InvalidOperationException e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
            catch (System.ServiceModel.CommunicationObjectFaultedException e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
            catch (Exception e)
            {
                ProcessInitError(LocalizableStrings.SdkInitFailed, e.Message);
            }
        }

        /// <summary>
        /// Log error to event log and to tracing, then exit the process
        /// </summary>
        /// <param name="reason">Error message</param>  
        /// <param name="extendedReason">Optional additional error detail</param>  
        private static void ProcessInitError(string reason, string extendedReason)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string error;
            // Null and empty are treated alike. For example, reason "X" with extendedReason ""
            // gives "<ServiceFailedToStart> X", while extendedReason "Y" gives
            // "<ServiceFailedToStart> X Y", with single spaces between the parts.
            if (String.IsNullOrEmpty(extendedReason))
            {
                error = String.Format("{0} {1}", LocalizableStrings.ServiceFailedToStart, reason);
            }
            else
            {
                error = String.Format("{0} {1} {2}", LocalizableStrings.ServiceFailedToStart, reason, extendedReason);
            }

            trace.Log(error);
            m_logger.WriteEntry(error, EventLogEntryType.Error);
            // Ends the whole process with code 1 from whichever thread calls it. StopService does
            // not run on this path, so the configuration is not pushed back to file.
            Environment.Exit(1);
        }

        /// <summary>
        /// The method executes when the service is requested to stop. 
        /// </summary>
        protected override void
        OnStop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The same teardown runs for a stop request and for a machine shutdown.
            StopService();

            trace.Exit();
        }

        /// <summary>
        /// The method executes when the machine is requested to shutdown. 
        /// </summary>
        protected override void
        OnShutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // OnShutdown is delivered only because InitializeComponent sets CanShutdown to true.
            // The base handler runs before StopService.
            base.OnShutdown();

            StopService();

            trace.Exit();
        }

        /// <summary>
        /// The method executes when service receives session-related notifications
        /// </summary>
        /// <param name="changeDescription"></param>
        protected override void
        OnSessionChange(SessionChangeDescription changeDescription)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Delivered because CanHandleSessionChangeEvent is true. Console and remote connects
            // are forwarded to SessionManager with the session id cast to uint. A logoff is
            // forwarded only when credential providers are in use, and every other reason is
            // ignored.
            base.OnSessionChange(changeDescription);


            // For PICA 6.1 GINA when the WD did the restart we need to deal with the session connect event
            if ((changeDescription.Reason == SessionChangeReason.ConsoleConnect) ||
                (changeDescription.Reason == SessionChangeReason.RemoteConnect))
            {
                Single<SessionManager>.instance.NotifyWinstationConnect((uint)changeDescription.SessionId, true);
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                if (Single<SessionManager>.instance.IsUsingCredProvider)
                {
                    // With credprov, we need to handle log off in the LAS, which lives in PicaSvc, since we don't
                    // get any notification in the session 0 GINA where Winlogon informs Obrotro GINA. With this
                    // notification the LAS will sign out the apps in user-session for SSPR
                    uint sequenceId = Single<BizLogic>.instance.GetSequenceId();
                    // The sequence id taken from BizLogic is passed with the logoff, together with
                    // the session id cast to uint.
                    Single<SessionManager>.instance.NotifyLogoff((uint)changeDescription.SessionId, sequenceId, true);
                }
            }

            trace.Exit();
        }

        private void StopService()
        {
            // Persist the configuration back to file when PICA is exiting
            XteConfigMgr pConfigMgr = new XteConfigMgr();
            // The configuration is written back to file before any component is stopped.
            pConfigMgr.PushConfigToFile();

            Single<SdkServer>.instance.Stop();

            Single<SessionManager>.instance.Shutdown();
            // SessionManager is shut down only after the SDK server has stopped, and its singleton
            // is released right after its Shutdown.
            Single<SessionManager>.release();

            Server.instance.Unlock();
            // The COM server is unlocked before it is stopped, which is the reverse of the Start
            // then Lock order in OnStart.
            Server.instance.Stop();

            // The SdkServer singleton is released only now, after the COM server has stopped, even
            // though the server itself was stopped earlier.
            Single<SdkServer>.release();
            Single<HotCache>.instance.Dispose();
            Single<HotCache>.release();

            // Wait until all requests are done.
            Single<CtxThreadPool>.instance.Shutdown();
            // The thread pool is shut down last, after all other singletons have been released.
            Single<CtxThreadPool>.release();
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            // 
            // PorticaService
            // 
            this.AutoLog = true;
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanPauseAndContinue = false;
            this.CanHandlePowerEvent = false;
            this.ServiceName = "PorticaService";
            this.CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Takes tracing settings from three sources in fixed precedence: registry, then
        /// porticaConfig.xml, then Active Directory. The first source that enables tracing applies
        /// its values and returns. A path found in an earlier source carries over to a later one
        /// unless that source replaces it. For example, a registry LogPath with no level values
        /// does not enable tracing; that path is then still used in the porticaConfig.xml branch if
        /// OnDiskLogFilePath is empty.
        /// </summary>
        private void ConfigureTracing()
        {
            int traceLevel = 0;
            int fileLogLevel = 0;
            string logPath = @"picaSvc.Log";

            // The trace level can be enabled through either the registry or the
            // porticaConfig.xml or from Active Directory.  Registry wins over
            // porticaConfig.xml wins over active directory.

            // Check the registry first
            try
            {
                RegistryKey bootstrapKey = Registry.LocalMachine.OpenSubKey(PicaSvcRegKey);
                bool enabled = false;

                if (bootstrapKey != null)
                {
                    // Check for TraceLevel
                    object tlObj = bootstrapKey.GetValue(TraceLevel);
                    // The "is int" test is what restricts this to DWORD values; a string
                    // TraceLevel is skipped and does not enable tracing.
                    if (tlObj != null && tlObj is int)
                    {
                        enabled = true;
                        traceLevel = (int)tlObj;
                    }

                    // Check for FileLogLevel
                    object fllObj = bootstrapKey.GetValue(LogFileLevel);
                    if (fllObj != null && fllObj is int)
                    {
                        enabled = true;
                        fileLogLevel = (int)fllObj;
                    }

                    // Check for LogPath
                    object lpObj = bootstrapKey.GetValue(LogPath);
                    if (lpObj != null && lpObj is String)
                    {
                        logPath = (String)lpObj;
                    }

                    // Tracing is enabled by either level value alone. For example, only
                    // LogFileLevel = 3 gives MaxLevel 0 and a file listener at level 3 writing to
                    // "picaSvc.Log", unless LogPath is set.
                    if (enabled)
                    {
                        Trace.WriteLine(@"PicaSvc::Tracing enabled through registry.");
                        FunctionTrace.MaxLevel = (FunctionTraceLevel)traceLevel;
                        if (fileLogLevel > 0)
                        {
                            // The listener is added only for a level above zero, so the cast to
                            // uint never receives a negative value.
                            Trace.Listeners.Add(new FileTraceListener(logPath, (uint)fileLogLevel));
                        }

                        Trace.WriteLine(@"PicaSvc::FunctionTraceLevel = " + traceLevel);
                        Trace.WriteLine(@"PicaSvc::FileLogLevel = " + fileLogLevel);
                        Trace.WriteLine(@"PicaSvc::FileLogPath = " + logPath);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception while reading the registry does not stop configuration; control
                // falls through to the porticaConfig.xml check.
                Trace.WriteLine(@"PicaSvc::Exception caught during TraceReg config. " + e);
            }

            // Check portica config
            bool traceEnabled = false;
            ConfigurationManager configurationManager = Single<ConfigurationManager>.instance;
            // A negative OnDisk value means the setting is absent, while zero counts as set. For
            // example, OnDiskTraceLevel 0 with OnDiskLogFileLevel -1 enables tracing with MaxLevel
            // 0 and no file listener.
            if (configurationManager.OnDiskTraceLevel >= 0)
            {
                traceEnabled = true;
                traceLevel = configurationManager.OnDiskTraceLevel;
            }
            if (configurationManager.OnDiskLogFileLevel >= 0)
            {
                traceEnabled = true;
                fileLogLevel = configurationManager.OnDiskLogFileLevel;
            }
            if (!String.IsNullOrEmpty(configurationManager.OnDiskLogFilePath))
            {
                logPath = configurationManager.OnDiskLogFilePath;
            }

            if (traceEnabled)
            {
                Trace.WriteLine(@"PicaSvc::Tracing enabled through porticaConfig.xml.");
                FunctionTrace.MaxLevel = (FunctionTraceLevel)traceLevel;
                if (fileLogLevel > 0)
                {
                    Trace.Listeners.Add(new FileTraceListener(logPath, (uint)fileLogLevel));
                }

                Trace.WriteLine(@"PicaSvc::FunctionTraceLevel = " + traceLevel);
                Trace.WriteLine(@"PicaSvc::FileLogLevel = " + fileLogLevel);
                Trace.WriteLine(@"PicaSvc::FileLogPath = " + logPath);
                return;
            }


            // Check Active Directory
            PicaSessionParametersAccessors psp = new PicaSessionParametersAccessors(LockSetting.Automatic, CacheSetting.Yes);

            // There is no enabled check on this branch. Whatever the policy accessor returns is
            // applied, including a zero level, which adds no file listener.
            traceLevel = psp.FunctionTraceLevel;
            fileLogLevel = psp.FileLogLevel;
            logPath = psp.FileLogPath;
            // Trim surrounding spaces and null characters from the policy value.
            logPath = logPath.Trim(' ', '\0');

            FunctionTrace.MaxLevel = (FunctionTraceLevel)traceLevel;
            if (fileLogLevel > 0)
            {
                Trace.Listeners.Add(new FileTraceListener(logPath, (uint)fileLogLevel));
            }

            Trace.WriteLine(@"PicaSvc::Trace Configured through AD.");
            Trace.WriteLine(@"PicaSvc::FunctionTraceLevel = " + traceLevel);
            Trace.WriteLine(@"PicaSvc::FileLogLevel = " + fileLogLevel);
            Trace.WriteLine(@"PicaSvc::FileLogPath = " + logPath);
        }

        /// <summary>
        /// Each of the three values is read in its own try block, so a failure on one does not stop
        /// the others from being read. The outer try covers opening the key. If the key is missing,
        /// all three flags keep their current values.
        /// </summary>
        private void InitializeDisableTimeoutsFromRegistry()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Check the registry first
            try
            {
                RegistryKey bootstrapKey = Registry.LocalMachine.OpenSubKey(PicaTimeoutsRegKey);
                if (bootstrapKey != null)
                {
                    // Check for DisablePicaSvcGinaTimeouts
                    try
                    {
                        object disableGinaTimeoutsObj = bootstrapKey.GetValue(DisablePicaSvcGinaTimeoutsRegValue);
                        // Only a nonzero DWORD counts. For example, 1 sets the flag, while 0 or
                        // the string "1" leave it unchanged.
                        if (disableGinaTimeoutsObj != null && disableGinaTimeoutsObj is Int32 && (Int32)disableGinaTimeoutsObj != 0)
                        {
                            disablePicaSvcGinaTimeouts = true;
                        }
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);
                    }

                    // Check for DisablePicaSvcDisplayManagerTimeouts
                    try
                    {
                        object disableDisplayManagerTimeoutsObj = bootstrapKey.GetValue(DisablePicaSvcDisplayManagerTimeoutsRegValue);
                        if (disableDisplayManagerTimeoutsObj != null && disableDisplayManagerTimeoutsObj is Int32 && (Int32)disableDisplayManagerTimeoutsObj != 0)
                        {
                            disablePicaSvcDisplayManagerTimeouts = true;
                        }
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);
                    }

                    // Check for DisablePicaShellStopTimeout
                    try
                    {
                        object disableShellStopTimeoutObj = bootstrapKey.GetValue(DisablePicaShellStopTimeoutRegValue);
                        if (disableShellStopTimeoutObj != null && disableShellStopTimeoutObj is Int32 && (Int32)disableShellStopTimeoutObj != 0)
                        {
                            disablePicaShellStopTimeout = true;
                        }
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            // The final values are logged even when the key was missing or reading failed.
            trace.Log(FunctionTraceLevel.Summary, "DisablePicaSvcGinaTimeouts is {0}", disablePicaSvcGinaTimeouts);
            trace.Log(FunctionTraceLevel.Summary, "DisablePicaSvcDisplayManagerTimeouts is {0}", disablePicaSvcDisplayManagerTimeouts);
            trace.Log(FunctionTraceLevel.Summary, "DisablePicaShellStopTimeout is {0}", disablePicaShellStopTimeout);

            trace.Exit();
        }

        /// <summary>
        /// Only records whether the whitelist key exists; its contents are never read.
        /// </summary>
        private void TraceCredentialProviderWhitelist()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                bool wow64 = false;
                bool success = Kernel32.IsWow64Process(Process.GetCurrentProcess().Handle, out wow64);
                if (success)
                {
                    trace.Log("IsWow64Process succeeded: PicaSvc {0} as WOW64 process", wow64 ? "running" : "not running");
                }
                else
                {
                    var error = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.Error, "IsWow64Process failed with last error: {0} => assuming PicaSvc not running under WOW64", error);
                }

                var access = RegistryAccess.QueryValue | RegistryAccess.EnumerateSubKey;
                // A 32-bit process running under WOW64 would otherwise see the redirected 32-bit
                // registry view. Adding Wow64_64Key makes it open the 64-bit key instead.
                if (wow64)
                {
                    access |= RegistryAccess.Wow64_64Key;
                }

                const string PicaWhiteListRegKey = @"SOFTWARE\Obrotro\PortICA\CredentialProviderWhitelist";

                RegistryHandle handle;
                // RegOpenKeyEx returns 0 on success, and any nonzero Win32 error code is only
                // logged. A missing key is the expected case when no whitelist is configured.
                var error2 = NativeRegistryMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, PicaWhiteListRegKey, 0, access, out handle);
                if (error2 != 0)
                {
                    trace.Log(FunctionTraceLevel.Summary, "Credential provider whitelist not found (expected if not set in registry): RegOpenKeyEx returned: {0}", error2);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Summary, "Credential provider whitelist found => 3rd party credential provider(s) might be installed and used");
                }

                // The handle is closed only when it is valid and still open, since after a failed
                // open it may be invalid.
                if (!handle.IsInvalid && !handle.IsClosed)
                {
                    handle.Close();
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit Dispose, not from the finalizer
            // path; the base class cleans up in both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
