#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Principal;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.DorraZo.EventLogManagement;
using Obrotro.Fenvavel.StackCommon;
using Obrotro.Fenvavel.StackManager;
using Obrotro.FENVAVEL.EventLog;
using Obrotro.GroupPolicy.Accessors;
using CacheSetting = Obrotro.GroupPolicy.Accessors.CacheSetting;
using Obrotro.ICA;
using Obrotro.Portica.Sdk;
using System.ServiceModel.Channels;
using System.Net;
using System.Collections.Generic;

using obrotro.fenvavel.protocolstack;

#endregion Using Directives

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Portica Stack Controller
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class PorticaStackController : IStackControlCallback, IProtocolStack, IPorticaStackOnly, IDisposable
    {
        /// <summary>
        /// Internal class implements Duplex WCF connection using the InstanceContext model
        /// </summary>
        private class PicaStackConnection : IDuplexStackConnection<IStackControl, IStackControlCallback>, IDisposable
        {
            #region constants

            /// <summary>
            /// Each instance runs one reconnection thread that keeps at most one channel open to
            /// PortICA. m_hasSuccessfullyConnected, guarded by m_connectedStateSyncObject, tells
            /// that thread whether the channel has to be rebuilt.
            /// </summary>
            private const string NetPipeEndpointConfigurationName = "NetPipePortICA";

            #endregion

            #region fields

            /// <summary>
            /// WCF proxy to PortICA
            /// </summary>
            private IStackControl m_picaProxy;

            /// <summary>
            /// This object receives callbacks from PortICA asynchronously
            /// </summary>
            private IStackControlCallback m_callback;

            /// <summary>
            /// WCF reconnection interval
            /// </summary>
            private int m_reconnectionInterval;

            /// <summary>
            /// WCF generic channel
            /// </summary>
            private IClientChannel m_wcfChannel;

            /// <summary>
            /// WCF channel factory that created m_wcfChannel
            /// </summary>
            private DuplexChannelFactory<IStackControl> m_channelFactory;

            /// <summary>
            /// This thread tries to reconnect to Portica in case the service is killed for reasons outside
            /// of the StackManager's control.
            /// </summary>
            private Thread m_attemptReconnectionThread;

            /// <summary>
            /// This class sets on this event when it has been informed of a disconnection of a connection.
            /// </summary>
            private AutoResetEvent m_reconnectionEvent;

            /// <summary>
            /// Synchronises access to the connected state.
            /// </summary>
            private object m_connectedStateSyncObject;

            /// <summary>
            /// This defines whether this class is in the process of a shutdown and does not wish
            /// further reconnection actions.
            /// </summary>
            private bool m_isTerminating;

            /// <summary>
            /// Defines whether a connection has ever successfully been made to Portica.
            /// This means that the Portica service has been backgrounded at some point in memory.
            /// Marked as private so that WCF marshalling calls cannot be made to dead connections.
            /// </summary>
            private bool m_hasSuccessfullyConnected;

            private IEventLogManager m_eventLogManager;
            #endregion

            #region constructors

            /// <summary>
            /// Constructor. Initializes an instance of the <see cref="PicaStackConnection" /> class.
            /// </summary>
            /// <param name="reconnectionInterval">WCF reconnection interval</param>
            /// <param name="callbackInstance">Instance of the class to receive callback calls</param>
            /// <param name="eventLogManager">EventLogManager that will be used to record any events</param>
            public PicaStackConnection(int reconnectionInterval, IStackControlCallback callbackInstance, IEventLogManager eventLogManager)
            {
                m_reconnectionInterval = reconnectionInterval;
                m_callback = callbackInstance;
                // Guards m_hasSuccessfullyConnected between the reconnection thread and the
                // channel's Closed handler, which can run on other threads.
                m_connectedStateSyncObject = new object();
                m_reconnectionEvent = new AutoResetEvent(false);
                m_eventLogManager = eventLogManager;
            }
            #endregion

            #region properties

            /// <summary>
            /// Gets the local proxy.
            /// </summary>
            public IStackControl Proxy
            {
                get
                {
                    // Null until the reconnection thread creates the first channel. After a drop
                    // it still returns the previous proxy until the next attempt replaces it.
                    return m_picaProxy;
                }
            }

            #endregion

            #region methods

            /// <summary>
            /// Creates a connection to the remote server
            /// </summary>
            public void Open()
            {
                m_isTerminating = false;
                m_hasSuccessfullyConnected = false;
                // Every call starts a new reconnection thread and returns at once. Connection
                // failures are only logged by that thread and are never thrown to the caller.
                m_attemptReconnectionThread = new Thread(AttemptReconnection);
                m_attemptReconnectionThread.Name = "PortIca Reconnection Thread";
                m_attemptReconnectionThread.Start();
            }

            /// <summary>
            /// Stops re-attempting to reconnect fr this control
            /// </summary>
            public void Close()
            {
                // Set before the wake-up so that the loop, once woken, sees the flag and ends
                // instead of reconnecting.
                m_isTerminating = true;

                if (m_attemptReconnectionThread != null)
                {
                    // Wakes both the unbounded wait after a connect and the interval wait after a
                    // failure.
                    m_reconnectionEvent.Set();
                    // Blocks until the thread finishes any attempt in progress, which can include
                    // a channel Open.
                    m_attemptReconnectionThread.Join();
                    m_attemptReconnectionThread = null;
                }
                // Closing a connected channel raises Closed, which reports Disconnected and a
                // blank user to m_callback during shutdown.
                CloseWcfChannel(m_wcfChannel);
                CloseWcfChannel(m_channelFactory);
            }

            /// <summary>
            /// Checks whether a WCF channel can be normally closed
            /// </summary>
            /// <param name="wcfClient">The client channel to operate on</param>
            private void CloseWcfChannel(ICommunicationObject wcfClient)
            {
                if (null != wcfClient)
                {
                    try
                    {
                        wcfClient.Close();
                    }
                    catch (TimeoutException)
                    {
                        // Close can throw on a faulted or timed-out channel, and Abort then tears
                        // it down without waiting.
                        wcfClient.Abort();
                    }
                    catch (CommunicationException)
                    {
                        wcfClient.Abort();
                    }
                    finally
                    {
                        wcfClient = null;
                        m_hasSuccessfullyConnected = false;
                    }
                }
            }

            /// <summary>
            /// Attempt to reconnect with Portica after a disconnection.
            /// </summary>
            /// <param name="state">Object parameter - not used, must be present by MethodInfo signature</param>
            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Do not want any sorts of exception to terminate the agent")]
            private void AttemptReconnection(object state)
            {
                while (!m_isTerminating)
                {
                    Monitor.Enter(m_connectedStateSyncObject);
                    bool doNotReleaseMonitor = false;
                    try
                    {
                        if (!m_hasSuccessfullyConnected)
                        {
                            Log.TraceMsg("Attempting to reconnect to PortICA");

                            // The service host is not expecting any control code, as there was not a successful
                            // connection prior. We need to close the risk that we could potentially be waiting for
                            // a response from a service endpoint for a different instance of the service
                            CloseWcfChannel(m_wcfChannel);
                            CloseWcfChannel(m_channelFactory);

                            // A new factory is built on every attempt from the NetPipePortICA
                            // endpoint in the application configuration, with m_callback as the
                            // object that receives PortICA's callbacks.
                            DuplexChannelFactory<IStackControl> channelFactory = new DuplexChannelFactory<IStackControl>(m_callback, NetPipeEndpointConfigurationName);
                            m_channelFactory = channelFactory;

                            // Consider impersonation only as all communication is one-way, so identity is not required
                            channelFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

                            // The proxy is stored before Open because WcfChannelOpened, run
                            // after Open, reads m_picaProxy to fetch the current state and
                            // user.
                            m_picaProxy = channelFactory.CreateChannel();
                            m_wcfChannel = m_picaProxy as IClientChannel;
                            // Handlers are attached before Open. Mono: a call made inside the Opened
                            // event never gets its reply, so WcfChannelOpened runs once Open returns.
                            m_wcfChannel.Faulted += WcfChannelFaulted;
                            m_wcfChannel.Closed += WcfChannelClosed;

                            // Blocks until the pipe is up. WcfChannelOpened then runs synchronously
                            // on this thread, with the monitor held and
                            // m_hasSuccessfullyConnected still false. If Open throws, the flag
                            // stays false and the next pass after the interval retries with a
                            // fresh factory.
                            m_wcfChannel.Open();
                            WcfChannelOpened(m_wcfChannel, EventArgs.Empty);

                            // Set only after Open returns, so a channel that fails while opening
                            // never signals the reconnection event from its Closed handler.
                            m_hasSuccessfullyConnected = true;

                            m_picaProxy.SetPolicyConfigMode(PolicyConfigModeEnum.SetItUpfront);
                            // The lock is released before the unbounded wait below so that
                            // WcfChannelClosed can take it and clear the flag while this thread
                            // sleeps.
                            Monitor.Exit(m_connectedStateSyncObject);
                            // Tells the finally block not to Exit again. A second Exit by a thread
                            // that no longer owns the lock throws SynchronizationLockException.
                            doNotReleaseMonitor = true;

                            // Sleeps until the channel closes or Close is called, since both Set
                            // the event. The loop then rechecks m_isTerminating and, if still
                            // running, builds a new channel.
                            m_reconnectionEvent.WaitOne();
                        }
                        else
                        {
                            Log.TraceMsg("Error m_hasSuccessfullyConnected is true before we are trying to make a connection");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.TraceMsg("Error occured while trying to connect to PortICA {0}", ex);
                        m_eventLogManager.DetectedError(EventLogGroup.PorticaConnection,
                                                        MessageEnum.ConnectionError, ex.Message + " ICA", ex.GetType());
                    }
                    finally
                    {
                        if (!doNotReleaseMonitor)
                        {
                            Monitor.Exit(m_connectedStateSyncObject);
                            // Reached after a failed attempt or when the flag was already set. It
                            // waits up to m_reconnectionInterval (10000 ms, so at most one attempt
                            // every 10 s) before the next pass, and the Set in Close ends the wait
                            // early.
                            m_reconnectionEvent.WaitOne(m_reconnectionInterval, false);
                        }
                    }
                }
            }

            /// <summary>
            /// WCF Channel Closed event handler
            /// </summary>
            /// <param name="sender">Sender object</param>
            /// <param name="e">Event arguments</param>
            protected void WcfChannelClosed(object sender, EventArgs e)
            {
                Log.TraceMsg("PortICA WCF Connection Closed. Scheduled next reconnection attempt");

                //
                // Inform the Stack Manager that the PortICA connection has been closed
                //
                m_callback.NotifyNewState(IcaStackStateEnum.Disconnected);
                // NotifyUserChanged forwards a user to the stack manager only when both Domain and
                // UserName are non-empty.
                m_callback.NotifyUserChanged(new User());

                // Closed can be raised on the reconnection thread itself while it holds this
                // monitor, through the CloseWcfChannel call at the top of a retry. Monitor is
                // reentrant for the thread that owns it, so this Enter does not deadlock there.
                Monitor.Enter(m_connectedStateSyncObject);
                try
                {
                    // Only a channel that had fully connected wakes the reconnection thread. When
                    // the thread closes an earlier channel before retrying, the flag is already
                    // false, so no signal is left on the AutoResetEvent. A leftover signal would
                    // make the next unbounded wait return at once.
                    if (m_hasSuccessfullyConnected)
                    {
                        m_hasSuccessfullyConnected = false;
                        m_reconnectionEvent.Set();
                    }
                }
                finally
                {
                    Monitor.Exit(m_connectedStateSyncObject);
                }
            }

            /// <summary>
            /// WCF Channel Faulted event handler
            /// </summary>
            /// <param name="sender">Sender object</param>
            /// <param name="e">Event arguments</param>
            protected void WcfChannelFaulted(object sender, EventArgs e)
            {
                // This will cause a call to Close to be made in an attempt to reclaim the resources
                Log.TraceMsg("PortICA WCF Connection Faulted");
                // Abort moves the faulted channel to Closed and raises Closed. WcfChannelClosed
                // therefore handles the state reset and the reconnection wake-up for faults as
                // well.
                m_wcfChannel.Abort();
            }

            /// <summary>
            /// WCF Channel Open event handler
            /// </summary>
            /// <param name="sender">Sender object</param>
            /// <param name="e">Event arguments</param>
            protected void WcfChannelOpened(object sender, EventArgs e)
            {
                Log.TraceMsg("PortICA WCF Connection Opened");

                m_eventLogManager.DetectedInfo(EventLogGroup.PorticaConnection, MessageEnum.PortIcaConnected);

                //
                // Inform the Stack Manager that we have established a connection with PortICA
                // The current stack state is unknown at this point and will be retrieved from PortICA
                //
                IcaStackStateEnum stackState = m_picaProxy.GetCurrentStackState();


                m_callback.NotifyNewState(stackState);


                // Notify the current user
                User user = m_picaProxy.GetCurrentUser();


                m_callback.NotifyUserChanged(user);
            }

            #endregion

            #region IDisposable Members

            /// <summary>
            /// Finalizer.
            /// </summary>
            ~PicaStackConnection()
            {
                // Far from a guaranteed call under possible memory pressure - but the best we can do
                Dispose(false);
            }

            /// <summary>
            /// Closes the connection and releases resources.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Perform any logic to release resources. Will only release managed resources if the
            /// disposing flag is set.
            /// </summary>
            /// <param name="disposing">Whether the object was disposed explicitly or by the finalizer.</param>
            protected virtual void Dispose(bool disposing)
            {
                // Free any other managed objects here.
                if (disposing)
                {
                    // Close runs first, so the reconnection thread has exited before its event
                    // handle is closed.
                    Close();

                    if (m_reconnectionEvent != null)
                    {
                        m_reconnectionEvent.Close();
                        m_reconnectionEvent = null;
                    }
                }
            }
            #endregion
        }

        #region constants

        /// <summary>
        /// Pause between failed attempts to reach PortICA, 10000 ms, which means one try every 10
        /// s.
        /// </summary>
        private const int ReconnectionInterval = 10000; // milliseconds

        /// <summary>
        /// This is the readable name for functions in this class to identify themselves with.
        /// </summary>
        public const string CommsStackId = "ICA";

        /// <summary>
        /// Portica Namespace
        /// </summary>
        public const string PorticaNamespace = "Portica.xsd";

        /// <summary>
        /// Portica Prefix
        /// </summary>
        public const string PorticaPrefix = "pica";

        private const string IcaServer = "localhost";
        private const string StackVersion = "4.0"; // Major. Minor.

        private const string ExceptionTypeUnknown = "UNKNOWN";

        #endregion

        #region fields

        /// <summary>
        /// WCF Connection control to PortICA
        /// </summary>
        private IDuplexStackConnection<IStackControl, IStackControlCallback> m_picaConnection;

        /// <summary>
        /// Both events are manual-reset and are set or reset only in NotifyNewState.
        /// m_disconnectedEvent is set in Disconnected or Available, and m_prepareSessionEvent in
        /// PreparingNewSession, Reconnecting, Connected or Active. Dispose sets, closes and clears
        /// both.
        /// </summary>
        private ManualResetEvent m_disconnectedEvent;
        private ManualResetEvent m_prepareSessionEvent;

        /// <summary>
        /// Current session id as specified by the stack manager.
        /// </summary>
        private string m_currentSessionId;

        /// <summary>
        /// Reference to the stack manager that is using us. The stack manager references us as
        /// per the IProtocolStack interface.
        /// </summary>
        private IStackManager m_stackManager;

        /// <summary>
        /// This ID is assigned to us different if we are in shared/non shared memory process
        /// In the shared memory process, this is PICA so that we can loaded the WTSAPI and registry PoCos
        /// </summary>
        private string m_protocolStackToken;

        /// <summary>
        /// This is a unique token to identify this particular session
        /// </summary>
        private string m_localConnectionToken;

        /// <summary>
        /// Last known stack state
        /// </summary>
        private string m_currentStackState = StackCommonRoutines.StackStateUnknown;

        /// <summary>
        /// Value that identifies the clients hardwareId for the current session.
        /// This is used for logging purposes
        /// </summary>
        private string m_clientHardwareId;

        #endregion

        #region constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stackManager">A stack manager interface to call into when ica needs to communicate with</param>
        /// <param name="callersEventLogManager">Event log manager of the caller that will be used to record
        /// any events</param>
        public PorticaStackController(IStackManager stackManager, IEventLogManager callersEventLogManager)
        {
            m_stackManager = stackManager;
            // This controller is the callback object, so PortICA's notifications arrive in the
            // IStackControlCallback members below and are passed on to m_stackManager. The class
            // is marked Reentrant, so callbacks can be dispatched while this instance has its own
            // call to PortICA outstanding.
            m_picaConnection = new PicaStackConnection(ReconnectionInterval, this, callersEventLogManager);
            // Used until Initialize supplies the token from the stack manager.
            m_protocolStackToken = CommsStackId;
            m_disconnectedEvent = new ManualResetEvent(false);
            m_prepareSessionEvent = new ManualResetEvent(false);

            // Sent with every stack-manager call until SessionStateChanged returns a different id.
            m_currentSessionId = "0";
        }

        #endregion

        /// <summary>
        /// Accesses a given Xml Document for a specified Xml path
        /// </summary>
        /// <param name="doc">XmlDocument</param>
        /// <param name="nsMgr">NameSpaceManager</param>
        /// <param name="path">Path to traverse in the Xml document</param>
        /// <returns>Xml Value of the Xml node at the given path</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Not concerned about any reason for failure here")]
        private static string GetXmlValueByThePath(XmlDocument doc, XmlNamespaceManager nsMgr, string path)
        {
            string value = null;
            try
            {
                string xpath = Regex.Replace(path, "/", String.Format(CultureInfo.InvariantCulture, "/{0}:", PorticaPrefix));

                value = doc.SelectSingleNode(xpath, nsMgr).InnerText;
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Builds a list of strings containing IP addresses for the Ica listener.
        /// </summary>
        /// <returns>String list of IP addresses to listen on for ICA connections</returns>
        private static List<string> BuildIcaIPAddressList()
        {
            Log.TraceEntryExit("PorticaController - BuildIcaIPAddressList - entry");

            List<string> addressList = new List<string>();

            // An empty host name makes Dns.GetHostEntry resolve the local machine, so every
            // address it reports for this host is listed, in the order returned.
            IPAddress[] addressListForLocalHost = Dns.GetHostEntry(String.Empty).AddressList;

            foreach (IPAddress ipAddress in addressListForLocalHost)
            {
                addressList.Add(ipAddress.ToString());
            }

            Log.TraceEntryExit("PorticaController - BuildIcaIPAddressList - exit");

            return addressList;
        }

        /// <summary>
        /// Loads a ProtocolStackFault object based with detail
        /// Returns the filled ProtocolStackFault object
        /// </summary>
        /// <param name="message">Message to place in the Fault</param>
        /// <param name="reason">Reason text summarizing or qualifying the message</param>
        /// <param name="ex">The particular exception based fault</param>
        /// <returns>ProtocolStackFault</returns>
        private static ProtocolStackFault FillInIcaProtocolStackFault(string message, string reason, Exception ex)
        {
            ProtocolStackFault result = new ProtocolStackFault();

            result.Message = message;
            result.Reason = reason;

            // A null exception, as passed for refusals and timeouts that have none, is recorded
            // with the type UNKNOWN.
            if (null != ex)
            {
                result.ExceptionType = ex.GetType().ToString();
            }
            else
            {
                result.ExceptionType = ExceptionTypeUnknown;
            }
            Log.TraceMsg("Ica Stack Controller - {0}",ex);

            return result;
        }

        #region properties

        /// <summary>
        /// Gets or sets the IStackControl for Portica Stack
        /// </summary>
        protected IDuplexStackConnection<IStackControl, IStackControlCallback> PicaConnection
        {
            get
            {
                return m_picaConnection;
            }

            set
            {
                m_picaConnection = value;
            }
        }
        #endregion

        #region IStackControlCallback Members

        /// <summary>
        /// Service Controller shutdown
        /// </summary>
        public void ServiceShutdown()
        {
            try
            {
                // Shutdown is reported through the normal state path as Disconnected.
                NotifyNewState(IcaStackStateEnum.Disconnected);
            }
            catch (Exception ex)
            {
                // Wrap it up and throw it
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                    "ServiceShutdown failed", ex.Message, ex));
            }
            
        }

        /// <summary>
        /// Notify the Stack Controller of the updating state of the main PortICA control.
        /// </summary>
        /// <param name="state">The new state of PortICA</param>
        public void NotifyNewState(IcaStackStateEnum state)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackControl.NotifyNewState - entry with PortICA state: {0}", state);

                string commsState = StackCommonRoutines.ConvertPicaStateToSessionState(state);

                try
                {
                    // The stack manager returns the session id to use from now on. This call
                    // therefore goes first, and StackStateChanged below and every later call use
                    // the updated id.
                    m_currentSessionId
                        = m_stackManager.SessionStateChanged(m_protocolStackToken, m_currentSessionId, commsState);

                    // An ArgumentOutOfRangeException from this block is only logged, while the
                    // same exception from ConvertPicaStateToSessionState above becomes a fault.
                    // When it is logged, the session state has already been reported, but
                    // m_currentStackState and both events keep their previous values.
                    m_currentStackState = StackCommonRoutines.ConvertPicaStateToStackState(state);

                    m_stackManager.StackStateChanged(m_protocolStackToken, m_currentSessionId, m_currentStackState);

                    // The null checks cover callbacks that arrive after Dispose has closed and
                    // cleared the events.
                    if (m_disconnectedEvent != null)
                    {
                        // The event is manual-reset and stays set while the state is Disconnected
                        // or Available, so a Disconnect issued in that state returns without
                        // waiting. Any other state re-arms it.
                        if ((commsState == StackCommonRoutines.SessionStateDisconnected)
                            || (commsState == StackCommonRoutines.SessionStateAvailable))
                        {
                            // In the PortIca managed blob we need to return blocking on a disconnect call before
                            // the stack actually goes into a "Disconnected" state. The reason for this is so that
                            // the Windows operating system does not take it upon it's self to LogOff the session.
                            // By returning "early" from the the disconnect call we can start the session again 
                            // without a failure.
                            m_disconnectedEvent.Set();
                        }
                        else
                        {
                            m_disconnectedEvent.Reset();
                        }
                    }

                    if (m_prepareSessionEvent != null)
                    {
                        // Setting this event is what releases PrepareForConnection. Any other
                        // state resets it, so a later prepare waits again.
                        if ((commsState == StackCommonRoutines.SessionStatePreparingNewSession)
                            || (commsState == StackCommonRoutines.SessionStateReconnecting) ||
                            (commsState == StackCommonRoutines.SessionStateConnected) || (commsState == StackCommonRoutines.SessionStateActive))
                        {
                            // Signal that we can proceed with the connection
                            m_prepareSessionEvent.Set();
                        }
                        else
                        {
                            m_prepareSessionEvent.Reset();
                        }
                    }
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    Log.TraceMsg("Error occured when attempting to convertPortICA state to StackState : {0}", ex.Message);
                }

                Log.TraceEntryExit("PortIcaStackControl.NotifyNewState - exit");
            }
            catch (Exception ex)
            {
                // Wrap it up and throw it
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                    "NotifyNewState failed", ex.Message, ex));
            }
        }

        /// <summary>
        /// Notify the Stack Controller of a potential change in the user details.
        /// </summary>
        /// <param name="user">The new user</param>
        public void NotifyUserChanged(User user)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackControl.NotifyUserChanged - entry");
                // A null user is ignored. A user missing Domain or UserName is logged but not
                // passed on.
                if (user != null)
                {
                    // Notify the stack manager of the change in the user details.
                    if ((string.IsNullOrEmpty(user.Domain) == false) && (string.IsNullOrEmpty(user.UserName) == false))
                    {
                        m_stackManager.UserChanged(m_protocolStackToken, m_currentSessionId, user.Domain, user.UserName);
                    }
                    Log.TraceMsg("User has changed to {0}/{1}", user.Domain, user.UserName);
                }
                Log.TraceEntryExit("PortIcaStackControl.NotifyUserChanged - exit");
            }
            catch (Exception ex)
            {
                // Wrap it up and throw it
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                    "NotifyUserChanged failed", ex.Message, ex));
            }
        }

        /// <summary>
        /// The main PortICA component has encountered an unexpected error
        /// </summary>
        /// <param name="errorReason">Description of the error</param>
        public void NotifyError(StackControlError errorReason)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackController.NotifyError - entry");

                if (errorReason != null)
                {
                    if (String.IsNullOrEmpty(errorReason.Message))
                    {
                        // If we are given an empty string we will just use the code.
                        Log.TraceErr("Error of type {0} has occured in PortICA. No error message was provided", errorReason.Error);
                        m_stackManager.StackErrorOccurred(
                            m_protocolStackToken,
                            m_currentSessionId,
                            errorReason.Error.ToString(),
                            string.Empty);
                    }
                    else
                    {
                        Log.TraceErr("Error of type {0} has occured in PortICA. Error message is <{1}>", errorReason.Error, errorReason.Message);
                        m_stackManager.StackErrorOccurred(
                            m_protocolStackToken,
                            m_currentSessionId,
                            errorReason.Error.ToString(),
                            errorReason.Message);
                    }
                }
                else
                {
                    Log.TraceMsg("Report an unknown PortIca error.");
                    // With no error object, the fixed text goes in the error-code argument and the
                    // message is left empty.
                    m_stackManager.StackErrorOccurred(
                        m_protocolStackToken,
                        m_currentSessionId,
                        "Unknown error has occured in PortICA. ErrorReason is null",
                        string.Empty);
                }
            }
            catch (Exception ex)
            {
                // Wrap it up and throw it
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                    "NotifyError failed", ex.Message, ex));
            }
        }

        /// <summary>
        /// LicensingServer
        /// </summary>
        /// <param name="user">User</param>
        /// <param name="clientHardwareId">Value for the ClientHardwareId</param>
        /// <returns>LicensingResult</returns>
        public LicensingResult GetLicense(User user, uint clientHardwareId)
        {
            try
            {
                if (user != null)
                {
                    Log.TraceEntryExit("GetLicense requested by PortIca for {0}/{1}", user.Domain, user.UserName);
                }
                else
                {
                    Log.TraceEntryExit("GetLicense requested by PortIca for null");
                }

                LicensingResult licensingRes = new LicensingResult();

                // The decision rests only on the stack token and the current session id. The user
                // and clientHardwareId are only logged.
                licensingRes.IsLicensed = m_stackManager.LicenseRequest(m_protocolStackToken, m_currentSessionId);

                Log.TraceEntryExit("GetLicense returned, IsLicensed is {0}", licensingRes.IsLicensed);

                return licensingRes;

            }
            catch (Exception ex)
            {
                // Wrap it up and throw it
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                    "GetLicense failed", ex.Message, ex));
            }
        }

        /// <summary>
        /// Returns the ICA policy configuration supplied by the stack manager
        /// </summary>
        /// <param name="policyArgs">Policy arguments</param>
        /// <returns>ICA configuration</returns>
        public IcaConfig GetIcaPolicyConfig(PolicyArguments policyArgs)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackController.GetIcaPolicyConfig - entry ");

                IcaConfig icaConfig = new IcaConfig();
                icaConfig.Xml = m_stackManager.GetPolicyConfiguration(m_protocolStackToken, m_currentSessionId);

                Log.TraceEntryExit("PortIcaStackController.GetIcaPolicyConfig - exit ");

                return icaConfig;
            }
            catch (Exception ex)
            {
                // Wrap it up and throw it
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                    "GetIcaPolicyConfig failed", ex.Message, ex));
            }
        }

        /// <summary>
        /// Present all prelogon data
        /// </summary>
        /// <param name="clientData">Client data</param>
        /// <param name="ticket">Ticket</param>
        /// <param name="launchRef">Launch reference</param>
        /// <returns>Prelogon result</returns>
        public PrelogonResult PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef)
        {
            Log.TraceEntryExit("PresentPrelogonData requested by PortICA");

            PrelogonResult result = new PrelogonResult();
            // The result starts as InvalidAuthNTicket and every exception below is only logged. A
            // failure before a verdict is set therefore reaches PortICA as an invalid ticket, and
            // unlike the other callbacks this one never throws a fault.
            result.TicketResult = PrelogonResult.TicketingResult.InvalidAuthNTicket;

            try
            {
                // Validation goes ahead when either a ticket or a launch reference is present.
                // With neither, the result stays InvalidAuthNTicket.
                if (ticket == null && launchRef == null)
                {
                    Log.TraceErr("Logon data contains a null ticket");
                }
                else
                {
                    ValidationResult validationResult = null;
                    ClientDetails cdetails = new ClientDetails();

                    Log.TraceMsg("PresentPrelogonData have new ClientDetails");

                    // Without client data the stack manager is not asked, validationResult stays
                    // null and the ticket is treated as invalid.
                    if (clientData != null)
                    {
                        cdetails.ClientAddress = clientData.ClientIp;
                        // The id is formatted as eight upper-case hex digits, so 255 becomes
                        // "000000FF". GetSessionMonitoringInfo uses the same format.
                        cdetails.ClientHardwareID = clientData.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture);
                        m_clientHardwareId = cdetails.ClientHardwareID;
                        cdetails.ClientName = clientData.ClientName;
                        cdetails.LaunchRef = launchRef;

                        if (ticket != null)
                        {
                            cdetails.Ticket = ticket.TicketPayload;
                            cdetails.TicketType = ticket.TicketType;
                        }

                        ProtocolSession currentSession = new ProtocolSession();
                        currentSession.Id = m_currentSessionId;

                        Log.TraceMsg("PresentPrelogonData Before ValidateConnection");
                        validationResult = m_stackManager.ValidateConnection(m_protocolStackToken, currentSession, null, cdetails);
                        Log.TraceMsg("PresentPrelogonData After ValidateConnection");
                    }

                    // A missing result or a "Deny" verdict, in any letter case, rejects the
                    // ticket.
                    if (validationResult == null || "Deny".Equals(validationResult.ValidateResult, StringComparison.OrdinalIgnoreCase))
                    {
                        result.TicketResult = PrelogonResult.TicketingResult.InvalidAuthNTicket;
                        Log.TraceMsg("PresentPrelogonData InvalideAuthNTicket");
                    }
                    else if (validationResult.Credentials != null)
                    {
                        // The credentials from the stack manager are handed back to PortICA with
                        // the valid-ticket result.
                        result.TicketResult = PrelogonResult.TicketingResult.ValidAuthNTicket;
                        result.UserName = validationResult.Credentials.Name;
                        result.DomainName = validationResult.Credentials.Domain;
                        result.Pass = validationResult.Credentials.Password.ToCharArray();
                        Log.TraceMsg("PresentPrelogonData ValideAuthNTicket");
                    }
                    else
                    {
                        // An allowed verdict that carries no credentials is returned as DontCare.
                        result.TicketResult = PrelogonResult.TicketingResult.DontCare;
                        Log.TraceMsg("PresentPrelogonData DontCare");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg(ex.ToString());
            }
            finally
            {
                Log.TraceMsg("PresentPrelogonData finally");
            }

            Log.TraceEntryExit("PresentPrelogonData return to PortICA, Ticket is {0}", result.TicketResult);

            return result;
        }

        #endregion

        #region IProtocolStack Members

        /// <summary>
        /// Initialize the ProtocolStack provider with
        /// in the given protocolStack object.
        /// </summary>
        /// <param name="protocolStack">protocolStack id to ourselves</param>
        public virtual void Initialize(string protocolStack)
        {
            Log.TraceEntryExit("Initialize - entry: {0}", protocolStack);

            // Stored before the connection opens, so callbacks from the first connection already
            // carry the caller's token instead of the default "ICA".
            m_protocolStackToken = protocolStack;

            try
            {
                // Open only starts the reconnection thread and returns. Failures to reach PortICA
                // are logged by that thread and never surface here.
                m_picaConnection.Open();
            }
            catch (Exception ex)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(
                                "Initialize failed in the Ica Stack Controller", ex.Message, ex));
            }

            Log.TraceEntryExit("Initialize - exit");
        }

        /// <summary>
        /// Uninitialize
        /// </summary>
        public virtual void Uninitialize()
        {
            if (m_picaConnection != null)
            {
                try
                {
                    // Close joins the reconnection thread, so this blocks until any connect
                    // attempt in progress finishes. The field is cleared only after Close
                    // succeeds.
                    m_picaConnection.Close();
                    m_picaConnection = null;
                }
                catch (Exception ex)
                {
                    throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Uninitialize failed", ex.Message, ex));
                }
            }
        }

        /// <summary>
        /// Prepare for connection
        /// </summary>
        /// <param name="launchToken">Launch Token</param>
        /// <param name="timeout">Operation timeout value which is in milliseconds</param>
        /// <returns>Protocol Connection Details</returns>
        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.PrepareForConnection - entry current stack state: {0}, {1}", m_currentStackState, timeout);

            ProtocolConnectionDetails connectionDetails = new ProtocolConnectionDetails();
            List<ProtocolIPPortDetails> ipPortDetails = new List<ProtocolIPPortDetails>();

            // Listening is requested only when the stack is not already Listening. In that state
            // the wait is skipped too and the details are built straight away.
            if (m_currentStackState != StackCommonRoutines.StackStateListening)
            {
                // Throws FaultException<ProtocolStackFault> if PortICA refuses or the call fails,
                // which ends this method before any details are built.
                SetListening(true);

                // A zero timeout skips the wait. Listening is requested and the details are
                // returned without waiting for PortICA to reach a session state.
                if (m_prepareSessionEvent != null && timeout.TotalMilliseconds != 0)
                {
                    // 200 ms is added to the caller's timeout, so 5 s gives a 5200 ms wait.
                    // TimeSpan.MaxValue maps to -1, which waits forever. Other timeouts must stay
                    // below int.MaxValue - 200 ms for the cast to hold.
                    int timeoutToNextSignalling = timeout == TimeSpan.MaxValue ? -1 : (int)(timeout.TotalMilliseconds + 200);

                    // The event is manual-reset, so if the last notified state was
                    // PreparingNewSession, Reconnecting, Connected or Active and nothing has reset
                    // it since, the wait returns at once.
                    bool signalled = m_prepareSessionEvent.WaitOne(timeoutToNextSignalling, false);

                    if (!signalled)
                    {
                        // A timeout is reported as a fault with an empty reason and the exception
                        // type UNKNOWN.
                        throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Listen failed", string.Empty, null));
                    }
                }
            }

            try
            {
                // Both ports come from group policy through the cached accessor. The reliability
                // port is offered only when AcceptSessionReliabilityConnections is on.
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(LockSetting.No, CacheSetting.Yes);
                int[] port = new int[] { icaPolicies.IcaListenerPortNumber };
                int[] reliablePort = new int[0];
                if (icaPolicies.AcceptSessionReliabilityConnections)
                {
                    reliablePort = new int[] { icaPolicies.SessionReliabilityPort};
                }

                // Three entries are added per local address, always in this order: the listener
                // port bound to the address, an unbound entry with no ports, and the
                // session-reliability entry. Two local addresses give six entries. When
                // reliability is off, the third entry has an empty address and no ports, so the
                // count per address never changes.
                foreach (string address in BuildIcaIPAddressList())
                {
                    ipPortDetails.Add(new ProtocolIPPortDetails
                                          {
                                              IPAddress = address,
                                              IPAddressType = StackCommonRoutines.IpAddressTypeDottedQuad,
                                              Ports = port
                                          });

                    // Add an unbound IP WPC entry
                    ipPortDetails.Add(new ProtocolIPPortDetails
                                          {
                                              IPAddress = String.Empty,
                                              IPAddressType = StackCommonRoutines.IpAddressTypeDottedQuad,
                                              Ports = new int[0]
                                          });

                    ipPortDetails.Add(new ProtocolIPPortDetails
                                          {
                                              IPAddress = icaPolicies.AcceptSessionReliabilityConnections ? address : String.Empty,
                                              IPAddressType = StackCommonRoutines.IpAddressTypeDottedQuad,
                                              Ports = reliablePort
                                          });
                }

                connectionDetails.IPDetails = ipPortDetails.ToArray();
                // A new GUID is made on each call, kept in m_localConnectionToken and returned as
                // the connection token.
                m_localConnectionToken = Guid.NewGuid().ToString();
                connectionDetails.Token = m_localConnectionToken;
            }
            catch (Exception ex)
            {
                throw new FaultException<ProtocolStackFault>(
                    FillInIcaProtocolStackFault("PrepareForConnection failed", ex.Message, ex));
            }

            Log.TraceEntryExit("PortIcaStackController.PrepareForConnection - exit");

            return connectionDetails;
        }

        /// <summary>
        /// Cancel prepare for connection
        /// </summary>
        /// <param name="launchToken">Launch Token</param>
        public void CancelPrepareForConnection(string launchToken)
        {
            Log.TraceEntryExit("PortIcaStackController.CancelPrepareForConnection - entry");

            SetListening(false);

            Log.TraceEntryExit("PortIcaStackController.CancelPrepareForConnection - exit");
        }

        /// <summary>
        /// Disconnect a given user
        /// </summary>
        /// <param name="session">Session to detach</param>
        /// <param name="timeout">Operation timeout value which is in milliseconds</param>
        public void Detach(string session, TimeSpan timeout)
        {
            Disconnect(session, timeout);
        }

        /// <summary>
        /// disconnect a given user
        /// </summary>
        /// <param name="session">Session to disconnect</param>
        /// <param name="timeout">Operation timeout value which is in milliseconds</param>
        public void Disconnect(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.Disconnect for sesssion {0} - entry", session);
            try
            {
                // Proxy is the channel from the most recent connect attempt, and any failure of
                // the call is wrapped into a ProtocolStackFault.
                m_picaConnection.Proxy.DisconnectIcaUser();

                // With a zero timeout the method returns as soon as the request is sent. Otherwise
                // it waits for NotifyNewState to report Disconnected or Available. The wait result
                // is ignored, so running out of time is not an error.
                if (m_disconnectedEvent != null && timeout.TotalMilliseconds != 0)
                {
                    // MaxValue waits forever. Finite timeouts must fit in int milliseconds, which
                    // is under about 24.8 days.
                    int timeoutToNextSignalling = timeout == TimeSpan.MaxValue ? -1 : (int)timeout.TotalMilliseconds;
                    m_disconnectedEvent.WaitOne(timeoutToNextSignalling, false);
                }
            }
            catch (Exception ex)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Disconnect failed", ex.Message, ex));
            }
            Log.TraceEntryExit("PortIcaStackController.Disconnect - exit");
        }

        /// <summary>
        /// Log-Off a given user
        /// </summary>
        /// <param name="session">Session to logoff</param>
        /// <param name="timeout">Operation timeout value which is in milliseconds</param>
        public void LogOff(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.LogOff for sesssion {0} - entry", session);
            try
            {
                // Unlike Disconnect, no wait follows, and the call returns once PortICA accepts
                // the request.
                m_picaConnection.Proxy.LogoffUser();
            }
            catch (Exception ex)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Logoff failed", ex.Message, ex));
            }
            Log.TraceEntryExit("PortIcaStackController.LogOff - exit");
        }

        /// <summary>
        /// Send a message to the remote end
        /// </summary>
        /// <param name="session">Session object</param>
        /// <param name="title">Message title</param>
        /// <param name="text">Message text</param>
        /// <param name="style">Message style</param>
        /// <param name="timeout">Operation timeout value which is in milliseconds</param>
        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.SendMessage for sesssion {0} - entry: title='{1}', message='{2}' style={3}", session, title, text, style);

            try
            {
                MessageDetails message = new MessageDetails();

                message.Icon = StackCommonRoutines.ConvertMessageStyleToPicaMessageIconType(style);

                message.MessageText = text;
                message.MessageTitle = title;

                // The timeout is passed as a 32 bit value down to the PortICA layer. The connected client
                // should have decided how to treat negative timeouts back at the connection layer and either
                // flagged this as an error or as a timeout of "infinity"
                message.Timeout = timeout == TimeSpan.MaxValue ? UInt32.MaxValue : Convert.ToUInt32(timeout.TotalMilliseconds);

                // The timeout set above is a rounded count of milliseconds, so 30 s becomes 30000.
                // A negative timeout makes Convert.ToUInt32 throw OverflowException, which the
                // last catch turns into a fault.
                m_picaConnection.Proxy.SendMessage(message);
            }
            catch (FaultException<SendMessageError> faultException)
            {
                // The reason in PortICA's SendMessageError detail is put into the message text so
                // that it survives the rewrap.
                string errMsg = 
                    String.Format(CultureInfo.InvariantCulture,"SendMessage failure Error: {0}", faultException.Detail.Reason);
                throw new FaultException<ProtocolStackFault>(
                    FillInIcaProtocolStackFault(errMsg, faultException.Message, faultException));
            }
            catch (Exception ex)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("SendMessage failure Error", ex.Message, ex));
            }

            Log.TraceEntryExit("PortIcaStackController.SendMessage - exit");
        }

        /// <summary>
        /// Set Configuration
        /// </summary>
        /// <param name="configuration">Configuration string</param>
        public void SetConfiguration(string configuration)
        {
            // Send local IcaConfig XML to PortICA
            IcaConfig icaConfig = new IcaConfig();
            icaConfig.Xml = configuration;
            // There is no try/catch here, so exceptions from the proxy reach the caller as they
            // are, not as ProtocolStackFault.
            m_picaConnection.Proxy.SetIcaConfig(icaConfig);
        }

        /// <summary>
        /// Controls whether portica shall listen or stop listening for incoming connections
        /// </summary>
        /// <param name="isListen">Indication whether to listen for incoming connections </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "The contract says this method only throw OperationFailedException")]
        private void SetListening(bool isListen)
        {
            ProtocolStackFault fault = null;

            try
            {
                // A false return from PortICA becomes a fault with an empty reason and the type
                // UNKNOWN.
                if (!m_picaConnection.Proxy.SetListening(isListen))
                {
                    fault = FillInIcaProtocolStackFault("PortICA SetListening to " + isListen.ToString() + " has failed", string.Empty, null);
                }
            }
            catch (TimeoutException tex)
            {
                fault = FillInIcaProtocolStackFault("PortICA SetListening to" + isListen.ToString() +  " - Timeout", tex.Message, tex);
            }
            catch (Exception ex)
            {
                fault = FillInIcaProtocolStackFault("Error PortICA SetListening to" + isListen.ToString(), ex.Message, ex);
            }

            // Thrown outside the try so the catch-all above cannot catch and rewrap this fault.
            if (fault != null)
            {
                throw new FaultException<ProtocolStackFault>(fault);
            }
        }

        /// <summary>
        /// Get the current stack state for this stack
        /// </summary>
        /// <returns>The current stack state for this stack</returns>
        public string GetStackState()
        {
            // The last stack state set by NotifyNewState, which is Unknown until the first
            // notification.
            return m_currentStackState;
        }

        /// <summary>
        /// Returns the ICA stack version
        /// </summary>
        /// <returns>ICA stack version</returns>
        public string GetStackVersion()
        {
            return StackVersion;
        }

        /// <summary>
        /// Returns the ICA stack name
        /// </summary>
        /// <returns>ICA stack name</returns>
        public string GetStackName()
        {
            return CommsStackId;
        }

        /// <summary>
        /// Returns the actual session id on the server
        /// </summary>
        /// <returns>Session Id</returns>
        public int GetActualSessionId()
        {
            return 0;
        }

        /// <summary>
        /// Get Monitoring States
        /// </summary>
        /// <param name="session">Session Id</param>
        /// <returns>Get the system monitoring information in the form of a Key Value pair array</returns>
        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session)
        {
            Log.TraceEntryExit("PortIcaStackController.GetSessionMonitoringInfo for sesssion {0} - entry", session);

            List<MonitorInfoKeyValuePair> keyValuePairs = new List<MonitorInfoKeyValuePair>();

            // Use PortIca API to retrieve Monitoring information
            Obrotro.ICA.PicaSessionParametersAccessors picaSessionSettings = new Obrotro.ICA.PicaSessionParametersAccessors(LockSetting.No, CacheSetting.Yes);

            // Update all the monitoring information from events received from PortICA
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.Address", picaSessionSettings.ClientAddress));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.Name", picaSessionSettings.ClientName));
            // Uses the same eight-digit hex format as the hardware id passed on in
            // PresentPrelogonData.
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.HardwareId", picaSessionSettings.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture)));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Display.HorizontalResolution", picaSessionSettings.HRes.ToString()));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Display.VerticalResolution", picaSessionSettings.VRes.ToString()));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Connection.EncryptionLevel", picaSessionSettings.EncryptionLevel.ToString()));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.Version", picaSessionSettings.ClientVersion));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.ClientBuildNumber", picaSessionSettings.ClientBuildNumber.ToString()));

            Log.TraceMsg("picaSessionSettings.ClientName {0}", picaSessionSettings.ClientName);
            Log.TraceEntryExit("PortIcaStackController.GetSessionMonitoringInfo - exit");

            return keyValuePairs.ToArray();
        }

        private static MonitorInfoKeyValuePair CreateMonitorInfoKeyValuePair(string key, string value)
        {
            return new MonitorInfoKeyValuePair { Key = key, Value = value };
        }

        /// <summary>
        /// Notification that a log off was detected
        /// </summary>
        /// <param name="sessionId">Session Id</param>
        public void NotifyDetectedLogOff(int sessionId)
        {
            // This function is not used by PorticaStackController
            // so nothing is performed here
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~PorticaStackController()
        {
            // Far from a guaranteed call under potential memory pressure - but the best we can do
            Dispose(false);
        }

        /// <summary>
        /// Closes the connection and releases resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Perform any logic to release resources. Will only release managed resources if the
        /// disposing flag is set.
        /// </summary>
        /// <param name="disposing">Whether the object was disposed explicitly or by the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Free any other managed objects here.
            if (disposing)
            {
                if (m_disconnectedEvent != null)
                {
                    // Set before Close so any thread blocked in Disconnect is released instead of
                    // waiting on a handle that is then closed.
                    m_disconnectedEvent.Set();
                    m_disconnectedEvent.Close();
                    m_disconnectedEvent = null;
                }

                if (m_prepareSessionEvent != null)
                {
                    // A thread waiting in PrepareForConnection sees this as a signal and goes on
                    // to build the listener details.
                    m_prepareSessionEvent.Set();
                    m_prepareSessionEvent.Close();
                    m_prepareSessionEvent = null;
                }

                // The events are torn down first. Closing the connection raises Closed, and
                // NotifyNewState then skips the events because they are null.
                if (m_picaConnection != null)
                {
                    ((IDisposable)m_picaConnection).Dispose();
                    m_picaConnection = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Get Current session id.
        /// </summary>
        /// <returns>Current session id</returns> 
        public string GetCurrentSessionId()
        {
            return m_currentSessionId;
        }
    }
}
