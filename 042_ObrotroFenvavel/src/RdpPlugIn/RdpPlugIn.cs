/*
 * Runs the RDP protocol-stack plug-in that the Stack Manager drives over WCF. ProtocolStart builds
 * the single RdpPlugIn instance, connects it to the Stack Manager, hosts its IProtocolStack
 * endpoint and opens the Terminal Server registry key. Initialize then starts RdpStackConnection,
 * whose background thread keeps a duplex named-pipe channel to the PicaSvc open and reopens it
 * after failures. PicaSvc callbacks (NotifyNewState, NotifyError, PresentPrelogonData, GetLicense)
 * arrive on the same instance and are forwarded to the Stack Manager. Prelogon validation leaves a
 * licence flag and the expected user name, which GetLicense and NotifyNewState read later. Stack
 * Manager requests such as PrepareForConnection, Disconnect and LogOff are carried out through the
 * registry, TSManager or the PicaSvc proxy.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.ProtocolStack;
using Obrotro.Fenvavel.StackCommon;
using Obrotro.Portica.Sdk;
using System.Text;
using StackManager = obrotro.fenvavel.stackmanager;
using System.Threading;
using System.Security.Principal;

namespace Obrotro.Fenvavel.RdpPlugIn
{
    /// <summary>
    /// Implementation of the IProtocolStack interface for the RDP communication stack.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class RdpPlugIn : IStackControlCallback, IProtocolStack, IDisposable
    {
        #region Constants

        /// <summary>
        /// Milliseconds passed to RdpStackConnection. After a failed connect attempt, the
        /// reconnection thread waits up to this long before it tries again, or less if its event is
        /// signalled first.
        /// </summary>
        private const int   ReconnectionInterval = 10000;     // 10 Seconds
        /// <summary>
        /// Port that RdpPortNumbers returns when the RDP-Tcp key has no PortNumber value.
        /// </summary>
        private const int   RdpPortDefault = 3389;
        /// <summary>
        /// ProtocolStart compares the OS major version against this. A major version of 5 or lower
        /// selects XpRdpRegistryKey, and anything higher selects VistaRdpRegistryKey.
        /// </summary>
        private const int   XpVersion = 5;
        /// <summary>
        /// Value of fDenyTSConnections that means connections are accepted. GetRdpListeningStatus
        /// also uses it as the default, so a missing value counts as listening.
        /// </summary>
        private const int   RdpListening = 0;

        /// <summary>
        /// Returned by GetStackName. It is also reported as Client.Name in monitoring info when no
        /// RDP session is found.
        /// </summary>
        public const  string CommsStackId = "RDP";
        private const string StackVersion = "1.0";

        /// <summary>
        /// Opened read-only by RdpPortNumbers on every call and disposed straight after the port is
        /// read.
        /// </summary>
        private const string RdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
        /// <summary>
        /// ProtocolStart opens one of these two paths, writable, and keeps it in m_rdpRegistryEntry
        /// for reading and writing fDenyTSConnections.
        /// </summary>
        private const string XpRdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server";
        private const string VistaRdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server";

        private const string RdpPortValueName = "PortNumber";
        private const string RdpDenyConnection = "fDenyTSConnections";
        /// <summary>
        /// ExceptionType that FillInRdpProtocolStackFault records when it is given no exception
        /// object.
        /// </summary>
        private const string ExceptionTypeUnknown = "UNKNOWN";

        #endregion
        #region Constructors

        /// <summary>
        /// Private, so the only instance is the one ProtocolStart creates and hands to its
        /// ServiceHost.
        /// </summary>
        private RdpPlugIn()
        {
        }

        #endregion
        #region IProtocolStack implementation
        /// <summary>
        /// Reverses the SetListening(true) made by PrepareForConnection. The token is only logged.
        /// A false reply or a failed call comes back as a FaultException thrown by SetListening.
        /// </summary>
        public void CancelPrepareForConnection(string token)
        {
            Log.TraceEntryExit("RdpPlugIn - CancelPrepareForConnection - entry, {0}", token);
            SetListening(false);
            Log.TraceEntryExit("RdpPlugIn - CancelPrepareForConnection - exit");
        }

        /// <summary>
        /// Detach behaves exactly like Disconnect, including its faults.
        /// </summary>
        public void Detach(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("RdpPlugIn - Detach - entry, {0}, {1}", session, timeout);
            Disconnect(session, timeout);
            Log.TraceEntryExit("RdpPlugIn - Detach - exit");
        }

        /// <summary>
        /// Asks TSManager for the active RDP session and calls DisconnectIcaUser on the PicaSvc
        /// proxy only when the id is 0 or higher; with no session it returns quietly. Proxy stays
        /// null until the reconnection thread has connected, so an earlier call lands in the
        /// general catch and becomes a fault.
        /// </summary>
        public void Disconnect(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("RdpPlugIn - Disconnect - entry, {0}, {1}", session, timeout);

            // See if there is an active session
            int activeSessionId = TSManager.FindRdpSession(false);

            // Only disconnect if there a session exists
            ProtocolStackFault fault = null;
            if (activeSessionId >= 0)
            {
                try
                {
                    m_rdpConnection.Proxy.DisconnectIcaUser();
                }
                catch (TimeoutException e)
                {
                    // The timeout case is caught separately only to give the fault a different
                    // message. Both cases throw after the try, so the exit trace is skipped on
                    // failure.
                    fault = FillInRdpProtocolStackFault("RdpPlugIn Disconnect - Timeout", e.Message, e);
                }
                catch (Exception e)
                {
                    fault = FillInRdpProtocolStackFault("Error RdpPlugIn Disconnect failed", e.Message, e);
                }
            }
            if (fault != null)
            {
                throw new FaultException<ProtocolStackFault>(fault);
            }

            Log.TraceEntryExit("RdpPlugIn - Disconnect - exit");
        }

        public string GetStackName()
        {
            Log.TraceEntryExit("RdpPlugIn - GetStackName - entry - exit {0}", CommsStackId);
            return CommsStackId;
        }

        /// <summary>
        /// Holds the string last computed by NotifyNewState. It is StackStateUnknown until the
        /// first state notification arrives.
        /// </summary>
        public string GetStackState()
        {
            Log.TraceEntryExit("RdpPlugIn - GetStackState- entry - exit {0}", m_CurrentStackState);
            return m_CurrentStackState;
        }

        public string GetStackVersion()
        {
            Log.TraceEntryExit("RdpPlugIn - GetStackVersion - entry - exit {0}", StackVersion);
            return StackVersion;
        }

        /// <summary>
        /// Passes true to FindRdpSession, unlike Disconnect and SendMessage. A negative id is
        /// returned unchanged.
        /// </summary>
        public int GetActualSessionId()
        {
            int iId = TSManager.FindRdpSession(true);
            Log.TraceEntryExit("RdpPlugIn - GetActualSessionId - entry - exit {0}", iId);
            return iId;
        }

        /// <summary>
        /// Stores the token sent with every Stack Manager call, clears the retained user, then
        /// creates the PicaSvc connection and starts its thread. Open returns without waiting for
        /// the connection, so Proxy can still be null right after this returns. Run it after
        /// ProtocolStart: the first connect calls NotifyNewState, which uses m_StackManagerProxy.
        /// </summary>
        public void Initialize(string protocolStackToken)
        {
            Log.TraceEntryExit("RdpPlugIn - Initialize - entry, {0}", protocolStackToken);
            m_ProtocolStackToken = protocolStackToken;
            
            try
            {
                // User information retained for LogOff call
                m_UserInfo = new retainedUserInfo(string.Empty, string.Empty);              
                // Passing this as the callback instance makes the PicaSvc duplex callbacks
                // (NotifyNewState, PresentPrelogonData and the others) arrive on this object.
                m_rdpConnection = new RdpStackConnection(ReconnectionInterval, this);
                // Starts unsignalled. NotifyNewState sets it while the session is disconnected and
                // resets it otherwise.
                m_disconnectedEvent = new ManualResetEvent(false);
                m_rdpConnection.Open();
            }
            catch (Exception e)
            {
                // Any failure while building or starting the connection is reported as one
                // "Initialize failed" fault carrying the original exception type.
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("Initialize failed", e.Message, e));
            }

            Log.TraceEntryExit("RdpPlugIn - Initialize - exit");
        }

        /// <summary>
        /// Does not look for an active session first, unlike Disconnect: it always calls LogoffUser
        /// on the proxy. The session argument is only logged, and any failure becomes a thrown
        /// fault.
        /// </summary>
        public void LogOff(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("RdpPlugIn - LogOff - entry, {0}, {1}", session, timeout);

            ProtocolStackFault fault = null;
            // Only disconnect if there a session exists
            try
            {
                m_rdpConnection.Proxy.LogoffUser();
            }
            catch (TimeoutException e)
            {
                fault = FillInRdpProtocolStackFault("RdpPlugIn LogoffUser - Timeout", e.Message, e);
            }
            catch (Exception e)
            {
                fault = FillInRdpProtocolStackFault("Error RdpPlugIn Logoff failed", e.Message, e);
            }
            if (fault != null)
            {
                throw new FaultException<ProtocolStackFault>(fault);
            }

            Log.TraceEntryExit("RdpPlugIn - LogOff - exit");
        }

        public void NotifyDetectedLogOff(int sessionId)
        {
            // Only traces the session id; no state is changed.
            Log.TraceEntryExit("RdpPlugIn - NotifyDetectedLogOff - entry, {0}", sessionId);
        }

        /// <summary>
        /// Builds connection details only when fDenyTSConnections reads 0: it switches listening
        /// on, pairs every local address with the one-port array and issues a new GUID token. The
        /// not-listening fault is built but only thrown after the try, so it is not rewrapped. Any
        /// exception, including a fault from SetListening, is caught and reissued as
        /// "PrepareForConnection failed".
        /// </summary>
        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            Log.TraceEntryExit("RdpPlugIn - PrepareForConnection - entry, {0}", timeout);

            // Construct ProtocolConnectionDetails object to pass back to Storefront
            ProtocolConnectionDetails connDetails = new ProtocolConnectionDetails();
            List<ProtocolIPPortDetails> ipDetailsList = new List<ProtocolIPPortDetails>();
            FaultException<ProtocolStackFault> fault = null;
            try
            {
                // Example: a value of 1 (connections denied) skips to the else branch and produces
                // the "RDP not listening" fault without touching listening or the ports.
                if (GetRdpListeningStatus() == RdpListening)
                {
                    // Start listening for a client connection
                    SetListening(true);

                    // Get port number List
                    int[] ports = RdpPortNumbers();

                    // Get list of IP Addresses that RDP can be accessed through
                    List<string> ipAddrList = BuildRdpIPAddressList();
                    // Every entry shares the same ports array instance, so altering the contents
                    // of one entry's Ports alters them all.
                    foreach (string ipAddr in ipAddrList)
                    {
                        ProtocolIPPortDetails ipDetails = new ProtocolIPPortDetails();
                        ipDetails.IPAddress = ipAddr;
                        // Every address returned by the DNS lookup is marked dotted quad, whatever
                        // its family.
                        ipDetails.IPAddressType = StackCommonRoutines.IpAddressTypeDottedQuad;

                        // Rdp currently only uses one port but the thinwire protocolStack.dll
                        // supports an array so we have an array of size one.

                        // Assign our ports to this ippDetail
                        ipDetails.Ports = ports;
                        ipDetailsList.Add(ipDetails);
                    }

                    // Assign our lists to our connDetails object.
                    connDetails.IPDetails = ipDetailsList.ToArray();

                    // Generate Guid to represent this connection.  We do this since disconnect is called before any
                    // session information is available for this connection.
                    m_localConnectionToken = Guid.NewGuid().ToString();
                    // The token is also kept in m_localConnectionToken; each successful call
                    // replaces it.
                    connDetails.Token = m_localConnectionToken;
                }
                else
                {
                    // No exception is passed, so the fault's ExceptionType becomes UNKNOWN and its
                    // reason is empty.
                    fault = new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("PrepareForConnection failed: RDP not listening.", "", null));
                }
            }
            catch (Exception e)
            {
                fault = new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("PrepareForConnection failed", e.Message, e));
            }

            if (fault != null)
            {
                throw fault;
            }
            
            Log.TraceEntryExit("RdpPlugIn - PrepareForConnection - exit");
            return connDetails;
        }

        /// <summary>
        /// Targets the active session found by TSManager; the session argument and style are only
        /// logged. With no session it throws at once, without contacting TSManager further.
        /// </summary>
        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
        {
            Log.TraceEntryExit("RdpPlugIn - SendMessage - entry, {0}, {1}, {2}, {3} ", session, title, text, style, timeout);
            
            // Parse the session.
            int iSession = TSManager.FindRdpSession(false);

            if (iSession >= 0)
            {
                ProtocolStackFault fault = null;            
                try
                {
                    int err;
                    // TimeSpan.MaxValue becomes 0 and is passed on like that. Any other value is
                    // truncated to whole seconds, e.g. 30.9 s gives 30 and 500 ms gives 0.
                    int iTimeout = (int)(timeout == TimeSpan.MaxValue ? 0: timeout.TotalSeconds);
                    bool fSuccess = TSManager.SendMessage(iSession, title, text, iTimeout, out err);
                    if (!fSuccess)
                    {
                        // A false return puts the error code from TSManager into the fault reason;
                        // no exception type is recorded, so it reads UNKNOWN.
                        fault = FillInRdpProtocolStackFault("SendMessage failed", "TSManager.SendMessage error = " + err.ToString(), null);
                    }
                }
                catch (Exception e)
                {
                    fault = FillInRdpProtocolStackFault("SendMessage failed", e.Message, e);
                }
                if (fault != null)
                {
                    throw new FaultException<ProtocolStackFault>(fault);
                }
            }
            else
            {
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("No RDP Session: SendMessage failed", string.Empty, null));
            }

            Log.TraceEntryExit("RdpPlugIn - SendMessage - exit");
        }

        /// <summary>
        /// Stops the reconnection thread, joins it, closes the channel and factory, then clears the
        /// field so a repeated call does nothing. Closing an open channel raises its Closed event,
        /// which reports Offline through NotifyNewState.
        /// </summary>
        public void Uninitialize()
        {
            Log.TraceEntryExit("RdpPlugIn - Uninitialize - entry");
            try
            {
                if (m_rdpConnection != null)
                {
                    m_rdpConnection.Close();
                    m_rdpConnection = null;
                }
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("Uninitialize failed", e.Message, e));
            }
            Log.TraceEntryExit("RdpPlugIn - Uninitialize - exit");
        }

        /// <summary>
        /// Always returns six pairs in a fixed order. Client address and name come from TSManager
        /// when a session is found; otherwise placeholders are used. The error codes from TSManager
        /// are not checked.
        /// </summary>
        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session)
        {
            Log.TraceEntryExit("RdpPlugIn - GetSessionMonitoringInfo - entry");

            List<MonitorInfoKeyValuePair> monitorInfoList = new List<MonitorInfoKeyValuePair>();
            // Parse the session.
            int iSession = TSManager.FindRdpSession(true);

            Log.TraceMsg("RdpPlugIn - GetSessionMonitoringInfo session number = {0}", iSession);

            if (iSession >= 0)
            {
                int err;
                monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Client.Address", TSManager.GetClientIpAddress(iSession, out err)));
                monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Client.Name", TSManager.GetClientName(iSession, out err)));
            }
            else
            {
                // Placeholder values used when FindRdpSession returns a negative id.
                monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Client.Address", "0.0.0.0"));
                monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Client.Name", CommsStackId));
            }

            // This is null until PresentPrelogonData has run with non-null clientData.
            monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Client.HardwareId", m_ClientHardwareId));
            // Resolution and encryption level are always reported as "0".
            monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Display.VerticalResolution", "0"));
            monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Display.HorizontalResolution", "0"));
            monitorInfoList.Add(CreateMonitorInfoKeyValuePair("Connection.EncryptionLevel", "0"));

            Log.TraceEntryExit("RdpPlugIn - GetSessionMonitoringInfo - exit");

            return monitorInfoList.ToArray();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Wraps one key and value into the monitoring pair type used by GetSessionMonitoringInfo.
        /// </summary>
        private static MonitorInfoKeyValuePair CreateMonitorInfoKeyValuePair(string key, string value)
        {
            MonitorInfoKeyValuePair kvPair = new MonitorInfoKeyValuePair();
            kvPair.Key = key;
            kvPair.Value = value;
            return kvPair;
        }

        /// <summary>
        /// Asks the PicaSvc, through the proxy, to switch listening on or off. A false reply and
        /// any exception both become a thrown fault, so callers only ever see success or a
        /// FaultException.
        /// </summary>
        private void SetListening(bool isListen)
        {
            ProtocolStackFault fault = null;
            try
            {
                if (!m_rdpConnection.Proxy.SetListening(isListen))
                {
                    fault = FillInRdpProtocolStackFault("RdpPlugIn SetListening to " + isListen.ToString() + " has failed", string.Empty, null);
                }
            }
            catch (TimeoutException e)
            {
                fault = FillInRdpProtocolStackFault("RdpPlugIn SetListening to" + isListen.ToString() + " - Timeout", e.Message, e);
            }
            catch (Exception e)
            {
                fault = FillInRdpProtocolStackFault("Error RdpPlugIn SetListening to" + isListen.ToString(), e.Message, e);
            }
            if (fault != null)
            {
                throw new FaultException<ProtocolStackFault>(fault);
            }
        }

        /// <summary>
        /// Reads fDenyTSConnections from the key opened in ProtocolStart. The "as int?" cast gives
        /// null for a value not stored as an int, and then the default 0 is kept. Examples: DWORD 1
        /// returns 1, a missing value returns 0, a string value returns 0.
        /// </summary>
        private int GetRdpListeningStatus()
        {
            Log.TraceEntryExit("GetRdpPlugIn - entry");
            int rdpSetting = RdpListening;

            // fDenyTSConnections returns an int (unclear why not returning a bool instead)
            // 1    if STS deny connections
            // 0    if STS should accept client connections.
            int? setting = m_rdpRegistryEntry.GetValue(RdpDenyConnection, RdpListening) as int?;
            if (setting.HasValue)
            {
                rdpSetting = setting.Value;
            }

            Log.TraceEntryExit("GetRdpPlugIn - exit rdpSetting = {0}", rdpSetting);
            return rdpSetting;
        }

        /// <summary>
        /// Writes the given value to fDenyTSConnections. This relies on ProtocolStart having opened
        /// the key writable.
        /// </summary>
        private void SetRdpListeningStatus(int newRdpState)
        {
            Log.TraceEntryExit("SetRdpPlugIn - entry, new status =  {0}", newRdpState);
            m_rdpRegistryEntry.SetValue(RdpDenyConnection, newRdpState);
            Log.TraceEntryExit("SetRdpPlugIn - exit");
        }

        /// <summary>
        /// Static, and it uses s_Registry, so it only works between ProtocolStart and Dispose. The
        /// cast expects an int value. With no PortNumber value the result is {3389}.
        /// </summary>
        private static int[] RdpPortNumbers()
        {
            Log.TraceEntryExit("RdpPortNumbers - Get RdpPortNumbers - entry");
            int iRdpPortNumber = RdpPortDefault;
            int[] ports = new int[1];
            using(IRegistryKey terminalKey = s_Registry.LocalMachine.OpenSubkey(RdpRegistryKey))
            {
                iRdpPortNumber = (int)terminalKey.GetValue(RdpPortValueName, RdpPortDefault);
            }
            ports[0] = iRdpPortNumber;
            Log.TraceEntryExit("RdpPortNumbers - Get RdpPortNumbers - exit RdpPortNumber = {0}", iRdpPortNumber);
            return ports;
        }

        /// <summary>
        /// Dns.GetHostEntry with an empty string resolves the local host. Each returned address is
        /// turned into a string in the order given, with no filtering by address family.
        /// </summary>
        private static List<string> BuildRdpIPAddressList()
        {
            Log.TraceEntryExit("RdpPlugIn - GetIcaIPAddresses - entry");

            List<String> ipAddressList = new List<string>();
            IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(string.Empty);
            IPAddress[] addressList = hostEntry.AddressList;

            foreach (IPAddress addr in addressList)
            {
                ipAddressList.Add(addr.ToString());
            }

            Log.TraceEntryExit("RdpPlugIn - GetIcaIPAddresses - exit");
            return ipAddressList;
        }

        /// <summary>
        /// Only builds and returns the fault; every caller wraps it in a FaultException itself.
        /// ExceptionType is the full runtime type name of ex. The log line is written even when ex
        /// is null.
        /// </summary>
        static ProtocolStackFault FillInRdpProtocolStackFault(string message, string reason, Exception ex)
        {
            ProtocolStackFault fault = new ProtocolStackFault();
            fault.Message = message;
            fault.Reason = reason;
            if (ex != null)
            {
                fault.ExceptionType = ex.GetType().ToString();
            }
            else
            {
                fault.ExceptionType = ExceptionTypeUnknown;
            }

            Log.TraceMsg("RdpPlugIn - {0}", ex);
            return fault;
        }
        #endregion

        #region IStackControlCallback Members

        /// <summary>
        /// Reports Offline through the same NotifyNewState path that is used when the channel
        /// closes.
        /// </summary>
        public void ServiceShutdown()
        {
            try
            {
                NotifyNewState(IcaStackStateEnum.Offline);
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("ServiceShutdown failed", e.Message, e));
            }
        }

        /// <summary>
        /// Converts a PicaSvc state into session and stack states and pushes both to the Stack
        /// Manager. A Connected state is turned into ForensicLogonAcceptInput when the user logged
        /// on through RDP matches the one PresentPrelogonData retained. It also keeps
        /// m_disconnectedEvent in step with the disconnected state.
        /// </summary>
        public void NotifyNewState(IcaStackStateEnum state)
        {
            try
            {
                Log.TraceEntryExit("RdpStackControl.NotifyNewState - entry with RDP State {0}", state);
                if (state == IcaStackStateEnum.Connected)
                {
                    // Calls the PicaSvc again from inside its own callback; the class's Reentrant
                    // callback behaviour is what lets this nested call proceed.
                    User user = m_rdpConnection.Proxy.GetCurrentUser();
                    if (user != null && m_UserInfo != null)
                    {
                        // Domain and user names are compared case-insensitively with the invariant
                        // culture, so "CORP\Alice" matches "corp\alice".
                        Log.TraceMsg("RdpStackControl.NotifyNewState - GetCurrentUser RDP Domain {0} - User {1} :: VDA Domain {2} - User {3}",
                            user.Domain, user.UserName, m_UserInfo.DomainName, m_UserInfo.UserName);
                        // We are using the user name supplied by the client, strore on VDA computer, for logoff
                        if (string.Equals(m_UserInfo.DomainName, user.Domain, StringComparison.InvariantCultureIgnoreCase) &&
                            string.Equals(m_UserInfo.UserName, user.UserName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Indicate  and Forensic logon.
                            state = IcaStackStateEnum.ForensicLogonAcceptInput;
                            // The retained names are cleared, so only the first matching Connected
                            // after a prelogon is marked forensic; later Connected states pass
                            // through unchanged.
                            m_UserInfo.DomainName = string.Empty;
                            m_UserInfo.UserName = string.Empty;
                        }               
                    }
                }
                
                // Convert RDP / Pica state and interface to Common state
                string sessionState = StackCommonRoutines.ConvertPicaStateToSessionState(state);
                // Any state other than disconnected resets the event, so waiters are held until
                // the next disconnect.
                if (sessionState == StackCommonRoutines.SessionStateDisconnected)
                {
                    m_disconnectedEvent.Set();
                }
                else if (m_disconnectedEvent != null)
                {
                    m_disconnectedEvent.Reset();
                }
                
                // After a lot of discussion in the core team, is was decided that the protocol stack is only ever connected
                // to one session as far as the VDA is concerned, so the session id should never need to change.
                try
                {
                    // SessionStateChanged returns the session id to keep. It replaces
                    // m_CurrentSessionId before the stack state is sent, so both calls use the
                    // same id. Failures in these calls are only logged and do not fault the
                    // caller.
                    m_CurrentSessionId = m_StackManagerProxy.SessionStateChanged(m_ProtocolStackToken, m_CurrentSessionId, sessionState);
                    m_CurrentStackState = StackCommonRoutines.ConvertPicaStateToStackState(state);
                    m_StackManagerProxy.StackStateChanged(m_ProtocolStackToken, m_CurrentSessionId, m_CurrentStackState);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Error occured when attempting to convertRDP state to StackState : {0}", e.Message);
                }

                Log.TraceEntryExit("RdpStackControl.NotifyNewState - exit");
            }
            catch (Exception e)
            {
                // Other failures, such as GetCurrentUser or the state conversion throwing, are
                // rethrown as a "NotifyNewState failed" fault.
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("NotifyNewState failed", e.Message, e));
            }
        }

        /// <summary>
        /// Always throws; the fault records NotImplementedException as its exception type.
        /// </summary>
        public void NotifyUserChanged(User user)
        {
            Log.TraceEntryExit("RdpStackControl.NotifyUserChanged: SHOULD NOT HAVE BEEN CALLED!");
            throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("NotifyUserChanged not implemented", "Not implemented", new NotImplementedException()));
        }

        /// <summary>
        /// Forwards the error to the Stack Manager with the stack token and current session id. A
        /// null reason sends fixed text, an empty message sends an empty string, and otherwise the
        /// message is passed on. A failure in forwarding is rethrown as a fault.
        /// </summary>
        public void NotifyError(StackControlError errorReason)
        {
            try
            {
                Log.TraceEntryExit("RdpStackController.NotifyError - entry");
                if (errorReason != null)
                {
                    if (string.IsNullOrEmpty(errorReason.Message))
                    {
                        // No error message in this error.
                        Log.TraceErr("Error of type {0} has occured in RdpPlugIn. No error message was provided", errorReason.Error);
                        m_StackManagerProxy.StackErrorOccurred(m_ProtocolStackToken, m_CurrentSessionId, errorReason.Error.ToString(), string.Empty);
                    }
                    else
                    {
                        Log.TraceErr("Error of type {0} has occured in RdpPlugIn. Error message is <{1}>", errorReason.Error, errorReason.Message);
                        m_StackManagerProxy.StackErrorOccurred(m_ProtocolStackToken, m_CurrentSessionId, errorReason.Error.ToString(), errorReason.Message);
                    }
                }
                else
                {
                    Log.TraceMsg("Report an unknown RdpPlugIn error.");
                    m_StackManagerProxy.StackErrorOccurred(m_ProtocolStackToken, m_CurrentSessionId, "Unknown error has occured in RdpPlugIn. ErrorReason is null", string.Empty);
                }
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("NotifyError failed", e.Message, e));
            }
        }

        /// <summary>
        /// Turns prelogon data into a ticket decision by asking the Stack Manager to validate the
        /// connection. Along the way it records the client hardware id, the licence flag read by
        /// GetLicense and the expected user read by NotifyNewState. The result starts as
        /// InvalidAuthNTicket and stays that way on every path that returns no usable validation.
        /// </summary>
        public PrelogonResult PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef)
        {
            PrelogonResult retVal;              // An XenApp Plugins SDK data structure
            try
            {
                // Just log out whats passed in
                Log.TraceEntryExit("RdpStackController.PresentPrelogonData requested");

                retVal = new PrelogonResult();
                retVal.TicketResult = PrelogonResult.TicketingResult.InvalidAuthNTicket;            // Assume the worst

                // Only when both ticket and launchRef are null is the request refused without
                // asking the Stack Manager; either one alone is enough to continue.
                if ((ticket == null) && (launchRef == null))
                {
                    Log.TraceErr("Logon data contains a null ticket");
                }
                else
                {
                    // SOLUTION DICTATES THE USE OF VIRTUAL SMART CARD THEREFORE TICKET SENT AS PASS!
                    // USER CAN LOGIN THROUGH RDP AND REMAIN ON DISCONNECTED SESSION, THEREFORE TICKET MUST BE PROCESSSED
                    StackManager.ValidationResult ValidateResult = null;
                    // PASS REQUEST TO CLOUD GATEWAY VIA CORE STACK MANAGER
                    StackManager.ClientDetails clientDetails = new StackManager.ClientDetails();                    
                    // With null clientData nothing is validated, ValidateResult stays null, the
                    // ticket is invalid and m_IsLicensed becomes false.
                    if (clientData != null)
                    {
                        int err;
                        // -1 is passed as the session id here, unlike the other TSManager calls,
                        // which use an id from FindRdpSession.
                        clientDetails.ClientAddress = TSManager.GetClientIpAddress(-1, out err);
                        clientDetails.ClientHardwareID = GenerateClientHardwareId(clientData.ClientName, clientDetails.ClientAddress);
                        // Kept for GetSessionMonitoringInfo, which reports it as
                        // Client.HardwareId.
                        m_ClientHardwareId = clientDetails.ClientHardwareID;
                        clientDetails.ClientName = clientData.ClientName;
                        clientDetails.LaunchRef = launchRef;
                        Log.TraceMsg("Client IP address {0}, Hardware ID {1}, Name {2}, LaunchRef {3}", clientDetails.ClientAddress, 
                        clientDetails.ClientHardwareID, clientDetails.ClientName, clientDetails.LaunchRef);
                                                
                        // Without a ticket, only the launch reference and client details identify
                        // the request.
                        if (ticket != null)
                        {
                            // If sent up, normal PNA/VDI type logins
                            clientDetails.Ticket = ticket.TicketPayload;
                            clientDetails.TicketType = ticket.TicketType;
                        }

                        StackManager.ProtocolSession protocolSession = new StackManager.ProtocolSession();
                        protocolSession.Id = m_CurrentSessionId;
                        // Need to retrieve the creds from the server - Pass CevIPPort is set to null
                        ValidateResult = m_StackManagerProxy.ValidateConnection(m_ProtocolStackToken, protocolSession, null, clientDetails);
                    }

                    // The licence flag is true only for an exact, case-sensitive "Allow". A result
                    // such as "allow" or any other text leaves it false.
                    m_IsLicensed = (ValidateResult != null) && ("Allow" == ValidateResult.ValidateResult);
                    // Mapping: a null result or "Deny" gives InvalidAuthNTicket; otherwise
                    // credentials give ValidAuthNTicket; with no credentials the result is
                    // DontCare.
                    if ((ValidateResult == null) || (ValidateResult.ValidateResult == "Deny"))
                    {
                        retVal.TicketResult = PrelogonResult.TicketingResult.InvalidAuthNTicket;
                    }
                    else if (ValidateResult.Credentials != null)
                    {
                        retVal.TicketResult = PrelogonResult.TicketingResult.ValidAuthNTicket;
                        retVal.UserName = ValidateResult.Credentials.Name;
                        retVal.DomainName = ValidateResult.Credentials.Domain;
                        // Password.ToCharArray throws if Password is null; the catch below then
                        // turns this into a "PresentPrelogonData failed" fault.
                        retVal.Pass = ValidateResult.Credentials.Password.ToCharArray();
                        // Retained so NotifyNewState can recognise this user when the RDP session
                        // reports Connected.
                        m_UserInfo.DomainName = retVal.DomainName;
                        m_UserInfo.UserName = retVal.UserName;
                    }
                    else
                    {
                        retVal.TicketResult = PrelogonResult.TicketingResult.DontCare;
                    }
                }

                Log.TraceEntryExit("RdpStackController.PresentPrelogonData return, Ticket is {0}", retVal.TicketResult);
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("PresentPrelogonData failed", e.Message, e));
            }
            return retVal;
        }

        /// <summary>
        /// Returns the licence decision made by the latest PresentPrelogonData, which is false
        /// before any prelogon; the user is only logged.
        /// </summary>
        public LicensingResult GetLicense(User user, uint clientHardwareId)
        {
            LicensingResult retVal;             // An XenApp Plugins SDK data structure
            try
            {
                // Just log out whats passed in
                if (user != null)
                {
                    Log.TraceEntryExit("RdpStackController.GetLicense requested for {0}/{1}", user.Domain, user.UserName);
                }
                else
                {
                    Log.TraceEntryExit("RdpStackController.GetLicense requested by RdpPlugIn for null");
                }
                retVal = new LicensingResult();
                retVal.IsLicensed = m_IsLicensed;
                
                Log.TraceEntryExit("RdpStackController.GetLicense returned, IsLicensed is {0}", retVal.IsLicensed);
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("GetLicense failed", e.Message, e));
            }
            return retVal;
        }

        /// <summary>
        /// Always throws a fault, because this request applies only to ICA stacks.
        /// </summary>
        public IcaConfig GetIcaPolicyConfig(PolicyArguments policyArgs)
        {
            Log.TraceEntryExit("RdpStackController.GetIcaPolicyConfig THIS SHOULD NEVER BE CALLED - entry ");
            throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("GetIcaPolicyConfig not implemented", "The method shoud not be called in RDP, ICA only.", new NotImplementedException()));
        }
        #endregion
        #region private methods
        /// <summary>
        /// Adds the hashes of name and IP in uint arithmetic, so the sum wraps past 4294967295, and
        /// returns it as a decimal string. If both strings are null or empty, the result is "0".
        /// </summary>
        private static string GenerateClientHardwareId(string clientName, string clientIp)
        {
            Log.TraceMsg("ClientName = {0}, ClientId = {1}", clientName, clientIp);
            return (GenerateCrc(clientName) + GenerateCrc(clientIp)).ToString();
        }

        /// <summary>
        /// Hashes the UTF-16LE bytes of the input. Example "A" gives bytes 0x41, 0x00: first sum=65
        /// and crc=274625; then sum=16640, whose cube wraps to 0xC1000000, so crc=0xC10430C1
        /// (3238277313). Null or empty input gives 0.
        /// </summary>
        private static uint GenerateCrc(string sourceInput)
        {
            uint crc = 0;

            if (!string.IsNullOrEmpty(sourceInput))
            {
                uint sum = 0;
                UnicodeEncoding encoding = new UnicodeEncoding();
                byte[] inputBytes = encoding.GetBytes(sourceInput);

                for (int i = 0, n = inputBytes.Length; i < n; i++)
                {
                    // sum keeps only the last four bytes; each new byte shifts the oldest one out
                    // of the 32-bit value.
                    sum = sum << 8 | inputBytes[i];
                    // The cube wraps modulo 2^32 under C#'s default unchecked arithmetic, so long
                    // inputs do not throw.
                    crc ^= sum * sum * sum;
                }
            }

            return crc;
        }
        #endregion
        #region IDisposable members
        /// <summary>
        /// The finalizer path does nothing, because all cleanup in Dispose(bool) is under
        /// disposing.
        /// </summary>
        ~RdpPlugIn()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources used by RdpPlugIn.
        /// </summary>
        /// <param name="disposing">Indication of whether this function is called from Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path releases anything; every step is guarded by a null check, so
            // a second Dispose is harmless for the fields it clears.
            if (disposing)
            {
                // The registry wrapper is static, so disposing any instance removes it for
                // RdpPortNumbers until ProtocolStart creates a new one.
                if (s_Registry != null)
                {
                    s_Registry.Dispose();
                    s_Registry = null;
                }

                // Explicitly dispose the service and registry key
                if (m_rdpProtocolService != null)
                {
                    // The host is closed but the field is kept, so a later Dispose closes it
                    // again.
                    m_rdpProtocolService.Close();
                }

                if (m_rdpRegistryEntry != null)
                {
                    m_rdpRegistryEntry.Close();
                }

                if (m_disconnectedEvent != null)
                {
                    m_disconnectedEvent.Set();                          // Force removal of Reset
                    m_disconnectedEvent.Close();
                    m_disconnectedEvent = null;
                }
                // Dispose on the connection runs Close as well, so this also joins the
                // reconnection thread if Uninitialize did not.
                if (m_rdpConnection != null)
                {
                    ((IDisposable)m_rdpConnection).Dispose();
                    m_rdpConnection = null;
                }
            }
        }
        #endregion
        #region Static ProtocolMain

        #region protected members
        private int m_StackState;
        /// <summary>
        /// Replaced only by NotifyNewState and returned by GetStackState.
        /// </summary>
        private string m_CurrentStackState = StackCommonRoutines.StackStateUnknown;
        /// <summary>
        /// Sent with every Stack Manager call. NotifyNewState replaces it with the id that
        /// SessionStateChanged returns.
        /// </summary>
        private string m_CurrentSessionId = "0";
        /// <summary>
        /// Read once, when the instance is built; ProtocolStart uses its major number to pick the
        /// registry path.
        /// </summary>
        private readonly Version m_OsVersion = Environment.OSVersion.Version;
        /// <summary>
        /// Set by Initialize and sent as the first argument of every Stack Manager call.
        /// </summary>
        private string m_ProtocolStackToken;
        #endregion

        #region private members
        /// <summary>
        /// The one live instance. ProtocolStart disposes any previous one before creating another.
        /// </summary>
        private static RdpPlugIn           s_RdpPlugIn;
        private static Win32Registry       s_Registry;
        /// <summary>
        /// Set by PresentPrelogonData and read by GetSessionMonitoringInfo.
        /// </summary>
        private string                     m_ClientHardwareId;
        private ServiceHost                m_rdpProtocolService;
        /// <summary>
        /// NetTcp client with no security, created by ProtocolStart and used by the callbacks to
        /// report state, errors and validation requests.
        /// </summary>
        private StackManager.StackManagerClient        m_StackManagerProxy;
        /// <summary>
        /// Written by PrepareForConnection with the token it hands back; nothing else in this class
        /// reads it.
        /// </summary>
        private string                     m_localConnectionToken;
        private ManualResetEvent           m_disconnectedEvent;
        /// <summary>
        /// Created empty by Initialize, filled by PresentPrelogonData and cleared by NotifyNewState
        /// after one forensic match.
        /// </summary>
        private retainedUserInfo           m_UserInfo;
        /// <summary>
        /// Opened writable by ProtocolStart and closed by Dispose.
        /// </summary>
        private IRegistryKey               m_rdpRegistryEntry;
        /// <summary>
        /// Null before Initialize and again after Uninitialize or Dispose; every proxy call goes
        /// through it.
        /// </summary>
        private IDuplexStackConnection<IStackControl, IStackControlCallback> m_rdpConnection;
        /// <summary>
        /// Written by PresentPrelogonData and ProtocolStart, and read by GetLicense.
        /// </summary>
        private bool                       m_IsLicensed = false;
        #endregion

        /// <summary>
        /// Starts the RDP CommsStack PlugIn.
        /// </summary>
        /// <param name="stackManagerAddress">Contains the IPC address of the VDA Stack Manager</param>
        /// <param name="thisProtocolsAddress">Contains the IPC address of this COMMS-protocol PlugIn</param>
        /// <returns></returns>
        public static bool ProtocolStart(string stackManagerAddress, string thisProtocolsAddress)
        {
            // Stays false, with nothing created, when either address is null or empty. Setup
            // failures are rethrown rather than reported through this value.
            bool success = false;
            Log.TraceEntryExit("RdpPlugIn - ProtocolMain - entry");

            // Dispose s_RdpPlugIn upon startup.
            if (s_RdpPlugIn != null)
            {
                // Disposing the old instance also closes its service host and disposes the static
                // registry wrapper, which is recreated further down.
                s_RdpPlugIn.Dispose();
                s_RdpPlugIn = null;
            }

            if ((s_RdpPlugIn == null) && !String.IsNullOrEmpty(thisProtocolsAddress) && !String.IsNullOrEmpty(stackManagerAddress))
            {
                Log.TraceMsg("RdpPlugIn - thisProtocolsAddress = {0}, stackManagerAddress = {1}", thisProtocolsAddress, stackManagerAddress);
                try
                {
                    // The Stack Manager client is created before the service host opens, so calls
                    // arriving on the endpoint can already reach the Stack Manager.
                    s_RdpPlugIn = new RdpPlugIn();

                    // Create a connection to the Stack Manager
                    s_RdpPlugIn.m_StackManagerProxy = new StackManager.StackManagerClient(
                        new NetTcpBinding(SecurityMode.None),
                        new EndpointAddress(stackManagerAddress));
                    Log.TraceMsg("RdpPlugIn - m_StackManagerProxy = {0}", s_RdpPlugIn.m_StackManagerProxy);

                    // Prepare to listen for calls from the ICA Virtual Channel
                    // Note: see <client>.config for service and endpoint definitions
                    s_RdpPlugIn.m_rdpProtocolService = new ServiceHost(s_RdpPlugIn);
                    // The endpoint uses no transport security. Close is capped at 2 s, and open
                    // and send at 20 s each.
                    NetTcpBinding endpointBinding = new NetTcpBinding(SecurityMode.None);
                    endpointBinding.CloseTimeout = new TimeSpan(0, 0, 2);
                    endpointBinding.OpenTimeout = new TimeSpan(0, 0, 20);
                    endpointBinding.SendTimeout = new TimeSpan(0, 0, 20);
                    // An unlimited receive timeout keeps an idle incoming connection from being
                    // dropped for inactivity.
                    endpointBinding.ReceiveTimeout = TimeSpan.MaxValue;

                    // AddServiceEndpoint
                    s_RdpPlugIn.m_rdpProtocolService.AddServiceEndpoint(typeof(IProtocolStack), endpointBinding, thisProtocolsAddress);
                    // From this point the Stack Manager can call IProtocolStack methods, although
                    // the registry key below is not open yet.
                    s_RdpPlugIn.m_rdpProtocolService.Open();

                    // Finish up initialization
                    s_RdpPlugIn.m_StackState = 0;
                    s_Registry = new Win32Registry();                    
                    string xpVistaRdpRegistryKey;
                    if (s_RdpPlugIn.m_OsVersion.Major <= XpVersion)
                    {
                        xpVistaRdpRegistryKey = XpRdpRegistryKey;
                    }
                    else
                    {
                        xpVistaRdpRegistryKey = VistaRdpRegistryKey;
                    }
                    // The second argument opens the key writable, which SetRdpListeningStatus
                    // needs.
                    s_RdpPlugIn.m_rdpRegistryEntry = s_Registry.LocalMachine.OpenSubkey(xpVistaRdpRegistryKey, true);
                    s_RdpPlugIn.m_CurrentSessionId = 0.ToString();
                    s_RdpPlugIn.m_IsLicensed = false;
                    Log.TraceMsg("RdpPlugIn - m_RdpProtocolService = {0}", s_RdpPlugIn.m_rdpProtocolService);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("RdpPlugIn ProtocolStart Exception {0}", e);
                    // Aborting rather than closing releases the host at once. The exception is
                    // then rethrown with its stack intact, and s_RdpPlugIn still refers to the
                    // partly built instance.
                    if (s_RdpPlugIn.m_rdpProtocolService != null)
                    {
                        s_RdpPlugIn.m_rdpProtocolService.Abort();
                    }
                    throw;
                }
                success = true;
            }

            Log.TraceEntryExit("RdpPlugIn - ProtocolMain - exit {0}", success);
            return success;
        }
        #endregion

        #region Nested Types

        /// <summary>
        /// Handles Pica <code>IStackControlCallback</code> and <code>IStackControl</code> conversations.
        /// </summary>
        private class RdpStackConnection : IDuplexStackConnection<IStackControl, IStackControlCallback>, IDisposable
        {
            #region Fields

            /// <summary>
            /// Name of a client endpoint in the application configuration; DuplexChannelFactory
            /// reads the address and binding from there.
            /// </summary>
            private const string NetPipeEndpointConfigurationName = "NetPipeRDPPicaSvc";

            private IStackControl _rdpProxy;
            private IStackControlCallback _callback;
            /// <summary>
            /// Milliseconds to wait after a failed connect attempt before the next one.
            /// </summary>
            private int _reconnectionInterval;
            private IClientChannel _wcfChannel;
            private DuplexChannelFactory<IStackControl> _channelFactory;
            /// <summary>
            /// Runs AttemptReconnection. Created by Open and cleared by Close after it has been
            /// joined.
            /// </summary>
            private Thread _attemptReconnectionThread;
            /// <summary>
            /// Auto-reset, so each Set wakes one wait. A signal given while the thread is not
            /// waiting stays set and makes its next wait return at once.
            /// </summary>
            private AutoResetEvent _reconnectionEvent;
            /// <summary>
            /// Guards _hasSuccessfullyConnected between the reconnection thread and the WCF Closed
            /// handler.
            /// </summary>
            private object _connectedStateSyncObject;
            private bool _isTerminating;
            /// <summary>
            /// True between a successful Open of the channel and its close, abort or fault.
            /// </summary>
            private bool _hasSuccessfullyConnected;
            #endregion

            /// <summary>
            /// Initializes a new instance of the <code>RdpStackConnection</code> class.
            /// </summary>
            /// <param name="reconnectionInterval">Interval in milliseconds to sleep between attempts to reconnect.</param>
            /// <param name="callbackInstance">Handler for asynchronous callbacks from the ICA pica process.</param>
            public RdpStackConnection(
                int reconnectionInterval,
                IStackControlCallback callbackInstance)
            {
                // Only stores settings; no thread or channel exists until Open is called.
                _reconnectionInterval = reconnectionInterval;
                _callback = callbackInstance;
                _connectedStateSyncObject = new Object();
                _reconnectionEvent = new AutoResetEvent(false);
            }

            #region Public Members

            /// <summary>
            /// Provide access to the wrapped proxy object.
            /// </summary>
            public IStackControl Proxy
            {
                get
                {
                    // Null until the first attempt creates a channel. After a failure it can refer
                    // to a channel that is not open.
                    return _rdpProxy;
                }
            }

            /// <summary>
            /// Initiates the connection.
            /// </summary>
            public void Open()
            {
                // Resets both flags and starts the thread, then returns without waiting for a
                // connection.
                _isTerminating = false;
                _hasSuccessfullyConnected = false;

                _attemptReconnectionThread = new Thread(AttemptReconnection);
                _attemptReconnectionThread.Name = "RDP Reconnection Thread";
                _attemptReconnectionThread.Start();
            }

            /// <summary>
            /// Closes an open connection.
            /// </summary>
            public void Close()
            {
                // Set before the thread is woken, so the loop sees it and exits instead of
                // reconnecting.
                _isTerminating = true;

                if (_attemptReconnectionThread != null)
                {
                    // Wakes the thread from either its unlimited wait or its interval wait. Join
                    // then blocks until AttemptReconnection returns.
                    _reconnectionEvent.Set();
                    _attemptReconnectionThread.Join();
                    _attemptReconnectionThread = null;
                }

                // The channel and factory are closed only after the thread has stopped, so it
                // cannot create a new pair behind this call.
                CloseWcfChannel(_wcfChannel);
                CloseWcfChannel(_channelFactory);
            }

            /// <summary>
            /// Provides access to the underlying IStackControl GetCurrentUser method
            /// </summary>
            /// <returns>User retrieved from RDP stack call</returns>
            public User GetCurrentUser()
            {
                // Calls straight through to the proxy and throws if no channel has been created
                // yet.
                Log.TraceMsg("RdlPlugIn: GetCurrentUser");
                return _rdpProxy.GetCurrentUser();
            }

            #endregion

            #region Reconnection logic

            /// <summary>
            /// Safely closes the WCF channel
            /// </summary>
            /// <param name="wcfClient"></param>
            private void CloseWcfChannel(ICommunicationObject wcfClient)
            {
                // Tries a graceful Close and falls back to Abort on a timeout or communication
                // error; any other exception propagates. Either way the connected flag is cleared.
                if (wcfClient != null)
                {
                    try
                    {
                        try
                        {
                            wcfClient.Close();
                        }
                        catch (TimeoutException)
                        {
                            wcfClient.Abort();
                        }
                        catch (CommunicationException)
                        {
                            wcfClient.Abort();
                        }
                    }
                    finally
                    {
                        wcfClient = null;
                        _hasSuccessfullyConnected = false;
                    }
                }
            }

            /// <summary>
            ///  Attempt to re-open the WCF channel from now until connected.
            /// </summary>
            /// <param name="state"><code>null</code>.</param>
            private void AttemptReconnection(Object state)
            {
                // Each pass holds the lock while it builds and opens a channel. On success it
                // releases the lock and waits until Closed or Close signals. On failure it
                // releases the lock and waits one interval before retrying.
                while (!_isTerminating)
                {
                    // Entered by hand, not with lock, because the success path must release the
                    // lock before its unlimited wait while the finally block handles the other
                    // paths.
                    Monitor.Enter(_connectedStateSyncObject);
                    bool releaseLock = false;
                    try
                    {
                        try
                        {
                            if (!_hasSuccessfullyConnected)
                            {
                                Log.TraceMsg("RdlPlugIn: Attempting to reconnect to RDP");

                                // If our previous attempt opened a communication channel close that channel
                                // before handling the exception.
                                CloseWcfChannel(_wcfChannel);
                                // The Closed handler raised by closing the old channel takes this
                                // same lock on this thread. Monitor is reentrant, so this does not
                                // deadlock, and the flag is false here, so the handler does not
                                // signal.
                                CloseWcfChannel(_channelFactory);

                                // The factory takes the callback instance, so PicaSvc callbacks
                                // are delivered to RdpPlugIn.
                                DuplexChannelFactory<IStackControl> channelFactory = new DuplexChannelFactory<IStackControl>(_callback, NetPipeEndpointConfigurationName);
                                _channelFactory = channelFactory;
                                // Allows the service to impersonate this process's Windows
                                // identity.
                                channelFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                                _rdpProxy = channelFactory.CreateChannel();

                                // Get underlying WCF channel to add event handlers
                                _wcfChannel = _rdpProxy as IClientChannel;

                                // WcfChannelOpened reads _rdpProxy, which was assigned just above.
                                // It runs once Open has returned: Mono raises Opened before the
                                // duplex channel reads replies, so its call would time out there.
                                _wcfChannel.Faulted += WcfChannelFaulted;
                                _wcfChannel.Closed += WcfChannelClosed;

                                // Open blocks until the channel is up or throws; a throw skips to
                                // the catch, leaving the flag false.
                                _wcfChannel.Open();
                                // Pushes the PicaSvc's current state to RdpPlugIn right after
                                // connecting, so the Stack Manager learns it without waiting for a
                                // change.
                                WcfChannelOpened(_wcfChannel, EventArgs.Empty);

                                // Set while the lock is still held, so a Closed handler waiting on
                                // the lock sees true and signals a reconnect.
                                _hasSuccessfullyConnected = true;
                                // release the lock.
                                Monitor.Exit(_connectedStateSyncObject);
                                releaseLock = true;
                                // Blocks with no timeout; only WcfChannelClosed, Close or a
                                // leftover signal ends the wait and starts the next pass.
                                _reconnectionEvent.WaitOne();
                            }
                            else
                            {
                                // Reached only if the flag is already true on entry; the finally
                                // block then waits one interval before looping again.
                                Log.TraceMsg("RdlPlugIn: Error m_hasSuccessfullyConnected is true before we are trying to make a connection");
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure, including Open timing out or the state push failing, is
                            // only logged; the finally block schedules the retry.
                            Log.TraceMsg("RdlPlugIn: Error occured while trying to connect to PicaSvc {0}", e);
                        }
                    }
                    finally
                    {
                        if (!releaseLock)
                        {
                            // On the failure path the lock is released before waiting, so the
                            // Closed handler can take it during the interval.
                            Monitor.Exit(_connectedStateSyncObject);
                            // Wait until we are going to make another connection.
                            _reconnectionEvent.WaitOne(_reconnectionInterval);
                        }
                    }
                }
            }
            #endregion
            
            #region WCF event handlers

            /// <summary>
            /// Invoke the close event
            /// </summary>
            /// <param name="sender">WCF channel.</param>
            /// <param name="e">Empty arguments.</param>
            protected void WcfChannelClosed(Object sender, EventArgs e)
            {
                // Reports Offline first, for any close, including closes made by Close and by
                // AttemptReconnection.
                Log.TraceMsg("RdlPlugIn: PicaSvc WCF Connection Closed. Scheduled next reconnection attempt");
                _callback.NotifyNewState(IcaStackStateEnum.Offline);

                lock (_connectedStateSyncObject)
                {
                    // Signals the thread only if this channel counted as connected. Closes raised
                    // by CloseWcfChannel inside AttemptReconnection find it false and do nothing.
                    if (_hasSuccessfullyConnected)
                    {
                        _hasSuccessfullyConnected = false;
                        _reconnectionEvent.Set();
                    }
                }
            }


            /// <summary>
            /// Cleanly close unexpectedly faulted channel
            /// </summary>
            /// <param name="sender">WCF channel.</param>
            /// <param name="e">Empty arguments.</param>
            protected void WcfChannelFaulted(Object sender, EventArgs e)
            {
                // Abort moves the channel to Closed and raises Closed, so the handler above
                // reports Offline and triggers reconnection.
                Log.TraceMsg("RdlPlugIn: PicaSvc WCF Connection Faulted");
                _wcfChannel.Abort();
            }

            /// <summary>
            /// Invoke the open event.
            /// </summary>
            /// <param name="sender">WCF channel.</param>
            /// <param name="e">Empty arguments.</param>
            protected void WcfChannelOpened(Object sender, EventArgs e)
            {
                Log.TraceMsg("RdlPlugIn: PicaSvc WCF Connection Opened");
                // Requires _rdpProxy to be the channel just opened, which AttemptReconnection
                // guarantees by calling this right after Open.
                IcaStackStateEnum currentState = _rdpProxy.GetCurrentStackState();
                _callback.NotifyNewState(currentState);
            }

            #endregion
            
            #region IDisposable Members

            /// <summary>
            /// Destructor.
            /// </summary>
            ~RdpStackConnection()
            {
                // Nothing is released here, because all cleanup is under disposing.
                Dispose(false);
            }

            /// <summary>
            /// Dispose unmanaged resources.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Dispose managed and unmanaged resources.
            /// </summary>
            /// <param name="disposing">Called from Dispose.</param>
            /// <remarks>
            /// Called with disposing set to true: Free managed and unmanaged resources.
            /// Called with disposing set to false: Free unmanagd resources only.
            /// </remarks>
            protected virtual void Dispose(bool disposing)
            {
                // Close stops and joins the thread before the event is closed, so the thread never
                // waits on a closed handle.
                if (disposing)
                {
                    Close();

                    if (_reconnectionEvent != null)
                    {
                        // Set to null after closing so a repeated Dispose skips it.
                        _reconnectionEvent.Close();
                        _reconnectionEvent = null;
                    }
                }
            }

            #endregion
        }

        #endregion
    }
}
