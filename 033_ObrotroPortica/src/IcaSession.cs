/*
 * Manages one ICA connection on the server, from the client handshake to teardown. Initialize runs
 * a chain of gated steps over the stack and the connection: command channel, session ID, Thinwire
 * settings, client data, policy and identity checks, the display switch, the ACR cookie and ticket
 * redemption. It also starts a thread running Main, which waits on a shared array of handles and
 * reacts to shutdown, SAS, command data, timeouts, disconnect and device attach. Client commands
 * reach OnCommand, and a pool-thread timer sets the timeout events. SafeDisposeObj stops that
 * thread before it releases handles, channels, stack and connection.
 */
using System;
using System.Reflection;
using System.Threading;
using Win32 = Obrotro.Utils.Kernel32;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net;
using System.Runtime.InteropServices;
using Ticket = Obrotro.Portica.Sdk.Ticket;
using Configuration = Obrotro.Portica.Configuration;
using Obrotro.Utils.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using System.Timers;
using Obrotro.Utils.Kernel32;


namespace Obrotro.Portica
{
    /// <summary>
    /// Represents a Portica ICA Session.
    /// </summary>
    internal class IcaSession : Win32.SafeDispose
    {
        /// <summary>
        /// Lifecycle of the session. It stays Constructed until Initialize gets far enough. It
        /// becomes ActiveAcr if the client's cookie was accepted by the ACR manager, or
        /// ActiveNormal otherwise. It becomes FullyInitialised once SetSessionFullyInitialised is
        /// called. SessionInitialised and AcrConnection read this value, so AcrConnection reads
        /// false again after full initialisation.
        /// </summary>
        private enum SetupState
        {
            Constructed = 0,
            ActiveNormal,
            ActiveAcr,
            FullyInitialised
        };

        /// <summary>
        /// Each value is the index of its handle in m_events, and WaitAny in Main returns that
        /// index, so the enum order is the array order. When several handles are signalled together
        /// the lowest index is reported, so Shutdown is served first. EventCount sizes the array.
        /// SetPendingShutdown drops the last two slots, so KeyboardAttached and MouseAttached must
        /// stay the last two members.
        /// </summary>
        enum EventType
        {
            Shutdown = 0,
            LocalSAS,
            Command,
            ConnectionTimeOut,
            IdleTimeOut,
            Disconnect,
            KeyboardAttached,
            MouseAttached,
            EventCount
        };

        /// <summary>
        /// Bit flags stored in the UIModuleFlags session parameter. In this class only
        /// UI_C2H_SEAMLESS is used: InitClientData writes it for a seamless client, and Initialize
        /// tests it before the seamless capability check. Example: a seamless client stores 16, and
        /// 16 &amp; 16 == 16 triggers the check.
        /// </summary>
        [Flags]
        public enum UiModuleFlags
        {
            UI_C2H_DISABLE_SOUND = 1,
            UI_C2H_RECONNECT = 2,
            UI_C2H_DISABLE_CAD = 4,
            UI_C2H_PROMPT_PASSWD = 8,
            UI_C2H_SEAMLESS = 16,
            UI_C2H_WIN_KEYS = 32,
            UI_C2H_SGCONNECTION = 64,
            UI_C2H_CT_SMARTCARD = 2048
        };

        /// <summary>
        /// ParsePublishedName treats an InitialProgram starting with this character as a published
        /// application name. The quote character below may wrap that name, as in #"My App".
        /// </summary>
        private const char CTX_APP_DELIMITER = '#';
        private const char CTX_APP_DELIMITER_LFN = '\"';

        /////////////////
        // THINWIRE PARAMETERS
        //

        private struct TW_PARAMETER
        {
            /// <summary>
            /// Pairs a Thinwire setting name with the value used when neither ShimGetNumberValue
            /// nor the configuration supplies one. InitializeThinwire copies these values in array
            /// order into TwRegSettings, so an entry's position in m_twParams is the slot the
            /// driver receives.
            /// </summary>
            public string configName;
            public uint defaultValue;

            public TW_PARAMETER(string name, uint value)
            {
                configName = name;
                defaultValue = value;
            }
        }

        /// <summary>
        /// Setting names looked up by InitializeThinwire, first through ShimGetNumberValue and then
        /// through the configuration manager. Only ThinWireFlags, MaxLVBMem, the two large LVB
        /// values and MaxFramesPerSecond are answered by the shim.
        /// </summary>
        private const string THIN16_MINCOUNT128B = "MinCount128B";
        private const string THIN16_MINCOUNT512B = "MinCount512B";
        private const string THIN16_MAXCOUNT128B = "MaxCount128B";
        private const string THIN16_MAXCOUNT512B = "MaxCount512B";
        private const string THIN16_PERCENTCACHESUBSET = "PercentCacheSubset";
        private const string THIN16_PERCENTMAXBITMAPSIZE = "PercentMaxBitmapSize";
        private const string THIN16_MINTINYCACHESIZE = "MinTinyCacheSize";
        private const string THIN16_FOXPROSLOWDIALOGPAINTINGFIX = "FoxProSlowDialogPaintingFix";
        private const string THIN16_MSOFFICE97ASSISTANTFIX = "MSOffice97AssistantFix";
        private const string THIN16_ICATHINWIREFLAGS = "ThinWireFlags";
        private const string THIN16_MAXLVBMEM = "MaxLVBMem";
        private const string THIN16_MAXLARGELVBMEM_SIZE = "MaxLargeLVBMemSize";
        private const string THIN16_MAXLARGELVBMEM_NUM = "MaxLargeLVBMemNum";
        private const string THIN16_MAX_FRAMES_PER_SECOND = "MaxFramesPerSecond";
        private const string THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS = "PerstCacheBandwidthThresholdInbps";
        /// <summary>
        /// Name of a global manual-reset event that the constructor creates. AsyncBindVCD sets it
        /// once the virtual channel driver bind attempt has ended, whether the bind worked or not.
        /// Being manual-reset, it stays signalled for every later waiter until it is closed.
        /// </summary>
        private const string CDM_BIND_WAIT = @"Global\CTX_PORTICA_CDM_BIND_WAIT_EVENT";

        /// <summary>
        /// Index into TwRegSettings of the persistent cache bandwidth threshold. It matches the
        /// slot of twParams[14] built in the constructor, so the two must change together.
        /// </summary>
        private const uint THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING = 14;
        private const uint DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS = 3000000; // 3 Mbps
        /// <summary>
        /// Milliseconds that Shutdown waits for the session thread before aborting it. The field
        /// starts at 2000, and the constructor passes it by reference to the ThreadShutdownTimeout
        /// configuration read; a readonly field may be written that way only inside a constructor.
        /// </summary>
        private readonly uint m_ShutdownTimeout = 2000;
        /// <summary>
        /// Read buffer size of 4 KB for the command channel, also used for the keyboard channel
        /// opened in Initialize. Thinwire channels use the 16 KB size below.
        /// </summary>
        private const uint CommandBufferSize = 4 * 1024;
        private const uint ThinwireBufferSize = 16 * 1024;
        /// <summary>
        /// The session timer fires once after 60,000 ms (one minute). TimerHandler restarts it
        /// while no limit has been reached, so a timeout is noticed up to one minute after the
        /// limit passes.
        /// </summary>
        private const double SessionTimerInterval = 60000d;
        private const long MinimumTimerInterval = 1L;
        /// <summary>
        /// Upper bound, in minutes, applied to the policy timer values before they are multiplied
        /// by 60,000 to give milliseconds.
        /// </summary>
        private const ulong MaximumTimerInterval = 15372286728UL;
        public delegate void BrokenConnection(BrokenCnxnArgs args);

        /// <summary>
        /// The Synchronized attribute makes each accessor lock the instance while it changes the
        /// delegate, so concurrent subscriptions do not lose handlers. SetBrokenReason raises this
        /// event with the reason the client reported. Main raises it with Disconnect when the
        /// disconnect handle is signalled.
        /// </summary>
        public event BrokenConnection ConnectionBroke
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	        add {
                m_ConnectionBroke += value;
	        }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	        remove {
                m_ConnectionBroke -= value;
	        }
        }

        BrokenConnection m_ConnectionBroke;

        public delegate void EventDelegate();

        /// <summary>
        /// Name of the global auto-reset event that UpdateUser creates with Modify rights for the
        /// user and LocalSystem. It replaces the unnamed manual-reset disconnect handle in
        /// m_events, and signalling it makes Main raise ConnectionBroke with Disconnect.
        /// </summary>
        public const string DISCONNECT_EVENT_NAME = @"Global\PicaDisconnectEvent";

        /// <summary>
        /// Written by Shutdown, by Main, by OnCommand on a broken connection, and read by all
        /// three. It is volatile so the loop in Main sees the latest value after every wait.
        /// </summary>
        private volatile bool m_shutdown;
        private volatile Thread m_sessionThread;
        private SetupState m_initState;
        /// <summary>
        /// Handles that Main waits on, indexed by EventType. UpdateUser replaces the Disconnect
        /// entry and SetPendingShutdown shrinks the array, both under m_eventsLock. Main holds that
        /// lock for each wait of at most one second, so the array never changes during a WaitAny.
        /// </summary>
        private EventWaitHandle[] m_events;
        private Object m_eventsLock;
        private ICA.IcaConnection m_connection;
        private ICA.IcaClientStack m_stack;
        private VirtualChannel m_vcCommand;
        /// <summary>
        /// Set just before SetThinwire in Initialize. SafeDisposeObj calls DisableGraphics on the
        /// stack only when this is true.
        /// </summary>
        private bool m_enabledGraphics;
        /// <summary>
        /// Becomes true once NotifyNewSession has queued the virtual channel bind. It prevents a
        /// second bind and makes SafeDisposeObj unbind for m_SessionID.
        /// </summary>
        private bool m_Bound = false;
        private ICA.PICADDAPI_CONFIG m_clientConfig;
        /// <summary>
        /// Filled by InitClientData from the stack. AllocateIcaRedrawScreenMsg copies it into the
        /// redraw message, and SetThinwire serializes it after a four-byte prefix.
        /// </summary>
        private ICA.ICA_TW_MONITOR_LAYOUT_INFO m_clientMonLayout;
        private ICA.WANSCALER_QUERY_OPTIMIZED_OUTBUF m_sessionWanScalerConfig;
        /// <summary>
        /// Owned by this object. InitClientData first fills it from the stack, and PushPrelogonData
        /// may replace it with redeemed credentials or leave it null. TakeOwnershipOfCredentials
        /// hands it away and leaves null; otherwise SafeDisposeObj disposes it.
        /// </summary>
        private ClientCredentials m_credentials;
        private ICA.BROKENCLASS m_brokenReason;
        /// <summary>
        /// Static, so all sessions share it. The first constructor that finds it null fills it, and
        /// later sessions reuse the same defaults.
        /// </summary>
        private static TW_PARAMETER[] m_twParams;
        /// <summary>
        /// Both limits hold milliseconds once InitializeConnectionTimers has scaled the policy
        /// minutes, and TimerHandler compares measured times against them.
        /// </summary>
        private ulong m_connectionTimeOut;
        private ulong m_idleTimeOut;
        private bool m_idleTimerEnabled;
        private bool m_connectionTimerEnabled;
        /// <summary>
        /// UTC time at which the connection timer began. It is set only when the connection timer
        /// is enabled, and TimerHandler measures elapsed session time from it.
        /// </summary>
        private DateTime m_sessionStartTime;
        private System.Timers.Timer m_sessionTimer;
        /// <summary>
        /// Cleared before a timeout event is set and during disposal. A timer callback that runs
        /// while it is false does nothing.
        /// </summary>
        private volatile bool m_sessionTimerActive;
        private EventLogger.Win32EventLogger m_eventLogger;
        private IPAddress m_RemoteIPAddr;
        /// <summary>
        /// Set by Initialize, then again by NotifyNewSession when a new session takes over the
        /// connection. SetSessionID pushes it to the stack, and disposal uses it for printer
        /// cleanup and unbinding.
        /// </summary>
        private uint m_SessionID;
        private EventWaitHandle m_cdmWaitBind;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="stack"></param>
        public IcaSession( ICA.IcaConnection connection, ICA.IcaClientStack stack, IPAddress RemoteIPAddr)
        {
            // Builds the event table and command channel but opens nothing on the connection;
            // Initialize does that. Any failure while creating or opening a handle is logged and
            // rethrown as PorticaException, so callers see a single exception type. The keyboard
            // and mouse events are opened, not created, so those named events must already exist.
            // If they do not, WaitHandleCannotBeOpenedException becomes PorticaException and no
            // session object is produced.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            m_initState = SetupState.Constructed;
            // Event log entries written later by this class (9032 to 9094) go to this source.
            m_eventLogger = new EventLogger.Win32EventLogger("Obrotro ICA Service");
            Configuration.ConfigurationManager config = Single<Configuration.ConfigurationManager>.instance;
            config.GetNumberValue(ConfigPortica.ThreadShutdownTimeout, ref m_ShutdownTimeout);

            m_connection = connection;
            m_stack = stack;
            m_RemoteIPAddr = RemoteIPAddr;

            /////////////////
            // Command channel
            //
            m_vcCommand = new VirtualChannel(ICA.CHANNELCLASS.COMMAND, OnCommand, CommandBufferSize);

            try
            {
                /////////////////
                // Event management
                //
                m_events = new EventWaitHandle[(int)EventType.EventCount];
                // Shutdown and LocalSAS are auto-reset, so the wait that reports them also clears
                // them. The timeout and disconnect events are manual-reset and stay set. Main sets
                // m_shutdown when it serves them, so the loop ends instead of reporting them
                // again.
                m_events[(int)EventType.Shutdown] = new EventWaitHandle(false, EventResetMode.AutoReset);
                m_events[(int)EventType.LocalSAS] = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\PicaSASEvent");
                // The command slot uses the command channel's own event. When it is signalled,
                // Main treats a read as complete and calls OnReadComplete.
                m_events[(int)EventType.Command] = m_vcCommand.Event;
                m_events[(int)EventType.ConnectionTimeOut] = new EventWaitHandle(false, EventResetMode.ManualReset);
                m_events[(int)EventType.IdleTimeOut] = new EventWaitHandle(false, EventResetMode.ManualReset);
                m_events[(int)EventType.Disconnect] = new EventWaitHandle(false, EventResetMode.ManualReset);
                m_events[(int)EventType.KeyboardAttached] = EventWaitHandle.OpenExisting(@"Global\PicaKeyboardAttachedEvent");
                m_events[(int)EventType.MouseAttached] = EventWaitHandle.OpenExisting(@"Global\PicaMouseAttachedEvent");

                // CDM_BIND_WAIT_EVENT would be used for avoiding PDM failures in BOS deployment, where the CDM VC bind would be async.
                // This would set after the CDM VC bind is done or failed.
                m_cdmWaitBind = new EventWaitHandle(false, EventResetMode.ManualReset, CDM_BIND_WAIT);
            }
            catch(WaitHandleCannotBeOpenedException e)
            {
                ft.Except(e);
                throw new PorticaException();
            }
            catch(IOException e)
            {
                ft.Except(e);
                throw new PorticaException();
            }
            catch(UnauthorizedAccessException e)
            {
                ft.Except(e);
                throw new PorticaException();
            }
            catch(ArgumentNullException e)
            {
                ft.Except(e);
                throw new PorticaException();
            }
            catch(ArgumentException e)
            {
                ft.Except(e);
                throw new PorticaException();
            }
            
            // The defaults are built once per process. The order of the fifteen entries fixes each
            // value's index in TwRegSettings, and InitializeThinwire later overwrites indices 13
            // and 14 from graphics policy.
            if(m_twParams == null)
            {
                TW_PARAMETER[] twParams = new TW_PARAMETER[15];
                twParams[0] = new TW_PARAMETER(THIN16_MINCOUNT128B, 512);
                twParams[1] = new TW_PARAMETER(THIN16_MINCOUNT512B, 256);
                twParams[2] = new TW_PARAMETER(THIN16_MAXCOUNT128B, 1024);
                twParams[3] = new TW_PARAMETER(THIN16_MAXCOUNT512B, 3072);
                twParams[4] = new TW_PARAMETER(THIN16_PERCENTCACHESUBSET, 40);
                twParams[5] = new TW_PARAMETER(THIN16_PERCENTMAXBITMAPSIZE, 50);
                twParams[6] = new TW_PARAMETER(THIN16_MINTINYCACHESIZE, 8192);
                twParams[7] = new TW_PARAMETER(THIN16_FOXPROSLOWDIALOGPAINTINGFIX, 0);
                twParams[8] = new TW_PARAMETER(THIN16_MSOFFICE97ASSISTANTFIX, 0);
                // The default 99 equals 1+2+32+64. That is the value ShimGetNumberValue computes
                // when queue-and-toss, image caching, the display degrade bit and user
                // notification are all on.
                twParams[9] = new TW_PARAMETER(THIN16_ICATHINWIREFLAGS, 99);                
                twParams[10] = new TW_PARAMETER(THIN16_MAXLVBMEM, 8192000);
                twParams[11] = new TW_PARAMETER(THIN16_MAXLARGELVBMEM_SIZE, 0);
                twParams[12] = new TW_PARAMETER(THIN16_MAXLARGELVBMEM_NUM, 0);
                twParams[13] = new TW_PARAMETER(THIN16_MAX_FRAMES_PER_SECOND, 24);
                twParams[14] = new TW_PARAMETER(THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS, DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS); 
                m_twParams = twParams;
            }

            // UpdateUser, Main and SetPendingShutdown all synchronize on this lock to change or
            // wait on m_events.
            m_eventsLock = new Object();
            ft.Exit();
        }

        /// <summary>
        /// Holds whatever InitClientData last fetched from the stack. Before Initialize has reached
        /// that step, it is an unfilled value.
        /// </summary>
        public ICA.PICADDAPI_CONFIG ClientConfig
        {
            get
            {
                return m_clientConfig;
            }
        }

        /// <summary>
        /// Filled by InitClientData. If GetWanScalerConfig fails, it stays the freshly created
        /// default value.
        /// </summary>
        public ICA.WANSCALER_QUERY_OPTIMIZED_OUTBUF WanScalerConfig
        {
            get
            {
                return m_sessionWanScalerConfig;                
            }
        }

        /// <summary>
        /// Determines whether this instance is initialised as a fully fledged session. 
        /// </summary>
        public bool SessionInitialised
        {
            get
            {
                // True only after SetSessionFullyInitialised. A session that Initialize accepted
                // but that was never marked reads false.
                return m_initState == SetupState.FullyInitialised;
            }
        }

        public bool AcrConnection
        {
            get
            {
                // True only between Initialize accepting an ACR cookie and
                // SetSessionFullyInitialised. After full initialisation it reads false even for an
                // ACR session.
                return m_initState == SetupState.ActiveAcr;
            }
        }

        /// <summary>
        /// This is on what basis was a broken connection initiated
        /// </summary>
        public ICA.BROKENCLASS BrokenReason
        {
            get
            {
                // The reason decoded from the last BROKEN_CONNECTION command by SetBrokenReason.
                // Before any such command arrives, it is the enum's default.
                return m_brokenReason;
            }
        }

        public uint ID
        {
            get
            {
                // The session ID last stored by Initialize or NotifyNewSession.
                return m_SessionID;
            }
        }

 

        /// <summary>
        /// Set the session as fully initialised
        /// </summary>
        public void SetSessionFullyInitialised()
        {
            // Moves to FullyInitialised from any state. A call from Constructed, or a repeated
            // call, is only logged and not refused.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if(m_initState != SetupState.ActiveAcr && m_initState != SetupState.ActiveNormal)
            {                
                ft.Log("Setup state of {0} was not expected.", m_initState);
            }

            m_initState = SetupState.FullyInitialised;

            ft.Exit();
        }

        /// <summary>
        /// This is an initialisation that is needed by any session creator 
        /// (be it an ICA session or an ACR session).
        /// </summary>
        /// <param name="display"></param>
        /// <returns></returns>
        public bool Initialize(DisplayManager display, int sessionId)
        {
            // Each step runs only while every earlier step succeeded, so the first failure skips
            // the rest and falls through to the final cleanup. That cleanup returns the display to
            // local and unregisters the display manager. The order matters: the session ID reaches
            // the stack before Thinwire starts. Client data is read before the seamless, Thinwire
            // version, self-connection and ticket steps that use m_clientConfig. The display is
            // switched before the ACR cookie is read.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            //////////////////////////////////////////////////////////////////////
            // Open Command channel
            //

            ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Open Command Channel");

            // The display manager is registered before any channel opens, so redraw and display
            // commands handled by OnCommand can find it. The failure path at the end clears it
            // again.
            Single<SessionManager>.instance.SetIcaDisplayManager(display);

            result = m_vcCommand.Open(m_connection);
            if (!result)
            {
                ft.Log(FunctionTraceLevel.Error, "Command Channel open failed");
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Connection Accept Complete");

                // Runs only after the command channel has opened. On success it emits the
                // accept-complete stress event for the caller's session ID.
                result = m_stack.ConnectionAcceptComplete();
                if (!result)
                {
                    ft.Log(FunctionTraceLevel.Error, "ConnectAccept failed");
                }
                else
                {
                    //CDE Event
                    CDE.IcaStressEvent.IcaConnectionAcceptComplete((uint)sessionId);

                }
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Set the SessionID in Stack");

                //we haven't set the m_SessionID in the c'tor as we use this in initialize

                m_SessionID = (uint)sessionId;
                // SetSessionID reads m_SessionID, so the assignment just above must come first.
                // Without a stack it returns false, which stops initialization here.
                result = SetSessionID();
                if (!result)
                {
                    ft.Log(FunctionTraceLevel.Error, "SetSessionID failed");
                }
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Initialize Thinwire");

                result = InitializeThinwire();
                if (!result)
                {
                    ft.Log(FunctionTraceLevel.Error, "InitializeThinwire failed");
                }
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Initialize Client Data");

                // The keyboard values are captured before InitClientData replaces m_clientConfig,
                // so a change reported by the client can be detected. Example: type 4 before and 7
                // after makes the block below send ICA_KEYBOARD_TYPEINFO carrying type 7.
                uint oldKeyboardType = m_clientConfig.KeyboardType;
                uint oldKeyboardSubType = m_clientConfig.KeyboardSubType;
                result = InitClientData();

                ft.Log(FunctionTraceLevel.Short, "Keyboard Type:{0} Previous:{1}, Subtype {2}, Previous {3}", 
                    oldKeyboardType,m_clientConfig.KeyboardType,oldKeyboardSubType,m_clientConfig.KeyboardSubType);


                if (!result)
                {
                    ft.Log(FunctionTraceLevel.Error, "InitClientData failed");
                }
                else if (oldKeyboardType != m_clientConfig.KeyboardType || oldKeyboardSubType != m_clientConfig.KeyboardSubType)
                {
                    ICA.ICA_KEYBOARD_TYPEINFO typeInfo = new ICA.ICA_KEYBOARD_TYPEINFO();
                    typeInfo.keyboardType = m_clientConfig.KeyboardType;
                    typeInfo.keyboardSubType = m_clientConfig.KeyboardSubType;
                    typeInfo.keyboardFunctionKey = m_clientConfig.KeyboardFunctionKey;

                    ft.Log(FunctionTraceLevel.Short, "Keyboard Type has changed.Ned to notify the keyboard channel of ICA_KEYBOARD_TYPEINFO: with kbdType :{0} SubType:{1}", typeInfo.keyboardType, typeInfo.keyboardSubType);


                    // A short-lived keyboard channel without a read callback is opened only to
                    // send the new type, and it is disposed at the end of the block. A failure to
                    // open it is logged but does not fail initialization.
                    using (VirtualChannel vcKeyboard = new VirtualChannel(ICA.CHANNELCLASS.KEYBOARD, null, CommandBufferSize))
                    {
                        if (vcKeyboard.Open(m_connection))
                        {
                            using (Win32.UnmanagedBuffer keyboardTypeInfo = Win32.UnmanagedBuffer.AllocCopy(typeInfo, MethodInfo.GetCurrentMethod()))
                            {
                                ft.Log(FunctionTraceLevel.Short, "Sending ICA_KEYBOARD_TYPEINFO with kbdType :{0} SubType:{1}", typeInfo.keyboardType, typeInfo.keyboardSubType);
                                vcKeyboard.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_KEYBOARD_TYPEINFO, keyboardTypeInfo, null);
                            }
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Error, "Failed opening keyboard channel.");
                        }
                    }                    
                }
            }

            if (result)
            {
                try
                {
                    // Reads the UIModuleFlags that InitClientData has just written, so the
                    // seamless check runs only for seamless clients. An exception while reading
                    // the parameters is caught by the outer handler and leaves result true. A
                    // failing or throwing verification sets result to false.
                    Obrotro.ICA.PicaSessionParametersAccessors sessParams = new Obrotro.ICA.PicaSessionParametersAccessors(LockSetting.No, CacheSetting.No);
                    if ((sessParams.UIModuleFlags & (int)UiModuleFlags.UI_C2H_SEAMLESS) == (int)UiModuleFlags.UI_C2H_SEAMLESS)
                    {
                        //check for the seamless capability
                        ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Verifing seamless component capability");
                        try
                        {
                            // A nonzero return from the seamless component means its basic
                            // functions failed verification, and the session is refused.
                            uint res = Interop.Seamls20.TWIVerifyBasicFunctionality();
                            if (res != 0)
                            {
                                result = false;

                                ft.Log(FunctionTraceLevel.Error, "Session Checkpoint ERROR[{0}]: Seamless component verification failed.", res.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                            result = false;
                            ft.Log(FunctionTraceLevel.Error, "Session Checkpoint: Seamless component verification failed");
                        }
                    }               
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Checking Thinwire version to use");

                // A client that does not ask for Thinwire 2 is refused, and event 9037 is logged.
                if (!m_clientConfig.WantThinwire2)
                {
                    ft.Log(FunctionTraceLevel.Summary, "Client wants unsupported Thinwire version.");
                    m_eventLogger.WriteEvent(9037L, null, EventLogEntryType.Information);
                    result = false;
                }

            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Checking for connection to self");

                // Refuses a client whose addresses are local and whose name equals this machine's
                // host name; see IsClientSameAsServer.
                if (IsClientSameAsServer())
                {
                    ft.Log(FunctionTraceLevel.Error, "Client address same as server address");

                    result = false;
                }
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Setting keep alive timer.");
                // SetKeepAliveTimer returns true both when keep-alives are off by policy and when
                // sending them fails. An IOCTL failure therefore does not end setup here.
                result = SetKeepAliveTimer();
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Create monitor thread");

                // From here on Main reads the command channel in parallel with the remaining
                // steps. If a later step fails, the thread keeps running until Shutdown, called
                // from SafeDisposeObj, stops it.
                m_sessionThread = new Thread(new ThreadStart(Main));
                m_sessionThread.Start();
            }

            if(result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Update Configuration HotCache");

                // Refreshes the per-user audio, visual and multimedia policy values in the hot
                // cache after the thread has started and before the display switches.
                UpdateHotCache();
            }

            if (result)
            {
                ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Switching screens");

                // Set before SetThinwire, so disposal disables graphics even when the switch fails
                // partway.
                m_enabledGraphics = true;
                result = SetThinwire(display);
            }

            // Stays false unless the stack holds a cookie and the ACR manager accepts it. A true
            // value skips both ticket redemption and the same-user check.
            bool haveCookie = false;

            if (result)
            {
                ICA.ACRCOOKIE cookie;
                if (GetCookie(out cookie))
                {
                    // CheckForAcrConnection receives the cookie by reference, and its answer
                    // decides whether this connection runs as ActiveAcr.
                    haveCookie = Single<StackManager>.instance.Acr.CheckForAcrConnection(ref cookie);
                }

                if (haveCookie)
                {
                    m_initState = SetupState.ActiveAcr;
                }
                else
                {
                    m_initState = SetupState.ActiveNormal;
                }
            }

            if (result)
            {
                if (m_initState == SetupState.ActiveNormal)
                {
                    // Ticket exchange happens only for normal connections. Its result can replace
                    // m_credentials before the same-user check below reads the user name.
                    result = PushPrelogonData();
                }
                else
                {
                    ft.Log("Skipping ticketing due to ACR.");
                }
            }

            if (result && !haveCookie)
            {
                string logonUser;
                string logonDomain;
                // Gets the user currently logged on at this machine, if any. An empty user name
                // skips the comparison below.
                Single<SessionManager>.instance.GetUser(out logonDomain, out logonUser);

                // The same-user check runs only when a user is logged on locally and
                // the client supplied a user name. Only DIFFERENT_USER rejects the session.
                if (!string.IsNullOrEmpty(logonUser) && !string.IsNullOrEmpty(m_credentials.UserName))
                {
                    BizLogic.UserIdentityResult sameUserResult = BizLogic.IsSameUser(logonUser, logonDomain, m_credentials.UserName, m_credentials.DomainName);
                    if (sameUserResult == BizLogic.UserIdentityResult.DIFFERENT_USER)
                    {
                        result = false;
                    }

                    if(!result)
                    {
                        ft.Log("Same user check failed.  Logged on user is {0}, {1}. Logging in user is {2}, {3}",
                            logonUser, logonDomain, m_credentials.UserName, m_credentials.DomainName);
                    }
                }
            }

            if (!result)
            {
                // Any failure hands the display back to the local console and unregisters the
                // display manager, so OnCommand stops forwarding redraws to it.
                display.SwitchDisplayToLocal();
                Single<SessionManager>.instance.SetIcaDisplayManager(null);
            }

            ft.Exit("Return:{0}", result);
            return result;
        }

        private bool VcBind(uint SessionId)
        {
            // Queues AsyncBindVCD on the pool and returns true at once. A true m_Bound therefore
            // means the bind was scheduled, not finished; m_cdmWaitBind tells waiters when it has
            // ended.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Single<Utils.CtxThreadPool>.instance.QueueUserWorkItem(AsyncBindVCD, SessionId);
            ft.Exit();
            return true;
        }

        private void AsyncBindVCD(Object state)
        {
            // Runs on a pool thread. It configures and binds the virtual channel drivers for the
            // session ID passed as state, then sets the CDM wait event whatever the bind result.
            // Finally it unbinds the drive mapping channel when user policy disallows drive
            // redirection. The state must be a boxed uint, which VcBind supplies.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            uint SessionId = (uint)state;
            ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Configuring virtual channel drivers");
            Single<VCDManager>.instance.Configure();


            ft.Log(FunctionTraceLevel.Short, "Session Checkpoint: Binding virtual channel drivers");
            if (!Single<VCDManager>.instance.Bind(SessionId))
            {
                ft.Log(FunctionTraceLevel.Error, "Bind failed");                
            }
            // Release the cdmWaitBind Event. Note that we do not have a separate flag
            // to know if the executing thread has already set the event.
            try
            {
                // The field is null after disposal, so a bind finishing later skips the set. Any
                // exception here, such as one from a handle already closed, is logged and the
                // method continues.
                if (m_cdmWaitBind != null)
                    m_cdmWaitBind.Set();
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            // Check if client drive mapping should be enabled
            // If the client drive mapping is not enabled, the CDM virtual
            // channel should be disabled
            bool allowDriveRedir = false;
                        

            // Policy is read for this session ID. When AllowDriveRedir is false, the CDM channel
            // is unbound only after the wait event has already been set.
            Obrotro.ICA.VCPoliciesAccessors usrVcSettings = new Obrotro.ICA.VCPoliciesAccessors((int)SessionId);
            allowDriveRedir = usrVcSettings.AllowDriveRedir; 

            if (allowDriveRedir == false)
            {
                DisableCdmVirtualChannel();
            }


            ft.Exit();
        }

        /// <summary>
        /// Update session with latest user policy hot cache values.
        /// </summary>
        public void UpdateHotCache()
        {
            // Each call re-reads one policy value into the shared hot cache. These cover audio
            // quality and mapping, microphone, wallpaper, window animation and dragging, and
            // multimedia buffering.
            Single<HotCache>.instance.UpdateClientAudioQuality();
            Single<HotCache>.instance.UpdateClientAudioQualityPolicy();
            Single<HotCache>.instance.UpdatePolicyDisableClientAudioMapping();
            Single<HotCache>.instance.UpdatePolicyTurnOnClientAudioMicrophone();
            Single<HotCache>.instance.UpdatePolicyTurnOffWallpaper();
            Single<HotCache>.instance.UpdatePolicyTurnOffMenuWindowAnimation();
            Single<HotCache>.instance.UpdatePolicyDoNotShowWindowContentsWhileDragging();
            Single<HotCache>.instance.UpdateSpeedScreenMultimediaEnabled();
            Single<HotCache>.instance.UpdateSpeedScreenMultimediaShadowDisable();
            Single<HotCache>.instance.UpdateSpeedScreenMultimediaUseDefaultBufferSize();
            Single<HotCache>.instance.UpdateSpeedScreenMultimediaUserBufferSize();
        }

        /// <summary>
        /// Re-push CDM policies to WD from updated unmanaged code policy structure
        /// </summary>
        /// <returns>True if succeeded, false if failed</returns>
        public bool RefreshCdmPolicies(uint SessionID)
        {
            // Passes this session's stack and the given ID to the CDM policy helper and returns
            // that helper's success flag.
            return ICA.IcaCdmPolicy.PushCdmPoliciesToWd(m_stack, SessionID);
        }

        internal bool GetElapsedInputTimeInMilliSeconds(out ulong timeSinceLastInput)
        {
            // Asks the stack how long it has been since the last client input, using the same
            // structure for the input and output buffers. When the stack is null or the IOCTL
            // fails, it outputs 0 and returns false. TimerHandler compares the value with
            // m_idleTimeOut, so both are in milliseconds.
            ICA.ICA_TIME_SINCE_LAST_INPUT timeSinceLastInputStruct = new ICA.ICA_TIME_SINCE_LAST_INPUT();

            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool result = false;
            timeSinceLastInput = 0;            

            using (Win32.UnmanagedBuffer inBuffer = Win32.UnmanagedBuffer.AllocCopy(timeSinceLastInputStruct, MethodInfo.GetCurrentMethod()))
            using (Win32.UnmanagedBuffer outBuffer = Win32.UnmanagedBuffer.AllocCopy(timeSinceLastInputStruct, MethodInfo.GetCurrentMethod()))
            {
                if (m_stack != null)
                {
                    result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_STACK_QUERY_TIME_SINCE_LAST_INPUT, inBuffer, outBuffer);
                }
                if (result)
                {
                    outBuffer.ToStructure(0, ref timeSinceLastInputStruct);
                    timeSinceLastInput = timeSinceLastInputStruct.timeSinceLastInput;

                    result = true;
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_QueryTimeSinceLastInputError);
                    timeSinceLastInput = 0;
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Shutdown looping.
        /// </summary>
        private void Shutdown()
        {
            // Runs its body only once, guarded by m_shutdown. The first call sets the flag and the
            // Shutdown event, so Main wakes before its one-second timeout. It then waits up to
            // m_ShutdownTimeout ms and aborts the thread if it is still alive. The join is skipped
            // on the session thread itself, which cannot finish while joining itself. If Main
            // already set the flag after a SAS, timeout or disconnect, later calls skip signalling
            // and joining.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if (!m_shutdown)
            {
                m_shutdown = true;
                m_events[(int)EventType.Shutdown].Set();
                if (m_sessionThread != null && m_sessionThread != Thread.CurrentThread && m_sessionThread.IsAlive)
                {
                    if (!m_sessionThread.Join((int)m_ShutdownTimeout))
                    {
                        ft.Log(FunctionTraceLevel.Error, "Session shutdown timed out - Aborting thread");
                        m_sessionThread.Abort();
                    }
                    m_sessionThread = null;
                }
            }
            ft.Exit();
        }

        //the timer handler function
        //this function will check for both the idle time and the connection timer
        //this function is needed here instead of session manager as there is no way of stopping
        //the timer from session manager (as we do not have access to the session object)
        private void TimerHandler(object sender, ElapsedEventArgs e)
        {
            // Runs on a pool thread each time the one-shot timer fires. The connection check
            // compares elapsed time since m_sessionStartTime with m_connectionTimeOut. The idle
            // check compares the stack's time since last input with m_idleTimeOut. Each branch
            // either stops the timer and signals Main, or starts the timer for another minute.
            // Example: a 30-minute connection policy gives 1,800,000 ms, so the first tick after
            // 30 minutes of session time sets ConnectionTimeOut.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //
            // Double check if the timer is disabled
            // 
            if ( m_sessionTimerActive )
            {

                //check if idle timer is enabled
                if (m_connectionTimerEnabled)
                {
                    //calculate the time from when the session is started
                    //calculate the difference ... if > timeout ... m_events[(int)EventType.ConnectionTimeOut].Set();
                    DateTime currentTime = DateTime.UtcNow;


                    // The comparison is strict, so elapsed time exactly equal to the limit does
                    // not fire yet.
                    if ((currentTime.Subtract(m_sessionStartTime)).TotalMilliseconds > m_connectionTimeOut)
                    {
                        //disable timer
                        m_sessionTimerActive = false;
                        m_sessionTimer.Stop();

                        // Main serves this event by setting m_shutdown and asking the session
                        // manager to disconnect the ICA user. Event 9035 records the expiry.
                        m_events[(int)EventType.ConnectionTimeOut].Set();
                        ft.Log("Connection timer expired");

                        m_eventLogger.WriteEvent(9035L, null, EventLogEntryType.Information);
                    }
                    else if (!m_idleTimerEnabled)
                    {
                        //activate the timer for another timeout value
                        m_sessionTimer.Start();
                    }
                }

                // When only the connection timer is enabled, the branch above restarts the timer
                // every 60 seconds until the connection limit passes.
                if (m_idleTimerEnabled)
                {
                    ulong timeSinceLastInput = 0;
                    // A fresh input time is queried on every tick, so any client input since the
                    // previous tick restarts the idle count.
                    bool result = GetElapsedInputTimeInMilliSeconds(out timeSinceLastInput);
                    if (result)
                    {
                        // Example: a 15-minute policy makes m_idleTimeOut 900,000, so 900,001 ms
                        // without input sets IdleTimeOut on the next tick, and event 9034 is
                        // logged.
                        if ( timeSinceLastInput > m_idleTimeOut )
                        {
                            //disable idle timer
                            m_sessionTimerActive = false;
                            m_sessionTimer.Stop();

                            m_events[(int)EventType.IdleTimeOut].Set();
                            ft.Log("Idle timer expired");
                            m_eventLogger.WriteEvent(9034L, null, EventLogEntryType.Information);
                        }
                        else
                        {
                            //activate the timer for another timeout value
                            m_sessionTimerActive = true;
                            m_sessionTimer.Start();
                        }
                    }
                    else
                    {
                        //if the query fails, reset the session timer
                        ft.Log(Portica.Properties.Resources.Timers_QueryTimeSinceLastInputFailed);

                        // A failed query is not treated as idle time; the timer simply runs for
                        // another minute.
                        m_sessionTimerActive = true;
                        m_sessionTimer.Start();
                    }
                }
            }

        }

        internal bool InitializeConnectionTimers( int sessionID )
        {
            // Reads both timer policies for the session, converts minutes to milliseconds, and
            // starts the shared one-shot timer when at least one is enabled. It returns true in
            // every path. A read error on an interval leaves it at 0, which the clamp below raises
            // to one minute.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bResult = true;

            m_connectionTimerEnabled = false;
            ft.Log("Retrieving timer values.  Session ID={0}", sessionID);

            //initialize the variables
            ICAPoliciesAccessors sessionAccessor = new ICAPoliciesAccessors(sessionID);
            // The connection timer's enabled flag is read first, and its interval is read only
            // when that flag is true.
            m_connectionTimerEnabled = sessionAccessor.EnableSessionConnectionTimer;
            ft.Log("Enable Session Connection Timer={0}", m_connectionTimerEnabled);

            if (m_connectionTimerEnabled)
            {
                //Policy is in minutes, but timer values are in milliseconds.
                uint connectionTimeInMinutes = 0;
                try
                {
                    connectionTimeInMinutes = (uint)sessionAccessor.SessionConnectionTimerInterval;
                    ft.Log("Session Connection Timer Interval= {0} minutes.", connectionTimeInMinutes);
                }
                catch (UnauthorizedAccessException e)
                {
                    ft.Except(e);
                }
                catch (InvalidOperationException e)
                {
                    ft.Except(e);
                }
                m_connectionTimeOut = connectionTimeInMinutes;

                // Values under one minute become one minute, so a zero policy value never produces
                // a timeout on the first tick.
                if (m_connectionTimeOut < 1)
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_ConnectionTimeOutTooSmall);
                    m_connectionTimeOut = 1;
                }

                if (m_connectionTimeOut > MaximumTimerInterval)
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_ConnectionTimeOutTooBig);
                    m_connectionTimeOut = MaximumTimerInterval;
                }

                // Example: 30 minutes times 60,000 gives 1,800,000 ms.
                m_connectionTimeOut *= (ulong)1E3 * 60; /* ms / minute */

                // The connection clock starts here, when policy is read, not at the first timer
                // tick.
                m_sessionStartTime = System.DateTime.UtcNow;

            }
            else
            {
                ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_ConnectionTimerDisabled);
            }

            m_idleTimerEnabled = false;
            //initialize the variables
            try
            {
                // Read inside the try, so an access or state error leaves the idle timer disabled.
                m_idleTimerEnabled = sessionAccessor.EnableSessionIdleTimer;
                ft.Log("Enable Session Idle Timer={0}", m_idleTimerEnabled);

            }
            catch (UnauthorizedAccessException e)
            {
                ft.Except(e);
            }
            catch (InvalidOperationException e)
            {
                ft.Except(e);
            }

            //
            // If user idle timer is enabled, load idle timer settings
            //
            if (m_idleTimerEnabled)
            {
                //Policy is in minutes, but timer values are in milliseconds.
                uint idleTimeInMinutes = 0;
                try
                {
                    idleTimeInMinutes = (uint)sessionAccessor.SessionIdleTimerInterval;
                    ft.Log("Session Idle Timer Interval= {0} minutes.", idleTimeInMinutes);
                }
                catch (UnauthorizedAccessException e)
                {
                    ft.Except(e);
                }
                catch (InvalidOperationException e)
                {
                    ft.Except(e);
                }
                m_idleTimeOut = idleTimeInMinutes;

                if (m_idleTimeOut < 1)
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_IdleTimeOutTooSmall );
                    m_idleTimeOut = 1;
                }

                if (m_idleTimeOut > MaximumTimerInterval)
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_IdleTimeOutTooBig );
                    m_idleTimeOut = MaximumTimerInterval;
                }

                m_idleTimeOut *= (ulong)1E3 * 60; /* ms / minute */

            }
            else
            {
                ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.Timers_IdleTimerDisabled);
            }

            // Start timer up if either of the settings are set.
            if (m_idleTimerEnabled || m_connectionTimerEnabled)
            {
                // This is a one-shot timer with a 60-second interval. TimerHandler restarts it
                // while no enabled limit has been reached. Once a timeout fires,
                // the timer stays stopped.
                m_sessionTimer = new System.Timers.Timer();
                m_sessionTimer.Enabled = false; // We want to manually invoke. We do not want it to be periodic.  This eliminates the need for a Stop() call in the timer handler.
                m_sessionTimer.Interval = SessionTimerInterval;
                m_sessionTimer.AutoReset = false; // We need to auto reset after the user moves the mouse or hits a key.
                // The handler is attached before Start, so even the first tick reaches
                // TimerHandler.
                m_sessionTimer.Elapsed += new ElapsedEventHandler(TimerHandler);
                // Set before Start, because TimerHandler ignores ticks while this flag is false.
                m_sessionTimerActive = true;
                m_sessionTimer.Start();
            }
             
            return bResult;

        }

     
        /// <summary>
        /// Initialize Thinwire channel.
        /// </summary>
        /// <returns></returns>
        private bool InitializeThinwire()
        {
            // Opens its own Thinwire channel and requires that the channel is already bound. It
            // then sends the Thinwire settings table and the maximum colour depth. Only a failed
            // open or an unbound channel make it return false. Failures of the two setting IOCTLs
            // are logged, written as warnings 9092 and 9093, and ignored. The channel closes at
            // the end of the using block; SetThinwire opens another one later.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            using (VirtualChannel vcThinwire = new VirtualChannel("CTXTW  ", null, ThinwireBufferSize))
            {
                if (!vcThinwire.Open(m_connection))
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.ThinWireChannel_OpenFailed);
                }
                else
                {
                    if (vcThinwire.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_VIRTUAL_BOUND, null, null))
                    {
                        result = true;
                        Configuration.ConfigurationManager config = Single<Configuration.ConfigurationManager>.instance;

                        /////////////////
                        // Setup ThinWire registry settings.
                        //
                        ICA.ICA_TW_SETTINGS_DATA twRegData = new ICA.ICA_TW_SETTINGS_DATA();
                        // One slot per m_twParams entry, in the same order.
                        twRegData.TwRegSettings = new uint[m_twParams.GetLength(0)];

                        try
                        {
                            RegistryKey twKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBROTRO\PORTICA\THINWIRE", RegistryKeyPermissionCheck.ReadSubTree);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }

                        // Each slot first gets its default. ShimGetNumberValue may then replace it
                        // from policy, and names the shim does not handle go to the configuration
                        // manager, which reads into the same slot. Example: MinCount128B has no
                        // shim case, so it stays 512 unless configuration holds another value.
                        // MaxLVBMem comes from policy even when configuration also sets it.
                        for (int i = 0; i < m_twParams.GetLength(0); i++)
                        {
                            twRegData.TwRegSettings[i] = m_twParams[i].defaultValue;
                            if (!ShimGetNumberValue(m_twParams[i].configName, ref twRegData.TwRegSettings[i]))
                            {
                                config.GetNumberValue(m_twParams[i].configName, ref twRegData.TwRegSettings[i]);
                            }
                            ft.Log(FunctionTraceLevel.Short, "{0}={1}", m_twParams[i].configName,
                                twRegData.TwRegSettings[i]);
                        }


                        // Indices 13 and 14 end up with the graphics policy's frames per second
                        // and persistent cache threshold, whatever the loop produced for them.
                        twRegData.TwRegSettings[13] = 24; // Default value
                        Obrotro.ICA.GraphicsPoliciesAccessors gpolicy = new Obrotro.ICA.GraphicsPoliciesAccessors(LockSetting.No, CacheSetting.No);
                        twRegData.TwRegSettings[13] = (uint)gpolicy.FramesPerSecond;
                        ft.Log("MaxFramesPerSecond re-set to: {0}", twRegData.TwRegSettings[13]);
                        // Configure Persistent caching bandwidth threshold
                        twRegData.TwRegSettings[THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING] = DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS;
                        twRegData.TwRegSettings[THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING] = (uint)gpolicy.PersistentCache;

                        using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(twRegData, MethodInfo.GetCurrentMethod()))
                        {
                            result = vcThinwire.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_THINWIRE_SETTINGS, iData, null);
                            if (!result)
                            {
                                ft.Log(FunctionTraceLevel.Error, "IOCTL_ICA_SET_THINWIRE_SETTINGS failed.  Failure ignored.");
                                result = true;

                                m_eventLogger.WriteEvent(9092L, null, EventLogEntryType.Warning);
                            }
                        }

                        ICA.ICA_MAX_COLOR_DEPTH cData;
                        cData.reserved = 0;
                        // The colour depth sent is the fixed maximum constant, not the client's
                        // reported depth.
                        cData.MaxColorDepth = ICA.ICA_CONST.MAXIMUM_COLOR_DEPTH;
                        using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(cData, MethodInfo.GetCurrentMethod()))
                        {
                            result = vcThinwire.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_MAX_COLOR_DEPTH, iData, null);
                            if (!result)
                            {
                                ft.Log(FunctionTraceLevel.Error, "IOCTL_ICA_SET_MAX_COLOR_DEPTH failed for {0}bpp.  Failure ignored.", cData.MaxColorDepth);

                                m_eventLogger.WriteEvent(9093L, null, EventLogEntryType.Warning);
                                result = true;
                            }
                        }
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.ThinWireChannel_NotBound);
                    }
                }
            }

            ft.Exit("Return:{0}", result);
            return result;
        }

        private string GetLicensingModel()
        {
            // Reads LicensingModel from the agent's State key under HKLM. Any failure, including a
            // missing key or value, is logged and yields an empty string.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            string model = "";

            try
            {
                RegistryKey hkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\State", RegistryKeyPermissionCheck.ReadSubTree);                
                model = hkey.GetValue("LicensingModel").ToString();
            }
            catch (Exception e)
            {
                ft.Except(e);
            }

            ft.Exit("Return:{0}", model);
            return model;
        }

        /// <summary>
        /// Initialise client data from ICA stack and push it to the portica configuration.
        /// </summary>
        /// <returns></returns>
        private bool InitClientData()
        {
            // Fetches the client's configuration from the stack and spreads it two ways: as
            // session parameters through PolicyWriter, and as a ConfigurationDocument applied to
            // the configuration manager. It then reads the WAN scaler settings, the monitor layout
            // and the client credentials. It returns true only when GetClientData, the
            // configuration update and GetCredentials all succeed. A PolicyWriter exception is
            // only logged, and a missing WAN scaler config or layout leaves defaults in place.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            // A new value is created on each call, so data from an earlier fetch does not survive
            // a failed one.
            m_clientConfig = new ICA.PICADDAPI_CONFIG();
            if (m_stack.GetClientData(ref m_clientConfig))
            {
                Configuration.ConfigurationDocument config = new Configuration.ConfigurationDocument();
                ft.Log(FunctionTraceLevel.Short, "ClientName {0} SerialNumber {1}", m_clientConfig.ClientName, m_clientConfig.SerialNumber);

                //
                // Push client configuration into registry.
                // 
                try
                {
                    Obrotro.ICA.PicaSessionParametersAccessors picaSessionParamsAccessor = new Obrotro.ICA.PicaSessionParametersAccessors(LockSetting.No, CacheSetting.No);

		            int EncryptionLevel = m_clientConfig.ClientEncryptionLevel;


		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientName", m_clientConfig.ClientName);
		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientAddress", m_clientConfig.ClientAddress);
		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientDirectory", m_clientConfig.ClientDirectory);
		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "EncryptionLevel", EncryptionLevel);
		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientHardwareId", (int)m_clientConfig.SerialNumber);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientProductId", (int)m_clientConfig.ClientProductId);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "HRes", (int)m_clientConfig.HorizontalRes);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "VRes", (int)m_clientConfig.VerticalRes);
		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "WorkDirectory", m_clientConfig.WorkDirectory);
		            PolicyWriter.SetSetting(picaSessionParamsAccessor, "InitialProgram", m_clientConfig.InitialProgram);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientAddressFamily", (int)m_clientConfig.ClientAddressFamily);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "UIModuleVersionH", (int)m_clientConfig.WDVersionHigh);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "UIPreferredIconBPP", (int)m_clientConfig.PreferredIconBPP);
                    // The published name is derived from InitialProgram; for example, #Notepad
                    // stores Notepad, and a program without a leading # stores an empty string.
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "PublishedName", ParsePublishedName(m_clientConfig.InitialProgram));
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientVersion", m_clientConfig.ClientVersion);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "ClientBuildNumber", (int)m_clientConfig.ClientBuildNumber);
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "WanScalersPresent", m_clientConfig.bWanScalersPresent);

                    // The licensing model comes from the registry, not from the client, and is
                    // empty when the key or value cannot be read.
                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "LicensingModel", GetLicensingModel());

                    ft.Log(FunctionTraceLevel.Short, "HRes {0} VRes {1}", m_clientConfig.HorizontalRes.ToString(), m_clientConfig.VerticalRes.ToString());

                    // Only the seamless bit is written, so any other bits previously held in
                    // UIModuleFlags are replaced by 0.
                    int uiModuleFlags = 0;
                    if (m_clientConfig.IsSeamless)
                    {
                        uiModuleFlags |= (int)UiModuleFlags.UI_C2H_SEAMLESS;
                    }


                    PolicyWriter.SetSetting(picaSessionParamsAccessor, "UIModuleFlags", uiModuleFlags);
                }
                catch (Exception e)
                {
                    ft.Log(FunctionTraceLevel.Short, "{0}", e.ToString());
                }


                config.Set(ConfigClient.KeyboardLayout, m_clientConfig.KeyboardLayout);
                config.Set(ConfigClient.KeyboardType, m_clientConfig.KeyboardType);
                config.Set(ConfigClient.PreferredIconBPP, m_clientConfig.PreferredIconBPP);
                config.Set(ConfigClient.KeyboardSubType, m_clientConfig.KeyboardSubType);
                config.Set(ConfigClient.KeyboardFunctionKey, m_clientConfig.KeyboardFunctionKey);
                config.Set(ConfigClient.InputLocale, m_clientConfig.InputLocale);
                config.Set(ConfigClient.MaxColorDepth, m_clientConfig.MaxColorDepth);
                config.Set(ConfigClient.HorizontalResolution, m_clientConfig.HorizontalRes);
                config.Set(ConfigClient.VerticalResolution, m_clientConfig.VerticalRes);
                config.Set(ConfigClient.EncodingType, m_clientConfig.EncodingType);
                config.Set(ConfigClient.SerialNumber, m_clientConfig.SerialNumber);
                config.Set(ConfigClient.BuildNumber, m_clientConfig.ClientBuildNumber);
                config.Set(ConfigClient.Version, m_clientConfig.ClientVersion);
                config.Set(ConfigClient.HardwareId, m_clientConfig.ClientHardwareId);
                config.Set(ConfigClient.ProductId, (uint)m_clientConfig.ClientProductId);
                config.Set(ConfigClient.MousePresent, m_clientConfig.MousePresent);
                config.Set(ConfigClient.DoubleClick, m_clientConfig.ClientDoubleClickSupport);
                config.Set(ConfigClient.EnableWindowsKey, m_clientConfig.EnableWindowsKey);
                config.Set(ConfigClient.IsAutoReconnect, m_clientConfig.IsAutoReconnect);
                config.Set(ConfigClient.IsPassthrough, m_clientConfig.IsPassthrough);
                config.Set(ConfigClient.IsSeamless, m_clientConfig.IsSeamless);
                config.Set(ConfigClient.PromptForPassword, m_clientConfig.PromptForPassword);
                config.Set(ConfigClient.DisableCtrlAltDel, m_clientConfig.DisableCtrlAltDel);
                config.Set(ConfigClient.HighestVersion, (uint)m_clientConfig.HightestSupportedVersion);
                config.Set(ConfigClient.LowestVersion, (uint)m_clientConfig.LowestSupportedVersion);
                config.Set(ConfigClient.EncryptionLevel, (uint)m_clientConfig.ClientEncryptionLevel);
                config.Set(ConfigClient.Address, m_clientConfig.ClientAddress);
                config.Set(ConfigClient.AddressFamily, m_clientConfig.ClientAddressFamily);
                config.Set(ConfigClient.Name, m_clientConfig.ClientName);
                config.Set(ConfigClient.WDVersionHigh, m_clientConfig.WDVersionHigh);
                config.Set(ConfigClient.IcaBufferLength, m_clientConfig.ICABufferLength);
                config.Set(ConfigClient.Directory, m_clientConfig.ClientDirectory);

                config.Set(ConfigSession.InitialProgram, m_clientConfig.InitialProgram);
                config.Set(ConfigSession.PublishedName, ParsePublishedName(m_clientConfig.InitialProgram));
                config.Set(ConfigSession.WorkDirectory, m_clientConfig.WorkDirectory);

                // get wan scaler config
                m_sessionWanScalerConfig = new ICA.WANSCALER_QUERY_OPTIMIZED_OUTBUF();
                // The WAN scaler values are added to the document only when the stack returns
                // them. Otherwise m_sessionWanScalerConfig stays at its default.
                if (m_stack.GetWanScalerConfig(ref m_sessionWanScalerConfig))
                {
                    config.Set(ConfigSession.WanScalerIcaClientProtocolVersion, (uint)m_sessionWanScalerConfig.IcaClientProtocolVersion);
                    config.Set(ConfigSession.WanScalerIcaClientFlags, m_sessionWanScalerConfig.IcaClientFlags);
                    config.Set(ConfigSession.WanScalerClientWsProtocolVersion, (uint)m_sessionWanScalerConfig.ClientWsProtocolVersion);
                    config.Set(ConfigSession.WanScalerClientWsFlags, m_sessionWanScalerConfig.ClientWsFlags);
                    config.Set(ConfigSession.WanScalerServerWsProtocolVersion, (uint)m_sessionWanScalerConfig.ServerWsProtocolVersion);
                    config.Set(ConfigSession.WanScalerServerWsFlags, m_sessionWanScalerConfig.ServerWsFlags);
                    config.Set(ConfigSession.WanScalerCpsServerProtocolVersion, (uint)m_sessionWanScalerConfig.CpsServerProtocolVersion);
                    config.Set(ConfigSession.WanScalerCpsServerFlags, m_sessionWanScalerConfig.CpsServerFlags);
                    config.Set(ConfigSession.WanScalerCompressionDisabled, m_sessionWanScalerConfig.bCompressionDisabled);
                    config.Set(ConfigSession.WanScalerPrinterCompressionDisabled, m_sessionWanScalerConfig.bPrinterCompressionDisabled);
                    config.Set(ConfigSession.WanScalerFlowControlEnabled, m_sessionWanScalerConfig.bWanScalerFlowControlEnabled);
                }
                if (!m_stack.GetClientMonitorLayout(ref m_clientMonLayout))
                {
                    ft.Log("Failed to get Client Monitor Layout");
                }

                try
                {
                    Configuration.ConfigurationManager configMgr = Single<Configuration.ConfigurationManager>.instance;
                    // The document is turned into XML with root Config and schema Portica.xsd,
                    // then applied. AllocateIcaRedrawScreenMsg later reads colour depth and
                    // resolution back from this configuration.
                    configMgr.Update(config.CreateXml("Config", "Portica.xsd"));

                    ClientCredentials tempCredentials;
                    // m_credentials is replaced only when the stack returns credentials. That
                    // success is also what makes the method return true.
                    if (m_stack.GetCredentials(out tempCredentials, m_clientConfig))
                    {
                        m_credentials = tempCredentials;
                        result = true;
                    }
                }
                catch (Configuration.ConfigurationException e)
                {
                    ft.Except(e);
                }

            }

            ft.Exit();
            return result;
        }

        /// <summary>
        /// Parse published name from user configuration.
        /// </summary>
        /// <param name="initialProgram"></param>
        /// <returns></returns>
        private string ParsePublishedName(string initialProgram)
        {
            // Extracts a published application name from InitialProgram. Examples: #Notepad gives
            // Notepad, #"My App" /x gives My App, and text not starting with # gives an empty
            // string, as does # alone. When the opening quote has no closing quote after it, or
            // the quotes are empty, everything after the # is returned, quotes included.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            string publishedName = String.Empty;
            if (initialProgram.Length > 1 && initialProgram[0] == CTX_APP_DELIMITER)
            {
                if (initialProgram.Length > 2 && initialProgram[1] == CTX_APP_DELIMITER_LFN)
                {
                    // The search for the closing quote starts after the opening one. The test end
                    // > 2 requires at least one character between the quotes.
                    int end = initialProgram.IndexOf(CTX_APP_DELIMITER_LFN, 2);
                    if (end > 2)
                    {
                        publishedName = initialProgram.Substring(2, end - 2);
                    }
                    else
                    {
                        publishedName = initialProgram.Substring(1);
                    }
                }
                else
                {
                    publishedName = initialProgram.Substring(1);
                }
            }
            ft.Exit();
            return publishedName;
        }

        private bool PushPrelogonData()
        {
            // Builds client data from the client's address, name and serial number plus this
            // machine's name. It presents that data, with the client's ticket and launch
            // reference, to the SDK callback. An exception while building the data fails the step
            // before the callback is made. The ticket outcome decides the rest: an invalid ticket
            // fails with an error notification; a valid one discards the stack's credentials and
            // keeps the redeemed ones only if their password was consistent; any other outcome
            // keeps the credentials and succeeds.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            Sdk.ClientData clientData = null;
            try
            {
                clientData = new Sdk.ClientData(m_clientConfig.ClientAddress,
                            m_clientConfig.ClientName, m_clientConfig.SerialNumber, Environment.MachineName);

                ft.Log(FunctionTraceLevel.Short, "ClientName {0} SerialNumber {1}", m_clientConfig.ClientName, m_clientConfig.SerialNumber);

                result = true;
            }
            catch (FormatException)
            {
                ft.Log("Invalid IP address for client address");
            }
            catch (ArgumentNullException e)
            {
                ft.Log("Null client data supplied: {0}", e.Message);
            }
            catch (ArgumentException e)
            {
                ft.Log("Invalid client data supplied: {0}", e.Message);
            }

            if (result)
            {
                // The ticket comes from the credentials InitClientData fetched from the stack, so
                // that step must have filled m_credentials.
                Ticket sessionTicket = new Ticket(m_credentials.TicketType,
                        m_credentials.Ticket);
                CDE.IcaStressEvent.ExchangeTicketToCredential(m_SessionID);
                Sdk.PrelogonResult prelogonResult;
                result = Single<Sdk.SdkServer>.instance.Callback.PresentPrelogonData(clientData,
                                sessionTicket,
                                m_clientConfig.LaunchRef,
                                out prelogonResult);

                if (result)
                {
                    //next we check whether the "pass" is available.  if so, then we use that as the source for the password
                    //we then also replace the username/domain with the ones from STA
                    if (prelogonResult.TicketResult == Sdk.PrelogonResult.TicketingResult.InvalidAuthNTicket)
                    {
                        ft.Log("The ticket we supplied was invalid");
                        Single<Sdk.SdkServer>.instance.Callback.NotifyError(new Sdk.StackControlError(Sdk.StackControlError.ErrorReason.TicketValidationRequestFailed));
                        result = false; //bail!
                    }
                    else if (prelogonResult.TicketResult == Sdk.PrelogonResult.TicketingResult.ValidAuthNTicket)
                    {
                        // The stack's credentials are disposed before they are replaced. After a
                        // valid ticket, m_credentials is therefore either the redeemed set or
                        // null.
                        m_credentials.Dispose();
                        m_credentials = null;
                        if (prelogonResult.IsPassConsistent)
                        {
                            m_credentials = prelogonResult.TakeOwnershipOfCreds();
                            ft.Log("Redeemed credentials saved for later use.");
                            CDE.IcaStressEvent.ExchangeTicketToCredentialComplete(m_SessionID);
                        }
                        else
                        {
                            Single<Sdk.SdkServer>.instance.Callback.NotifyError(new Sdk.StackControlError(Sdk.StackControlError.ErrorReason.RedeemedPasswordProcessingError));
                            ft.Log("Redeemed credentials not set as the password could not be processed.");
                            result = false;
                        }
                    }
                }
            }

            ft.Exit();
            return result;
        }

        /// <summary>
        /// Sets the client details on the WD so that virtual channels, etc can be initialized correctly.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public bool SetClientDetails(string username, string domain)
        {
            // Sends the user name, domain and this machine's name to the stack. When there is no
            // stack, it does nothing and returns false.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            if (m_stack != null) // This can be null if the session is a shadow session.
            {
                ICA.PICADDAPI_CLIENT_DATA clientData = new ICA.PICADDAPI_CLIENT_DATA();
                clientData.UserName = username;
                clientData.Domain = domain;
                clientData.ServerName = Environment.MachineName;
                ft.Log("SetClientData User:{0} Domain:{1} Server:{2}", clientData.UserName, clientData.Domain, clientData.ServerName);
                result = m_stack.SetClientData(ref clientData);
            }

            ft.Exit();
            return result;
        }

        /// <summary>
        /// Withdraw client credentials structure from the session.
        /// </summary>
        /// <params></params>
        /// <returns>Credentials structure, if one is available. Otherwise null.</returns>
        public ClientCredentials TakeOwnershipOfCredentials()
        {
            // Hands the credentials to the caller, who then owns and must dispose them. A second
            // call returns null, and SafeDisposeObj no longer disposes what was taken.
            ClientCredentials creds = m_credentials;
            m_credentials = null;
            return creds;
        }

        public void UpdateUser(string domain, string username)
        {
            // Replaces the disconnect handle in m_events with the named global auto-reset event
            // and grants Modify on it to the given user and to LocalSystem. Nothing happens when
            // the domain or user name is empty. The swap and the close of the old handle happen
            // under m_eventsLock, so Main never waits on a closed handle. Every listed failure is
            // only logged and leaves the previous handle in place.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (!string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(username))
            {
                bool created;
                string accountName = domain + @"\" + username;
                //
                // Create disconnect event for user.
                //
                try
                {
                    EventWaitHandleAccessRule userRights = new EventWaitHandleAccessRule(
                        accountName,
                        EventWaitHandleRights.Modify,
                        AccessControlType.Allow);

                    // Quick hack to allow ICA session.  The UCDM no longer runs in client session
                    // context so it can't open the event until we set the rights accoridingly here.
                    EventWaitHandleAccessRule APIRights = new EventWaitHandleAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        EventWaitHandleRights.Modify,
                        AccessControlType.Allow);
                    
                    EventWaitHandleSecurity securitySettings = new EventWaitHandleSecurity();
                    securitySettings.AddAccessRule(userRights);
                    securitySettings.AddAccessRule(APIRights);
                    EventWaitHandle temp;

                    lock(m_eventsLock)
                    {
                        temp = m_events[(int)EventType.Disconnect];
                        // The new handle is stored before the old one is closed, so the slot is
                        // never left holding a closed handle.
                        m_events[(int)EventType.Disconnect] = new EventWaitHandle(false, EventResetMode.AutoReset, DISCONNECT_EVENT_NAME, out created, securitySettings);
                        temp.Close();
                    }
                }
                catch (IOException e)
                {
                    ft.Log("A Win32 error has occurred: {0}", e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    ft.Log("Unauthorized access to named event: {0}", e.Message);
                }
                catch (IdentityNotMappedException e)
                {
                    // Mono: no Windows account database maps the user's name to a SID.
                    ft.Log("User account not mapped: {0}", e.Message);
                }
                catch (WaitHandleCannotBeOpenedException e)
                {
                    ft.Log("Named event cannot be created: {0}", e.Message);
                }
                catch (NotSupportedException e)
                {
                    ft.Log("Not supported: {0}", e.Message);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    ft.Log("Invalid event rights: {0}", e.Message);
                }
                catch (ArgumentNullException e)
                {
                    ft.Log("Null reference: {0}", e.Message);
                }
                catch (ArgumentException e)
                {
                    ft.Log("Invalid argument: {0}", e.Message);
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Checks Thinwire capabilities for a generic server and client to log problems.  Then enables the client display.
        /// </summary>
        /// <returns></returns>
        private bool SetThinwire(DisplayManager display)
        {
            // Tells the Thinwire channel the requested and session resolution and colour depth,
            // then the client's monitor layout, and finally asks the display manager to redraw
            // with the client's screen settings. Failures of the two IOCTLs are logged as warnings
            // 9090 and 9091 but do not stop the switch. Only a failed channel open or a failed
            // redraw returns false, which logs error 9032 and notifies the SDK.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            ICA.ICA_REDRAW_SCREEN clientScreen = AllocateIcaRedrawScreenMsg();

            ICA.ICA_SESSION_RES_INFO resInfo = new ICA.ICA_SESSION_RES_INFO();
            resInfo.reserved = 0;
            resInfo.RequestedXRes = clientScreen.HorizontalResolution;
            resInfo.RequestedYRes = clientScreen.VerticalResolution;
            resInfo.RequestedBPP = clientScreen.BitsPerPixel;

            resInfo.SessionXRes = clientScreen.HorizontalResolution;
            resInfo.SessionYRes = clientScreen.VerticalResolution;
            // A session depth of 24 or more is raised to 32, while the requested depth keeps the
            // client's value. Example: a 24-bit client sends RequestedBPP 24 and SessionBPP 32,
            // and the redraw message also carries 32. A 16-bit client stays at 16 in both.
            if (clientScreen.BitsPerPixel >= 24)
            {
                clientScreen.BitsPerPixel = 32;
            }
            resInfo.SessionBPP = clientScreen.BitsPerPixel;
            resInfo.Reason = 0;

            using (VirtualChannel vcThinwire = new VirtualChannel("CTXTW  ", null, ThinwireBufferSize))
            {
                if (!vcThinwire.Open(m_connection))
                {
                    ft.Log(FunctionTraceLevel.Error, Portica.Properties.Resources.ThinWireChannel_OpenFailed);
                }
                else
                {
                    using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(resInfo, MethodInfo.GetCurrentMethod()))
                    {
                        result = vcThinwire.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_SESSION_RESOLUTION_INFO, iData, null);
                        if (!result)
                        {
                            ft.Log(FunctionTraceLevel.Error, "IOCTL ICA_SET_SESSION_RESOLUTION_INFO failed.");
                            result = true;
                            m_eventLogger.WriteEvent(9090L, null, EventLogEntryType.Warning);
                        }
                    }

                    if (result)
                    {
                        uint prefix = 4; // We must reserve for uint Length

                        // The buffer is the layout size plus the four reserved bytes, with the
                        // layout written after them. A zero-length buffer skips the IOCTL.
                        using (Win32.UnmanagedBuffer iData = new Win32.UnmanagedBuffer(m_clientMonLayout.Size + prefix, MethodInfo.GetCurrentMethod()))
                        {
                            m_clientMonLayout.ToUnmanagedBuffer(iData, prefix);
                            if (iData.Length != 0)
                            {
                                result = vcThinwire.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_MONITOR_LAYOUT_INFO, iData, null);
                                if (!result)
                                {
                                    ft.Log(FunctionTraceLevel.Error, "IOCTL ICA_SET_MONITOR_LAYOUT_INFO failed.");
                                    result = true;
                                    m_eventLogger.WriteEvent(9091L, null, EventLogEntryType.Warning);
                                }
                            }
                        }
                    }
                }
            }

            if (result)
            {

                //CDE: send event just before we switch display to remote
                CDE.IcaStressEvent.SwitchDisplayToRemote(m_SessionID);
                // Switches the display to the client using the message built from the
                // configuration and client data; this result is the method's result.
                result = display.RedrawScreen(clientScreen);
            }

            if (!result)
            {
                m_eventLogger.WriteEvent(9032L, null, EventLogEntryType.Error);
                Single<Sdk.SdkServer>.instance.Callback.NotifyError(new Sdk.StackControlError(Sdk.StackControlError.ErrorReason.FailedToEnableRemoteIcaDisplay));
                ft.Log(FunctionTraceLevel.Error, "Unable to enable remote ICA display.");
            }
            else
            {
                //CDE: send event just after we send a SetThinwire to indicate that remote display is fully operational
                CDE.IcaStressEvent.SwitchDisplayToRemoteComplete(m_SessionID);
            }

            ft.Exit("Return:{0}", result);
            return result;
        }

        /// <summary>
        /// Allocate and initialize structure used to send data to Portica.dll.
        /// </summary>
        /// <returns>Pointer to allocated memory.</returns>
        public ICA.ICA_REDRAW_SCREEN AllocateIcaRedrawScreenMsg()
        {
            // Builds the redraw-screen command from the colour depth and resolution held by the
            // configuration manager, which InitClientData filled. It adds the Thinwire 2 cache
            // sizes, client name and monitor layout from the fetched client data. Before
            // InitClientData has run, these fields hold defaults.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Configuration.ConfigurationManager config = Single<Configuration.ConfigurationManager>.instance;

            ICA.ICA_REDRAW_SCREEN clientScreen = new ICA.ICA_REDRAW_SCREEN();
            clientScreen.Cmd = ICA.ICA_CHANNEL_COMMAND.REDRAW_SCREEN;

            config.GetNumberValue(ConfigClient.MaxColorDepth, ref clientScreen.BitsPerPixel);
            config.GetNumberValue(ConfigClient.HorizontalResolution, ref clientScreen.HorizontalResolution);
            config.GetNumberValue(ConfigClient.VerticalResolution, ref clientScreen.VerticalResolution);
            clientScreen.Tw2CachePower = m_clientConfig.Tw2CachePower;
            clientScreen.Tw2CacheHandlePower = m_clientConfig.Tw2CacheHandlePower;
            clientScreen.Tw2MaxCacheObjSize = m_clientConfig.Tw2MaxCacheObjSize;
            clientScreen.Tw2MinDiskCacheObjSize = m_clientConfig.Tw2MinDiskCacheObjSize;

            clientScreen.ClientName = m_clientConfig.ClientName;
            clientScreen.MonitorLayout = m_clientMonLayout;

            ft.Exit();
            return clientScreen;
        }

        /// <summary>
        /// Sets the ACRCookie into the stack, so it can be used when the current aection ends.
        /// </summary>
        /// <param name="cookie">ACR cookie.</param>
        /// <returns>True if succeeded. False otherwise.</returns>
        public bool SetCookie(ref ICA.ACRCOOKIE cookie)
        {
            // Stores an ACR cookie in the stack, but only after QueryCookieCapability confirms
            // cookie support. Without support it returns false and sends nothing.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            uint cookieSize = 0;
            result = QueryCookieCapability(out cookieSize);
            if (result)
            {
                using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(cookie, MethodInfo.GetCurrentMethod()))
                {
                    result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_COOKIE, iData, null);
                }
            }

            ft.Exit("{0}, return {1}", MethodInfo.GetCurrentMethod(), result.ToString());
            return result;
        }

        /// <summary>
        /// Queries whether the WD supports cookies and how large they can be.
        /// </summary>
        /// <param name="cookieSize">Maximum size of cookie that WD supports.</param>
        /// <returns>True if cookies are supported. False, otherwise.</returns>
        private bool QueryCookieCapability(out uint cookieSize)
        {
            // Version 0 in the reply means the stack has no cookie support. Otherwise cookieSize
            // is the largest cookie it accepts, which GetCookie uses to size its buffer.
            // cookieSize stays 0 whenever false is returned.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            cookieSize = 0;
            ICA.ICA_COOKIE_CAPABILITY cookieCapability = new ICA.ICA_COOKIE_CAPABILITY();

            using (Win32.UnmanagedBuffer output = Win32.UnmanagedBuffer.AllocCopy(cookieCapability, MethodInfo.GetCurrentMethod()))
            {
                result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_QUERY_COOKIE_CAPABILITY, null, output);

                if (result)
                {
                    output.ToStructure(0, ref cookieCapability);
                    if (cookieCapability.Version == 0)
                    {
                        result = false;
                        ft.Log(FunctionTraceLevel.Full, "Cookies are not supported. Version {0}, MaxCookieSize {1}",
                             cookieCapability.Version,
                            cookieCapability.MaxCookieSize);
                    }
                    else
                    {
                        cookieSize = cookieCapability.MaxCookieSize;
                        ft.Log(FunctionTraceLevel.Full, "Cookies are supported. Version {0}, MaxCookieSize {1}",
                            cookieCapability.Version,
                          cookieSize);
                    }
                }
            }

            ft.Exit("{0}, return {1}", MethodInfo.GetCurrentMethod(), result.ToString());
            return result;
        }

        /// <summary>
        /// Gets a cookie from the stack. For an ACR connection.
        /// </summary>
        /// <param name="cookie">Cookie structure used for setting cookies. Only valid if result is true.</param>
        /// <returns>True if cookie is available, false otherwise.</returns>
        private bool GetCookie(out ICA.ACRCOOKIE cookie)
        {
            // Starts from a new default cookie, then asks the stack for its cookie only when
            // QueryCookieCapability reports support.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            uint cookieSize = 0;
            cookie = new ICA.ACRCOOKIE();

            result = QueryCookieCapability(out cookieSize);

            if (result)
            {
                // The buffer is sized by MaxCookieSize, the largest cookie the stack accepts.
                using (Win32.UnmanagedBuffer unmanagedCookie = new Win32.UnmanagedBuffer(cookieSize, MethodInfo.GetCurrentMethod()))
                {
                    result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_QUERY_COOKIE, null, unmanagedCookie);
                    if (result)
                    {
                        // A successful IOCTL that returns an empty buffer means no cookie exists,
                        // which makes this an ordinary non-ACR connection.
                        if (unmanagedCookie.Length > 0)
                        {
                            unmanagedCookie.ToStructure(0, ref cookie);
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Full, "{0} no cookie available.", MethodInfo.GetCurrentMethod());
                            result = false;
                        }
                    }
                }
            }

            ft.Exit("{0}", result);
            return result;
        }

        /// <summary>
        /// Wait for events.
        /// </summary>
        private void Main()
        {
            // Body of the session thread. It queues the first command read, then loops until
            // m_shutdown, waiting up to one second at a time on all handles. The bound means a
            // flag set elsewhere without a signal is noticed within a second. Holding m_eventsLock
            // during the wait means UpdateUser and SetPendingShutdown change the array only
            // between waits. The listed exceptions, including the abort from Shutdown, are logged
            // and end the thread.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try 
            {
                m_vcCommand.QueueRead();
                while (!m_shutdown)
                {
                    int result = 0;
                    lock(m_eventsLock)
                    {
                        result = EventWaitHandle.WaitAny(m_events, new TimeSpan(0, 0, 1), true);
                    }
                    // Checked again after the wait, so a shutdown requested during the wait wins
                    // over any event that fired at the same time.
                    if(m_shutdown)
                    {
                        break;
                    }
                    if(WaitHandle.WaitTimeout != result)
                    {
                        switch ((EventType)result)
                        {
                            case EventType.Shutdown:
                                // Shutdown only wakes the loop; the flag that Shutdown already set
                                // ends it at the next check.
                                ft.Log("Shutdown");
                                break;
                            case EventType.LocalSAS:
                                ft.Log("Local SAS detected");
                                // A local SAS ends the loop without asking the session manager to
                                // disconnect.
                                m_shutdown = true;
                                break;
                            case EventType.Command:
                                // The completed read is handled on this thread, and OnCommand's
                                // return value decides whether reading continues.
                                m_vcCommand.OnReadComplete();
                                break;
                            case EventType.ConnectionTimeOut:
                                ft.Log("Connection Timer has expired");
                                m_shutdown = true;
                                // Both timeout cases end the loop and ask the session manager to
                                // disconnect the ICA user.
                                Single<SessionManager>.instance.DisconnectIcaUser();
                                break;
                            case EventType.IdleTimeOut:
                                ft.Log("Idle Timer has expired");
                                m_shutdown = true;
                                Single<SessionManager>.instance.DisconnectIcaUser();
                                break;
                            case EventType.Disconnect:
                                ft.Log("User initiated disconnect");
                                m_shutdown = true;
                                // Reports the disconnect through ConnectionBroke with reason
                                // Disconnect.
                                m_ConnectionBroke(new BrokenCnxnArgs(ICA.BROKENCLASS.Disconnect));
                                break;
                            case EventType.KeyboardAttached:
                                ft.Log("Keyboard attached in the middle of an ICA session.");
                                // A keyboard or mouse attached during the session is switched to
                                // the remote side.
                                Single<KVMControl>.instance.SetKeyboardToRemote();
                                break;
                            case EventType.MouseAttached:
                                ft.Log("Mouse attached in the middle of an ICA session.");
                                Single<KVMControl>.instance.SetMouseToRemote();
                                break;
                            default:
                                ft.Log("Invalid wait index:{0}", result);
                                break;
                        }
                    }
                }
            }
            catch (NotSupportedException e)
            {
                ft.Except(e);
            }
            catch (ArgumentNullException e)
            {
                ft.Except(e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                ft.Except(e);
            }
            catch (AbandonedMutexException e)
            {
                ft.Except(e);
            }
            catch (InvalidOperationException e)
            {
                ft.Except(e);
            }
            catch (ArgumentException e)
            {
                ft.Except(e);
            }
            catch (ThreadAbortException e)
            {
                ft.Except(e);
            }

            ft.Exit("Session thread finished.");
        }

        /// <summary>
        /// Receive command data from client.
        /// </summary>
        /// <param name="data">Client data.</param>
        /// <returns>Return true to continue reading. False to stop.</returns>
        private bool OnCommand(Win32.UnmanagedBuffer data)
        {
            // The first byte of the buffer selects the command. Each handled command trims
            // data.Length to the size of its structure or declared payload before passing the
            // buffer on. Returning !m_shutdown stops further reads once a broken connection
            // arrives or the session is shutting down. Ping and client-info commands are accepted
            // and ignored.
            ICA.ICA_CHANNEL_COMMAND command   = (ICA.ICA_CHANNEL_COMMAND)Marshal.ReadByte(data.Address);
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Short, "Command:{0}", command.ToString());
            switch (command)
            {
                case ICA.ICA_CHANNEL_COMMAND.BROKEN_CONNECTION:
                    // Set before SetBrokenReason runs, so Main and this method's return value both
                    // see the session ending even while the subscribers are running.
                    m_shutdown = true;
                    data.Length = (uint)Marshal.SizeOf(typeof(ICA.ICA_BROKEN_CONNECTION));
                    SetBrokenReason(data);
                    break;
                case ICA.ICA_CHANNEL_COMMAND.REDRAW_RECTANGLE:
                case ICA.ICA_CHANNEL_COMMAND.REDRAW_EXTENDED_RECTANGLE:
                    // Redraws are forwarded only while the session runs and a display manager is
                    // registered. Otherwise they are dropped.
                    if (!m_shutdown)
                    {
                        data.Length = (uint)Marshal.SizeOf(typeof(ICA.ICA_REDRAW_RECTANGLE));
                        DisplayManager display = Single<SessionManager>.instance.GetIcaDisplayManager();
                        if (display != null)
                        {
                            display.RedrawExtendedRectangle(data);
                        }
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "REDRAW_RECTANGLE discarded due to shutdown");
                    }
                    break;
                case ICA.ICA_CHANNEL_COMMAND.DISPLAY_IOCTL:
                    if (!m_shutdown)
                    {
                        ICA.ICA_DISPLAY_IOCTL displayIoctlHeader = new ICA.ICA_DISPLAY_IOCTL();
                        int displayIoctlHeaderSize = Marshal.SizeOf(displayIoctlHeader);
                        // The payload is used only after two checks: the buffer must hold the
                        // whole header, and the header plus the declared payload size must fit in
                        // what arrived. The sum is computed in ulong, so a large
                        // cbDisplayIOCtlData cannot wrap. Example: with a header of H bytes and
                        // cbDisplayIOCtlData 100, the command is forwarded only if at least H+100
                        // bytes arrived, and data.Length is then cut to exactly H+100.
                        if (data.Length < displayIoctlHeaderSize)
                        {
                            ft.Log(FunctionTraceLevel.Error, "DISPLAY_IOCTL discarded: {0} bytes received, header needs {1}", data.Length, displayIoctlHeaderSize);
                            break;
                        }
                        data.ToStructure(0, ref displayIoctlHeader);
                        ulong displayIoctlLength = (ulong)displayIoctlHeaderSize + (ulong)displayIoctlHeader.cbDisplayIOCtlData;
                        if (displayIoctlLength > data.Length)
                        {
                            ft.Log(FunctionTraceLevel.Error, "DISPLAY_IOCTL discarded: declared length {0} exceeds received length {1}", displayIoctlLength, data.Length);
                            break;
                        }
                        data.Length = (uint)displayIoctlLength;
                        DisplayManager display = Single<SessionManager>.instance.GetIcaDisplayManager();
                        if (display != null)
                        {
                            display.FowardDisplayIoctl(data);
                        }
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "DISPLAY_IOCTL discarded due to shutdown");
                    }
                    break;
                case ICA.ICA_CHANNEL_COMMAND.PING_CLIENT:
                    break;
                case ICA.ICA_CHANNEL_COMMAND.NEW_CLIENTINFO:
                    break;
                case ICA.ICA_CHANNEL_COMMAND.PING_CLIENT_TIMEOUT:
                    break;
                default:
                    break;
            }

            ft.Exit();
            return !m_shutdown;
        }

        private void SetBrokenReason(Win32.UnmanagedBuffer data)
        {
            // Marks the ICA session as not running and clears the smart card flag in the hot cache
            // before decoding the reason, so both happen whatever the reason is. Unexpected or
            // Unknown reasons also emit a broken-connection stress event. The reason is kept for
            // BrokenReason and passed to ConnectionBroke subscribers, if there are any.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Single<HotCache>.instance.SetIsIcaSessionRunning(false, -1);
            Single<HotCache>.instance.IsSmartCard = false;
            CDE.IcaStressEvent.IcaDisconnect(uint.MaxValue); //send the ICA_DISCONNECT event first

            ICA.ICA_BROKEN_CONNECTION broken = new ICA.ICA_BROKEN_CONNECTION();
            data.ToStructure(0, ref broken);
            m_brokenReason = broken.Reason;
            ft.Log(FunctionTraceLevel.Full, "BrokenReason is {0}", m_brokenReason);

            if (m_brokenReason == ICA.BROKENCLASS.Unexpected || m_brokenReason == ICA.BROKENCLASS.Unknown)
            {
                CDE.IcaStressEvent.BrokenConnection(uint.MaxValue);
            }

            if (m_ConnectionBroke != null)
            {
                m_ConnectionBroke(new BrokenCnxnArgs(m_brokenReason));
            }

            ft.Exit();
        }

        /// <summary>
        /// Dispose of what we have initialised.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void SafeDisposeObj(bool disposing)
        {
            // Releases resources in a fixed order. Managed parts are cleaned only when disposing:
            // Shutdown runs first, so the session thread has stopped waiting before its handles
            // are closed, then the event handles and the CDM wait event are closed. Credentials,
            // the timer, printer connections, the virtual channel bind, the command channel, the
            // stack and finally the connection are released in either case.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if (disposing)
            {
                Shutdown();
                // After SetPendingShutdown the array holds only the first six handles, because the
                // keyboard and mouse handles were already closed there.
                foreach (EventWaitHandle waitHandle in m_events)
                {
                    waitHandle.Close();
                }
                m_events = null;
                if (m_cdmWaitBind != null)
                {
                    m_cdmWaitBind.Close();
                    m_cdmWaitBind = null;
                }
            }

            if (m_credentials != null)
            {
                m_credentials.Dispose();
                m_credentials = null;
            }

            if (m_sessionTimer != null)
            {
                // The active flag is cleared before Stop, so a tick already queued does nothing.
                m_sessionTimerActive = false;
                m_sessionTimer.Stop();
                m_sessionTimer.Close();
                m_sessionTimer = null;
            }

            ft.Log(FunctionTraceLevel.Summary, "Disconnect printers for session:{0}", m_SessionID);

            CtxPrn.DisconnectSession(m_SessionID);
           
            if (m_Bound == true)
            {
                ft.Log("Unbinding virtual channels for session {0}", m_SessionID);
                Single<VCDManager>.instance.Unbind(m_SessionID);
                m_Bound = false;
            }

            if (m_vcCommand != null)
            {
                m_vcCommand.Dispose();
                m_vcCommand = null;
            }

            if (m_stack != null)
            {
                // Graphics are disabled only if Initialize reached the display switch. The stack
                // is then disposed before the connection.
                if (m_enabledGraphics)
                {
                    m_stack.DisableGraphics();
                }

                m_stack.Dispose();
                m_stack = null;
            }

            if (m_connection != null)
            {
                m_connection.Dispose();
                m_connection = null;
            }

            ft.Exit();
        }

        /// <summary>
        /// m_SessionId was not being initialized because FindSession was never called in C# space for proper session order.
        /// </summary>        
        public bool SetSessionID()
        {
            // Tells the stack which session this connection belongs to, using m_SessionID, so that
            // field must be set first. It returns false without a stack. Initialize calls it, and
            // NotifyNewSession calls it again after the ID changes.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Log("SessionID = {0}", m_SessionID);
            bool result = false;

            if (m_stack != null) // If it is a shadow, then the stack isn't available
            {
                ICA.ICA_SESSIONID_DATA icaSessionData = new ICA.ICA_SESSIONID_DATA();
                
                icaSessionData.Reserved = 0;
                icaSessionData.SessionId = m_SessionID;

                using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(icaSessionData, MethodInfo.GetCurrentMethod()))
                {
                    result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_SESSION_LOGONID, iData, null);
                }

                ft.Log("SetSessionID setting session ID to {0}", m_SessionID);
            }

            ft.Exit();
            return result;
        }
       
        /// <summary>
        /// Method for determining if the server side ipaddress matches the client side
        /// ip address in the case where the client IP address is a local IP address and the
        /// server IP address is local.  This is done to avoid connecting a client to itself.
        /// </summary>
        /// <returns></returns>
        private bool IsClientSameAsServer()
        {
            // Detects a client that is this machine. It returns true only when both addresses
            // count as local under IsAddressLocal and the client name equals the host name,
            // ignoring case. Example: a client named HOST01 on a machine whose host name is host01
            // gives true when its addresses are local; the same addresses with a different client
            // name give false.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;
            IPAddress clientIPAddress = null;
            IPAddress remoteIPaddress = this.m_RemoteIPAddr;

            if (remoteIPaddress != null || IPAddress.TryParse(m_clientConfig.ClientAddress, out clientIPAddress))
            {
                if (clientIPAddress != null )
                    ft.Log(FunctionTraceLevel.Full, "Client IP Address {0}", clientIPAddress.ToString() );

                if (remoteIPaddress != null )
                    ft.Log(FunctionTraceLevel.Full, "Remote IP Address {0}", remoteIPaddress.ToString() );


                if (IsAddressLocal(clientIPAddress) && IsAddressLocal(remoteIPaddress))
                {
                    string hostName = Dns.GetHostName();
                    string clientName = m_clientConfig.ClientName;
                    ft.Log(FunctionTraceLevel.Full, "Hostname {0} Clientname {1}", hostName, clientName);

                    //the client name and hostname can have different casing.  The clients name should be set to the hostname
                    //however if its not it could be either cases.
                    if ( string.Compare(clientName, hostName, true) == 0 )
                    {
                        ft.Log(FunctionTraceLevel.Full, "Client and TD IP addresses are local. HostName == ClientName.");
                        returnValue = true;
                    }
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Full, "Address not local");
                }
            }

            ft.Exit("returnValue={0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Given an ipaddress determine whether its equal to any attached network cards on the local machine.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private bool IsAddressLocal(IPAddress Address)
        {
            // A null address counts as local. Otherwise an address is local if it is a loopback
            // address or equals one of the addresses DNS returns for this machine's host name. The
            // first match ends the search.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;
            if (Address == null)
            {
                ft.Log(FunctionTraceLevel.Full, "Address is null");
                returnValue = true;
            }
            else
            {
                if (IPAddress.IsLoopback(Address))
                {
                    ft.Log(FunctionTraceLevel.Full, "Address {0} is a loopback address", Address.ToString());
                    returnValue = true;
                }
                else
                {

                    String hostName = Dns.GetHostName();
                    ft.Log(FunctionTraceLevel.Short, "Hostname {0}", hostName);
                    IPAddress[] addresses = Dns.GetHostAddresses(hostName);

                    foreach (IPAddress currentAddress in addresses)
                    {
                        ft.Log(FunctionTraceLevel.Short, "Host IPAddress {0}", currentAddress.ToString());
                        if (currentAddress.Equals(Address))
                        {
                            ft.Log(FunctionTraceLevel.Full, "Address {0} matches Host IPAddress {1}", Address.ToString(), currentAddress.ToString());
                            returnValue = true;
                            break;
                        }
                    }
                }
            }

            ft.Exit("returnValue={0}", returnValue);
            return returnValue;
        }

        private bool SetKeepAliveTimer()
        {
            // Sends keep-alive settings to the stack only when the SendICAKeepAlives policy is
            // positive. The policy timeout is in seconds and is multiplied by 1000; for example,
            // 60 becomes 60,000. An IOCTL failure is logged and written as warning 9094, but the
            // method still returns true.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            ICA.KEEP_ALIVE_INFO keepAliveInfo = new ICA.KEEP_ALIVE_INFO();
            bool bSendKeepAliveSettings = false;
            Configuration.ConfigurationManager configMgr = Single<Configuration.ConfigurationManager>.instance;
            ICAPoliciesAccessors icaPoliciesAccessor = new ICAPoliciesAccessors(LockSetting.No, CacheSetting.No);

            // Zero or a negative value means keep-alives are off, and nothing is sent.
            bSendKeepAliveSettings = (int)icaPoliciesAccessor.SendICAKeepAlives > 0;

            if (bSendKeepAliveSettings)
            {
                Obrotro.ICA.WinstationAccessors winstationAccessor = new Obrotro.ICA.WinstationAccessors(LockSetting.No, CacheSetting.No);

                keepAliveInfo.KeepAliveDelay = (uint) icaPoliciesAccessor.ICAKeepAliveTimeout;
                keepAliveInfo.ForcePing = (uint) winstationAccessor.WsConfigKeepAliveForcePing;
                keepAliveInfo.KeepAliveDelay = keepAliveInfo.KeepAliveDelay * 1000;
                keepAliveInfo.WritePingTimeToReg = 0;
                keepAliveInfo.LastTick = 0;


                ft.Log(FunctionTraceLevel.Short, "Sending keep alive settings. KeepAliveDelay = {0}, ForcePing = {1}", keepAliveInfo.KeepAliveDelay, keepAliveInfo.ForcePing);
                using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(keepAliveInfo, MethodInfo.GetCurrentMethod()))
                {
                    result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_STACK_SEND_KEEPALIVE_PDU, iData, null);
                    if (!result)
                    {
                        ft.Log(FunctionTraceLevel.Error, "ICA_STACK_SEND_KEEPALIVE_PDU failed.");
                        result = true;
                        m_eventLogger.WriteEvent(9094L, null, EventLogEntryType.Warning);
                    }
                }
            }
            else
            {
                // Not enabled by policy. Don't set them.
                result = true;
            }

            ft.Exit("returnValue={0}", result);

            return result;
        }

        /// <summary>
        /// Sets the termination reason to the WD, so it can send it to the client.
        /// This enables the client to prevent it from attempting a retry.
        /// </summary>
        /// <param name="reason">The termination reason code.</param>
        /// <returns>True if stated successfully, otherwise false.</returns>
        public bool SetTerminationReason(ICA.EXTENDED_TERMINATE_REASONS reason)
        {
            // The reason is cast to a single byte in the structure before it goes through the
            // stack. The return value is that IOCTL's result.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "Reason:{0}", reason);

            bool result = false;

            using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(new ICA.ICA_EXTENDED_TERMINATE_REASON() { reason = (byte)reason }, MethodInfo.GetCurrentMethod()))
            {
                result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_SET_EXTENDED_TERMINATE_REASON, iData, null);
            }           

            ft.Exit("returnValue={0}", result);
            return result;
        }

        /// <summary>
        /// Called when a pending shutdown begins, to close any events keyboard or mouse events that might be monitored by a KVMControl.
        /// These cause problems during EHS, because the KVMControl gets disposed eventually during EHS, the files are no longer tracked and WD crashes.
        /// </summary>
        public void SetPendingShutdown()
        {
            // Closes the keyboard and mouse attach handles and shrinks m_events from eight to six
            // entries, dropping exactly those last two. This relies on them being the last two
            // EventType members. The work is done under m_eventsLock, so Main's next wait uses the
            // shorter array.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            lock(m_eventsLock)
            {
                m_events[(int) EventType.KeyboardAttached].Close();
                m_events[(int) EventType.MouseAttached].Close();
                Array.Resize(ref m_events, (int)EventType.EventCount - 2);
            }
            ft.Exit();
        }

        /// <summary>
        /// Notifies the IcaSession object that a new session has this object's connection.
        /// </summary>
        /// <param name="SessionId">The session ID of the new session that inhereted this object's connection.</param>
        public void NotifyNewSession(uint SessionId)
        {
            // Moves this connection to a new session ID. It stores the ID, queues the virtual
            // channel bind the first time only, pushes the ID to the stack, and publishes it in
            // the hot cache. Failures are only logged. VcBind returns true as soon as work is
            // queued, so m_Bound is true after the first call and later calls do not bind again.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log("Binding virtual channels for session:{0} Bound:{1}", SessionId, m_Bound);

            m_SessionID = SessionId;

            //Let the VCD manager know not to bind virtual channel devices until the IcaSession knows we're ready to bind.
            if (!m_Bound)
            {
                m_Bound = VcBind(m_SessionID);
                if (!m_Bound)
                {
                    ft.Log("Error binding virtual channels for session {0}", m_SessionID);
                }
            }

            if (!SetSessionID())
            {
                ft.Log("SetSessionID failed");
            }

            Single<HotCache>.instance.SessionId = (int)SessionId;

            ft.Exit();
        }

        /// <summary>
        /// Enable Multistream for this ICA Session
        /// </summary>
        /// <returns>true: enable multistream, false: fail to do so</returns>
        public bool EnableMultiStream()
        {
            // Reads the MultiStream policy for m_SessionID and sends 1 or 0 through the connection
            // rather than the stack. The return value is the IOCTL result, so a disabled policy
            // still returns true once the 0 has been delivered.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            bool IcaMultiStreamPolicyEnabled = false;

            ft.Log("EnableMultiStream User SessionID = {0}", m_SessionID);
                        
            ICAPoliciesAccessors icaPolicyAccessor = new ICAPoliciesAccessors((int)m_SessionID);
            IcaMultiStreamPolicyEnabled = icaPolicyAccessor.MultiStream;
            ft.Log("IcaPoliciesAccessors User MultiStream Enabled = {0}", IcaMultiStreamPolicyEnabled);

            uint multiStreamEnabled = 0;
            if (IcaMultiStreamPolicyEnabled)
            {
                multiStreamEnabled = 1;
            }

            ft.Log("ICA_STACK_MSI_USER_POLICY_ENABLE Enabled = {0}", multiStreamEnabled);

            using (Win32.UnmanagedBuffer iData = Win32.UnmanagedBuffer.AllocCopy(multiStreamEnabled, MethodInfo.GetCurrentMethod()))
            {
                result = m_connection.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_STACK_MSI_USER_POLICY_ENABLE, iData, null);
            }
            ft.Exit();
            return result;
        }

        private void DisableCdmVirtualChannel()
        {
            // Asks the connection to unbind the channel named by the seven-character string below.
            // An IOCTL failure is logged with the last Win32 error and exceptions are logged too,
            // so the caller never sees an error.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                ICA.VCNAME vcUnbind;
                vcUnbind.VcName = "CTXCDM ";

                //stop the driver from binding to CTXCDM
                using (Win32.UnmanagedBuffer unbindBuf = Win32.UnmanagedBuffer.AllocCopy(vcUnbind, MethodInfo.GetCurrentMethod()))
                {
                    if (!m_connection.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_UNBIND_VIRTUAL_CHANNEL, unbindBuf, null))
                    {
                        ft.Log(FunctionTraceLevel.Error, "DisableCdmVirtualChannel : Failed to send IOCTL_ICA_UNBIND_VIRTUAL_CHANNEL. Status:{0:x}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                }

            }
            catch (Exception e)
            {
                ft.Except(e);
            }

            ft.Exit();
        }

        /// <summary>
        /// Disables the driver immediately to prevent any unlocking during shutdown.
        /// </summary>
        public bool DisableDriver()
        {
            // Sends a disable-driver IOCTL with no buffers. It returns false when there is no
            // stack.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            if (m_stack != null)
            {
                result = m_stack.DeviceIoControl(ICA.Ioctl.IOCTL.ICA_STACK_DISABLE_DRIVER, null, null);
            }
            ft.Exit();
            return result;
        }

        /// <summary>
        ///  This is a temporary shim until we pull all the hard coded values out. 
        ///  No new values should be added to this.
        /// </summary>
        private bool ShimGetNumberValue(string name, ref uint value)
        {
            // Answers five Thinwire settings from policy instead of configuration and returns true
            // for them. Any other name returns false and leaves value unchanged, so
            // InitializeThinwire falls back to the configuration manager. Both accessors are
            // created on every call, which happens once per setting in the loop.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Obrotro.ICA.WDSettingsAccessors wdSettingsAccessors = new Obrotro.ICA.WDSettingsAccessors(LockSetting.No, CacheSetting.No);
			Obrotro.ICA.GraphicsPoliciesAccessors gpolicyAccessor = new Obrotro.ICA.GraphicsPoliciesAccessors(LockSetting.No, CacheSetting.No);
            // The flags value is built bit by bit: queue-and-toss adds 1, image caching 2, the
            // display degrade policy 32 and user notification 64. Example: caching on,
            // queue-and-toss off, resolution-first degrade and notification off give 2+32 = 34.
            if (name.Equals(THIN16_ICATHINWIREFLAGS))
            {
                //  We got here through Policy changes, must requery policy value
                bool bAllowQueueandToss = true;
                bool bAllowImageCaching = true;
                bool bDisplayPolicyOn = true;
                bool bDisplayNotifyUser = true;
                uint flags = 0;  

                bAllowQueueandToss = gpolicyAccessor.AllowQueueandToss;
                if (bAllowQueueandToss)
                {
                    flags += 1;
                }

                bAllowImageCaching = gpolicyAccessor.AllowImageCaching; 
                if (bAllowImageCaching)
                {
                    flags += 2;
                }

				// Colour-depth-first clears the display bit and resolution-first keeps it set. Any
				// other value keeps the initial true, so 32 is then added.
				if(gpolicyAccessor.DisplayDegradePolicy ==  Obrotro.ICA.EnumDisplayDegrade.DEGRADE_COLOR_DEPTH_FIRST)
				{
					bDisplayPolicyOn = false;
				}
				else if (gpolicyAccessor.DisplayDegradePolicy == Obrotro.ICA.EnumDisplayDegrade.DEGRADE_RESOLUTION_FIRST)
				{
					bDisplayPolicyOn = true;
				}
				else
				{
                    ft.Log("DisplayDegradePolicy: invalid enum detected.");
				}
				
				if (bDisplayPolicyOn)
                {
                    flags += 32;
                }
                
                bDisplayNotifyUser = gpolicyAccessor.DisplayDegradeNotifyUser; 
                if (bDisplayNotifyUser)
                {
                    flags += 64;
                }

                value = flags;

                ft.Log("AllowQueueandToss = {0}", bAllowQueueandToss);
                ft.Log("AllowImageCaching = {0}", bAllowImageCaching);
                ft.Log("DisplayDegradePolicy = {0}", bDisplayPolicyOn);
                ft.Log("DisplayDegradeNotifyUser = {0}", bDisplayNotifyUser);

                return true;
            }
            if (name.Equals(THIN16_MAXLVBMEM))
            {                
                // The policy value is multiplied by 1024; for example, 8000 gives 8,192,000, the
                // same as the MaxLVBMem default.
                value = (uint)(gpolicyAccessor.MaxDisplayMemory * 1024);
                return true;
            }
            if(name.Equals(THIN16_MAXLARGELVBMEM_SIZE))
            {
                value = (uint)wdSettingsAccessors.MaxLargeLVBMemSize;
                return true;
            }
            if (name.Equals(THIN16_MAXLARGELVBMEM_NUM))
            {
                value = (uint)wdSettingsAccessors.MaxLargeLVBMemNum;
                return true;
            }
            if (name.Equals(THIN16_MAX_FRAMES_PER_SECOND))
            {
                // InitializeThinwire later writes the same policy value into slot 13 again, so
                // both paths agree.
                value = (uint)gpolicyAccessor.FramesPerSecond;
                return true;
            }

            return false;
        }
    };
}
