using System;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using StackState = Obrotro.Portica.Sdk.StackManager.StackState;
using Obrotro.Utils.Diagnostics;
using ListenSubstate = Obrotro.Portica.Sdk.StackManager.ListenSubstate;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// One instance serves each client session for its whole life, so the callback, channel and
    /// session id captured in the constructor stay valid for every call. Reentrant concurrency lets
    /// an operation call back to the client without deadlocking on its own session.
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
        /// The key this connection is registered and unregistered under with SdkServer.
        /// </summary>
        private readonly String m_sessionId;

        /// <summary>
        /// Runs inside the first operation of a session, which is why OperationContext.Current is
        /// available here.
        /// </summary>
        public RdpSdkImplementation()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Terse);
            m_sessionId = OperationContext.Current.SessionId;
            m_callback = OperationContext.Current.GetCallbackChannel<IStackControlCallback>();
            m_channel = OperationContext.Current.Channel;

            // Subscribing to the channel events ties cleanup to the transport's lifetime rather
            // than to any client call.
            OperationContext.Current.Channel.Faulted += Channel_Faulted;
            OperationContext.Current.Channel.Closing += Channel_Closing;
            OperationContext.Current.Channel.Closed += Channel_Closed;

            // Registration fails while the server is shutting down, and the new client's channel
            // is then aborted.
            if (!SdkServer.instance.RdpRegisterConnection(m_sessionId, this))
            {
                trace.Log(FunctionTraceLevel.Terse, "Rdp: Server closing, so aborting the new client connection {0}", m_sessionId);
                m_channel.Abort();
            }

            SdkServer.instance.RdpStateManager.SetStackState(StackState.Idle, ListenSubstate.Normal);
            trace.Exit();
        }

        private void Channel_Closed(object sender, EventArgs e)
        {
            FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Terse, "Session ID: {0}", m_sessionId).Exit();
        }

        private void Channel_Closing(object sender, EventArgs e)
        {
            Trace.WriteLine(String.Format("RDP: Channel closing: {0}", m_sessionId), "Trace5");
            // Both a clean close and a fault unregister this session, so the server's entry goes
            // away either way.
            SdkServer.instance.UnregisterConnection(m_sessionId);
        }

        void Channel_Faulted(object sender, EventArgs e)
        {
            Trace.WriteLine(String.Format("RDP: Channel to client session {0} faulted.", m_sessionId), "Trace1");
            SdkServer.instance.UnregisterConnection(m_sessionId);
        }

        internal bool IsRunning
        {
            get
            {
                FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Chatty);
                bool isRunning = false;
                // A disposed channel counts as not running rather than throwing to the caller.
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
        /// Every operation requires the caller to be in this role. Under UseWindowsGroups the role
        /// is checked against the caller's Windows groups.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public bool SetListening(bool isListening)
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Terse, "Enable listener={0}", isListening);
            StackState newState;

            if (isListening)
            {
                newState = StackState.Listening;
            }
            else
            {
                newState = StackState.Idle;
            }

            // The substate is always reset to Normal, whichever way listening is switched.
            SdkServer.instance.RdpStateManager.SetStackState(newState, ListenSubstate.Normal);

            /*
             * We always return 'true', meaning that the state has been successfully
             * retrieved and applied. This is because the client API is a 'strictly synchronous'
             * API (for this method), and blocks while PICA sets the listening ports
             */
            return true;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void LogoffUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Terse);
            try
            {
                // A failed logoff reaches the client as a typed LogoffError fault. trace.Exit in
                // the finally block still logs the exit.
                if (!SessionManager.instance.LogoffUser())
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
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Terse);
            try
            {
                SessionManager.instance.DisconnectRdpUser();

                // Wait for Disconnected state
                int retryCount = 10;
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

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public IcaStackStateEnum GetCurrentStackState()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Terse);
            try
            {
                IcaStackStateEnum state = SdkServer.instance.RdpStateManager.State;
                trace.Exit("RDP: Return={0}", state);
                return state;
            }
            catch (Exception exception)
            {
                trace.Exit("RDP: Call failed with exception, type: {0}, message: {1}", exception.GetType(), exception.Message);
                // A bare throw keeps the original stack trace after the failure is logged.
                throw;
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public User GetCurrentUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Terse);
            try
            {
                // Fetch the user name and domain from the SessionManager object
                string domain;
                string userName;
                SessionManager.instance.GetUser(out domain, out userName);

                trace.Exit(@"Return={0}\{1}", domain, userName);
                return new User(domain, userName);
            }
            catch (Exception exception)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", exception.GetType(), exception.Message);
                throw;
            }
        }

        #endregion
    }
}
