/*
 * Implements the IStackControl service that SDK clients call over WCF, with one instance for each
 * client session and reentrant calls. The constructor captures the session's ID, callback and
 * channel, registers the instance with the SdkServer singleton and puts the RDP stack state to
 * Idle. The channel's Closing and Faulted events unregister the session again. Each operation
 * demands membership in SdkRoleName and then delegates to singletons such as SdkServer,
 * SessionManager, StackManager, HotCache and ConfigurationManager, tracing entry and exit.
 * ConfigurationExceptions are converted into ConfigurationError faults, so clients receive typed
 * faults for configuration failures.
 */
using System;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using StackState = Obrotro.Portica.StackManager.StackState;
using Obrotro.Utils.Diagnostics;
using ListenSubstate = Obrotro.Portica.StackManager.ListenSubstate;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// RequireOrderedDelivery makes the host reject any binding that cannot guarantee in-order
    /// messages. Reentrant concurrency lets an outgoing call through the callback re-enter this
    /// instance instead of deadlocking on it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant, Namespace = "http://www.vendor.example/PortICA")]
    [DeliveryRequirements(RequireOrderedDelivery = true)]
    public class RdpSdkImplementation : IStackControl
    {

        /// <summary>
        /// Client account members of the SDK user group.
        /// </summary>
        public const string SdkRoleName = "Portica SDK Users";

        /// <summary>
        /// Callback object used in communication with client
        /// </summary>
        private IStackControlCallback m_callback;

        /// <summary>
        /// Communication channel used by client to talk to this SDK server
        /// </summary>
        private IContextChannel m_channel;

        /// <summary>
        /// Fixed at construction from the WCF session. It is the key for registering and
        /// unregistering with SdkServer, and it appears in trace output.
        /// </summary>
        private readonly String m_sessionId;

        /// <summary>
        /// Must be created by WCF while an operation context is current, because every value here
        /// is read from OperationContext.Current. The event handlers are attached before
        /// registration, so a channel that later faults or closes still unregisters this session.
        /// </summary>
        public RdpSdkImplementation()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            m_sessionId = OperationContext.Current.SessionId;
            m_callback = OperationContext.Current.GetCallbackChannel<IStackControlCallback>();
            m_channel = OperationContext.Current.Channel;

            OperationContext.Current.Channel.Faulted += Channel_Faulted;
            OperationContext.Current.Channel.Closing += Channel_Closing;
            OperationContext.Current.Channel.Closed += Channel_Closed;

            // A false result is logged as the server closing. The new client's channel is then
            // aborted rather than closed, which drops it without a graceful close.
            if (!Single<SdkServer>.instance.RdpRegisterConnection(m_sessionId, this))
            {
                trace.Log(FunctionTraceLevel.Summary, "Rdp: Server closing, so aborting the new client connection {0}", m_sessionId);
                m_channel.Abort();
            }

            // Each new session resets the RDP stack to Idle with the Normal listen substate. A
            // client must call SetListening(true) afterwards to move it to Listening.
            Single<SdkServer>.instance.RdpStateManager.SetStackState(StackState.Idle, ListenSubstate.Normal);
            trace.Exit();
        }

        /// <summary>
        /// Only traces the session ID. Unregistration is done in Channel_Closing and
        /// Channel_Faulted.
        /// </summary>
        private void Channel_Closed(object sender, EventArgs e)
        {
            FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "Session ID: {0}", m_sessionId).Exit();
        }

        /// <summary>
        /// Removes this session from SdkServer as soon as the channel begins closing, before Closed
        /// fires.
        /// </summary>
        private void Channel_Closing(object sender, EventArgs e)
        {
            Trace.WriteLine(String.Format("RDP: Channel closing: {0}", m_sessionId), "Trace5");
            Single<SdkServer>.instance.UnregisterConnection(m_sessionId);
        }

        /// <summary>
        /// Makes the same unregister call as Channel_Closing, so the session is removed from
        /// SdkServer whether the channel ends by closing or by a fault.
        /// </summary>
        void Channel_Faulted(object sender, EventArgs e)
        {
            Trace.WriteLine(String.Format("RDP: Channel to client session {0} faulted.", m_sessionId), "Trace1");
            Single<SdkServer>.instance.UnregisterConnection(m_sessionId);
        }

        /// <summary>
        /// True only while the channel is Opened. Created, Opening, Closing, Closed and Faulted all
        /// give false. A disposed channel also gives false, because its ObjectDisposedException is
        /// swallowed.
        /// </summary>
        internal bool IsRunning
        {
            get
            {
                FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);
                bool isRunning = false;
                try
                {
                    isRunning = (m_channel.State == CommunicationState.Opened);
                }
                catch (ObjectDisposedException)
                {
                }
                trace.Exit();
                return isRunning;
            }
        }
        /// <summary>
        /// Exposes the duplex callback channel captured at construction to code inside this
        /// assembly.
        /// </summary>
        internal IStackControlCallback Callback
        {
            get
            {
                return m_callback;
            }
        }
        /// <summary>
        /// Session ID for this connection
        /// </summary>
        internal string SessionId
        {
            get
            {
                return m_sessionId;
            }
        }

        #region IStackControl methods
        /// <summary>
        /// The caller's principal must be in the SdkRoleName group. The host sets
        /// PrincipalPermissionMode to UseWindowsGroups where authorization is available.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public bool SetListening(bool isListening)
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary, "Enable listener={0}", isListening);
            StackState newState;

            // true maps to Listening and false to Idle. The listen substate is always Normal, and
            // the method returns true on every path that does not throw.
            if (isListening)
            {
                newState = StackState.Listening;
            }
            else
            {
                newState = StackState.Idle;
            }

            Single<SdkServer>.instance.RdpStateManager.SetStackState(newState, ListenSubstate.Normal);

            /*
             * We always return 'true', meaning that the state has been successfully
             * retrieved and applied. This is because the client API is a 'strictly synchronous'
             * API (for this method), and blocks while PICA sets the listening ports
             */
            return true;
        }

        /// <summary>
        /// A false result from SessionManager.LogoffUser reaches the client as a LogoffError fault
        /// carrying no further detail. The trace is exited in finally on both paths.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void LogoffUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                if (!Single<SessionManager>.instance.LogoffUser())
                {
                    LogoffError error = new LogoffError();
                    throw new FaultException<LogoffError>(error);
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void DisconnectIcaUser()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                Single<SessionManager>.instance.DisconnectRdpUser();

                // Wait for Disconnected state
                int retryCount = 10;
                // Polls every 100 ms. Trace of the loop: retryCount starts at 10 and is tested
                // after the state check, so at most 10 sleeps run, about one second. The method
                // then returns quietly, even if Disconnected was never reached.
                while (GetCurrentStackState() != IcaStackStateEnum.Disconnected && retryCount-- > 0)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Reads State from SdkServer's RdpStateManager, and DisconnectIcaUser's polling loop also
        /// uses it. Any exception is traced with its type and message and then rethrown unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public IcaStackStateEnum GetCurrentStackState()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                IcaStackStateEnum state = Single<SdkServer>.instance.RdpStateManager.State;
                trace.Exit("RDP: Return={0}", state);
                return state;
            }
            catch (Exception exception)
            {
                trace.Exit("RDP: Call failed with exception, type: {0}, message: {1}", exception.GetType(), exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Fills domain and user name through out parameters from SessionManager and wraps them in
        /// a new User. Exceptions are traced and rethrown.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public User GetCurrentUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                // Fetch the user name and domain from the SessionManager object
                string domain;
                string userName;
                Single<SessionManager>.instance.GetUser(out domain, out userName);

                trace.Exit(@"Return={0}\{1}", domain, userName);
                return new User(domain, userName);
            }
            catch (Exception exception)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", exception.GetType(), exception.Message);
                throw;
            }
        }

        /// <summary>
        /// The path taken depends on the farm flag in the session parameters, which are built here
        /// with CacheSetting.No. When the flag is false, the XML is stored first and then mapped,
        /// in that order. Otherwise icaConfig is ignored and only a local default of 24 is written
        /// for FramesPerSecond.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void SetIcaConfig(IcaConfig icaConfig)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                Obrotro.ICA.PicaSessionParametersAccessors pspAccessors = new Obrotro.ICA.PicaSessionParametersAccessors(GroupPolicy.Accessors.LockSetting.Automatic, GroupPolicy.Accessors.CacheSetting.No);

                // As for the ICA stack: a FullArmor farm pushes its own settings, so only the
                // frame rate default is written.
                if (pspAccessors.FullArmorFarm == false)
                {
                    Single<Configuration.ConfigurationManager>.instance.Update(icaConfig.Xml);
                    Single<Configuration.ConfigurationManager>.instance.MapConfiguration();
                }
                else
                {
                    Obrotro.ICA.GraphicsPoliciesAccessors graphicsPoliciesAccessors = new Obrotro.ICA.GraphicsPoliciesAccessors(GroupPolicy.Accessors.LockSetting.Automatic, GroupPolicy.Accessors.CacheSetting.No);
                    GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(graphicsPoliciesAccessors, "FramesPerSecond", 24);
                }
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                // A ConfigurationException from either path becomes a ConfigurationError fault.
                // Other exceptions pass through unconverted, such as the NullReferenceException a
                // null icaConfig causes on the XML path.
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Shows a message box in the running ICA session through the native send call. Both
        /// failure cases become SendMessageError faults, one with NoActiveIcaSession and one with
        /// GenericFailure.
        /// </summary>
        [CLSCompliant(false)]
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void SendMessage(MessageDetails message)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                // Messages go to the running ICA session only, as from the ICA stack's SDK.
                if (!Single<HotCache>.instance.GetIsIcaSessionRunning())
                {
                    SendMessageError error = new SendMessageError();
                    error.Reason = SendMessageError.ErrorReason.NoActiveIcaSession;
                    throw new FaultException<SendMessageError>(error);
                }

                // Stays 0, meaning no icon flag, for any Icon value other than the four mapped
                // ones.
                uint styleFlags = 0;
                switch (message.Icon)
                {
                    case MessageDetails.IconType.Error:
                        styleFlags = MessageBoxStyles.MB_ICONERROR;
                        break;
                    case MessageDetails.IconType.Information:
                        styleFlags = MessageBoxStyles.MB_ICONINFORMATION;
                        break;
                    case MessageDetails.IconType.Question:
                        styleFlags = MessageBoxStyles.MB_ICONQUESTION;
                        break;
                    case MessageDetails.IconType.Warning:
                        styleFlags = MessageBoxStyles.MB_ICONWARNING;
                        break;
                }

                // Receives the response from the native call, but this void method never passes it
                // back to the client.
                UInt32 response = 0;
                // Any nonzero return is treated as failure. The session ID is read from HotCache
                // again here, after the running check above.
                if (PicaWsAPI.PICASendMessage(IntPtr.Zero, (uint)Single<HotCache>.instance.GetIcaSessionId(),
                    message.MessageTitle, 0, message.MessageText, 0, styleFlags, message.Timeout,
                    ref response, false) != 0)
                {
                    SendMessageError error = new SendMessageError();
                    error.Reason = SendMessageError.ErrorReason.GenericFailure;
                    throw new FaultException<SendMessageError>(error);
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Delegates entirely to StackManager.Reset. Any exception reaches WCF unconverted.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void ResetIcaStack()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                Single<StackManager>.instance.Reset();
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Converts a ConfigurationException into a ConfigurationError fault, the same way
        /// SetIcaConfig does.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void RestoreDefaultIcaConfig()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                Single<Configuration.ConfigurationManager>.instance.RestoreDefaultIcaConfig();
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Only assigns the mode to SdkServer's PolicyConfigMode property, so any further effect
        /// lies in that setter.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void SetPolicyConfigMode(PolicyConfigModeEnum mode)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary, "Mode={0}", mode);
            try
            {
                Single<SdkServer>.instance.PolicyConfigMode = mode;
            }
            finally
            {
                trace.Exit();
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetIcaClientName()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            string retval = string.Empty;
            // The shared IcaSession lock is held only while the client name is read, and it is
            // disposed at the end of the using block. When no locked item is returned, the result
            // stays the empty string.
            using (LockedItem<IcaSession> activeSession = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                if (activeSession != null)
                {
                    retval = activeSession.Item.ClientConfig.ClientName;
                }
            }
            trace.Exit("Return={0}", retval);
            return retval;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetConfigSchema()
        {
            // GetConfigSchema, GetDefaultConfiguration and GetCurrentConfiguration all route
            // through ConfigCall, which gives them the same tracing and fault conversion.
            return ConfigCall(() => Single<Configuration.ConfigurationManager>.instance.GetConfigSchema());
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetDefaultConfiguration()
        {
            return ConfigCall(() => Single<Configuration.ConfigurationManager>.instance.GetDefaultConfiguration());
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetCurrentConfiguration()
        {
            return ConfigCall(() => Single<Configuration.ConfigurationManager>.instance.GetCurrentConfiguration());
        }

        /// <summary>
        /// Runs a configuration read; a ConfigurationException reaches the client as a ConfigurationError fault.
        /// </summary>
        private static string ConfigCall(Func<string> read)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                string retval = read();
                // Logs only the length of the returned text, never its content.
                trace.Exit("Return of length={0}", retval.Length);
                return retval;
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                trace.Exit("Expected config exception, reason: {0}, message: {1}", ce.Reason, ce.Message);
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
        }

        #endregion
    }
}
