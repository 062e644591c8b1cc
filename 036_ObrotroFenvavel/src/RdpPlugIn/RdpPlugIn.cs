/*
 * Hosts the RDP protocol stack as a single WCF service instance that a stack manager drives over
 * named pipes, and relays RDP session events back to that manager. ProtocolStart builds the one
 * instance, opens its service endpoint, creates a stack-manager client, and reads the Terminal
 * Server registry settings, the port and the local addresses it later reports. Initialize then
 * starts an embedded duplex connection whose background thread keeps reconnecting to the local
 * stack-control service, with this instance as its callback target. Calls such as
 * PrepareForConnection, Disconnect and LogOff go out through that connection's proxy, while
 * callbacks like NotifyNewState and PresentPrelogonData come in and are forwarded to the stack
 * manager. Failures reach WCF callers as FaultException<ProtocolStackFault> built by one helper.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Globalization;
using System.Net;
using System.Security.Principal;
using System.Collections.Generic;

using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.StackCommon;
using Obrotro.Portica.Sdk;
using Obrotro.Fenvavel.ProtocolStack;

namespace Obrotro.Fenvavel.RdpPlugIn
{
    /// <summary>
    /// A single instance serves every WCF call, which ServiceHost requires when it is handed an
    /// existing object as in ProtocolStart; the same object is the callback target of the duplex
    /// connection, and reentrant callback concurrency lets those callbacks be dispatched to it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single), CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class RdpPlugIn : IStackControlCallback, IProtocolStack, IDisposable
	{
        #region static methods, constants and Singleton management
		/// <summary>
		/// Milliseconds the reconnection thread waits between failed attempts to reach the
		/// stack-control service; passed to RdpStackConnection in Initialize.
		/// </summary>
		private const int ReconnectionInterval = 10000;
		/// <summary>
		/// Used when the RDP-Tcp registry key has no PortNumber value.
		/// </summary>
		private const int RdpPortDefault = 3389;
		/// <summary>
		/// Compared with the OS major version in ProtocolStart to choose which Terminal Server key
		/// to open.
		/// </summary>
		private const int XpVersion = 5; // Windows 5.1, 5.2 (XP, Server 2003)

		/// <summary>
		/// GetRdpListeningStatus returns the fDenyTSConnections value, so 0, meaning connections
		/// are not denied, is treated as listening.
		/// </summary>
		private const int RdpListening = 0;
        public const string CommsStackId = "RDP";
		private const string StackVersion = "1.0";

        /// <summary>
        /// Read only by RdpPortNumbers, to find the configured listening port.
        /// </summary>
        private const string RdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
		private const string XpRdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server";
		private const string VistaRdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server";

		private const string RdpPortValueName = "PortNumber";
		private const string RdpDenyConnection = "fDenyTSConnections";

        private const string ExceptionTypeUnknown = "UNKNOWN";

        /// <summary>
        /// The one live instance; ProtocolStart replaces it, and clears it again if startup throws.
        /// </summary>
        private static RdpPlugIn s_rdpPlugIn = null;
        /// <summary>
        /// Shared by ProtocolStart and RdpPortNumbers, and disposed together with the instance.
        /// </summary>
        private static Win32Registry s_registry = null;

        /// <summary>
        /// Call when starting a stack: activates the singleton and hooks 
        /// up a service instance.
        /// </summary>
        /// <param name="stackManagerAddress"></param>
        /// <param name="thisProtocolsAddress"></param>
        /// <returns></returns>
        public static bool ProtocolStart(string stackManagerAddress, string thisProtocolsAddress)
        {
            // Stays false when either address is null or empty, so the caller can tell that
            // nothing was started.
            bool success = false;
            Log.TraceEntryExit("RdpPlugIn - ProtocolMain - entry");
            
            // A second start tears down the previous instance first, so at most one service host
            // is open at a time.
            if (s_rdpPlugIn != null)
            {
                s_rdpPlugIn.Dispose();
                s_rdpPlugIn = null;
            }

            if (s_rdpPlugIn == null && !String.IsNullOrEmpty(thisProtocolsAddress) && !String.IsNullOrEmpty(stackManagerAddress))
            {
                Log.TraceMsg("RdpPlugIn - thisProtocolsAddress = {0}, stackManagerAddress = {1}", thisProtocolsAddress, stackManagerAddress);

                try
                {
                    // The stack-manager client uses a default named-pipe binding, while the
                    // incoming service endpoint below gets its own timeouts.
                    s_rdpPlugIn = new RdpPlugIn();
                    
                    //Instantiate a WCF proxy for the stackManager
                    s_rdpPlugIn.m_stackManagerProxy = new obrotro.fenvavel.stackmanager.StackManagerClient(new NetNamedPipeBinding(), new EndpointAddress(stackManagerAddress));
                    Log.TraceMsg("RdpPlugIn - m_StackManagerProxy = {0}", s_rdpPlugIn.m_stackManagerProxy);

                    // Hosting an existing object rather than a type is what the single-instance
                    // service behavior on the class permits.
                    s_rdpPlugIn.m_rdpProtocolService = new ServiceHost(s_rdpPlugIn);

                    // open the rdp service with a wcf endpoint
                    // binding is not important but timeouts must be increased from default (1min) due to some rdp server calls 
                    // taking up to 5 mins to return
                    NetNamedPipeBinding binding = new NetNamedPipeBinding();
                    binding.CloseTimeout = new TimeSpan(0, 0, 2);
                    binding.OpenTimeout = new TimeSpan(0, 0, 20);
                    binding.SendTimeout = new TimeSpan(0, 0, 20);
                    // An unbounded receive timeout keeps the idle incoming channel from being
                    // closed while no calls arrive; close, open and send are limited to 2, 20 and
                    // 20 seconds.
                    binding.ReceiveTimeout = TimeSpan.MaxValue;
                    s_rdpPlugIn.m_rdpProtocolService.AddServiceEndpoint(typeof(IProtocolStack), binding, thisProtocolsAddress);
                    
                    // A failure to open the endpoint throws into the catch below, which aborts the
                    // host.
                    s_rdpPlugIn.m_rdpProtocolService.Open();
                    
                    // Not reported: GetStackState returns m_currentStackState, set by NotifyNewState.
                    s_rdpPlugIn.m_stackState = (int)IcaStackStateEnum.ICASTACK_EVENT_NONE;

                    s_registry = new Win32Registry();

                    string hklmRegistryKey;
                    // Major version 5 or lower selects XpRdpRegistryKey, anything newer
                    // VistaRdpRegistryKey; the opened key is later read by GetRdpListeningStatus
                    // and written by SetRdpListeningStatus.
                    if (s_rdpPlugIn.m_osVersion.Major <= XpVersion)
                    {
                        hklmRegistryKey = XpRdpRegistryKey;
                    }
                    else
                    {
                        hklmRegistryKey = VistaRdpRegistryKey;
                    }
                    s_rdpPlugIn.m_rdpRegistryEntry = s_registry.LocalMachine.OpenSubkey(hklmRegistryKey, true);

                    // Port and address lists are read once here and reused by every
                    // PrepareForConnection call, so registry or network changes made later are not
                    // seen until the next start.
                    s_rdpPlugIn.m_rdpPortList = RdpPortNumbers();
                    s_rdpPlugIn.m_rdpIpAddresses = BuildRdpIPAddressList();

                    // The RDM Plugin is always associated with session 0.
                    s_rdpPlugIn.m_currentSessionId = "0";

                    Log.TraceMsg("RdpPlugIn - m_RdpProtocolService = {0}", s_rdpPlugIn.m_rdpProtocolService);
                }
                catch (Exception e)
                {
                    // On any startup failure the half-built host is aborted, the singleton cleared
                    // and the exception rethrown, so callers see the error rather than a false
                    // result.
                    Log.TraceMsg("RdpPlugIn ProtocolStart Exception {0}", e);
                    if (s_rdpPlugIn.m_rdpProtocolService != null)
                    {
                        s_rdpPlugIn.m_rdpProtocolService.Abort();
                    }
                    s_rdpPlugIn = null;
                    throw;
                }
                success = true;
            }
            Log.TraceEntryExit("RdpPlugIn - ProtocolMain - exit {0}", success);
            return success;
        }
        #endregion
        /// <summary>
        /// Last stack state string reported to the stack manager by NotifyNewState; returned by
        /// GetStackState.
        /// </summary>
        private string m_currentStackState = "Unknown";
        /// <summary>
        /// Sent with every stack-manager call and replaced by the id that SessionStateChanged
        /// returns.
        /// </summary>
        private string m_currentSessionId = "0";

        private readonly Version m_osVersion = Environment.OSVersion.Version;

        private string m_clientHardwareId = null;
        private ServiceHost m_rdpProtocolService;
        private obrotro.fenvavel.stackmanager.StackManagerClient m_stackManagerProxy;
        /// <summary>
        /// Set when NotifyNewState maps a state to "Disconnected" and reset for any other state;
        /// Dispose sets it before closing it.
        /// </summary>
        private System.Threading.ManualResetEvent m_disconnectedEvent;
        private int m_stackState;
        private string m_protocolStackToken;
        private string m_localConnectionToken;
        /// <summary>
        /// Domain and user from the last ticketed logon in PresentPrelogonData, compared in
        /// NotifyNewState to recognise a reported user change that is really the expected user.
        /// </summary>
        private retainedUserInfo m_userInfo;
        private int[] m_rdpPortList;
        private List<string> m_rdpIpAddresses;
        private IRegistryKey m_rdpRegistryEntry;
        /// <summary>
        /// Created in Initialize; its Proxy carries every outgoing stack-control call, and stays
        /// null until the background thread has built a first channel.
        /// </summary>
        private IDuplexStackConnection<IStackControl, IStackControlCallback> m_rdpConnection;

        // Singleton; so nothing absurd like accidentally calling the ctor without
        // a host thread can happen.
        private RdpPlugIn ()
        {
        }
        
        /// <summary>
        /// The token is only logged; listening is switched off through the stack-control proxy, and
        /// any failure comes back as the FaultException thrown by SetListening.
        /// </summary>
        public void CancelPrepareForConnection( string token )
		{
			Log.TraceEntryExit( "RdpPlugIn - CancelPrepareForConnection - entry, {0}", token );
			
            SetListening( false );

			Log.TraceEntryExit( "RdpPlugIn - CancelPrepareForConnection - exit" );
		}

		public void Detach( string session, TimeSpan timeout )
		{
			Log.TraceEntryExit( "RdpPlugIn - Detach - entry, {0}, {1}", session, timeout );
			
			// For now, detach will have no distinction from disconnect, but we don't know 
			// what the future will hold - so we have both methods.
			Disconnect( session, timeout );

			Log.TraceEntryExit( "RdpPlugIn - Detach - exit" );
		}

		/// <summary>
		/// The session and timeout arguments are only logged; the target is whatever RDP session
		/// TSManager.FindRdpSession returns, and a negative id means there is none.
		/// </summary>
		public void Disconnect( string session, TimeSpan timeout )
		{
			Log.TraceEntryExit( "RdpPlugIn - Disconnect - entry, {0}, {1}", session, timeout );

			int sessionID = GetActualSessionId();
			ProtocolStackFault fault = null;

			if( sessionID >= 0 )
			{
				try
				{
					// A timeout and any other exception differ only in the fault message; both,
					// like the no-session case, end in one FaultException thrown after the checks.
					m_rdpConnection.Proxy.DisconnectIcaUser();
				}
				catch( TimeoutException TE )
				{
					fault = FillInRdpProtocolStackFault( "RdpPlugIn Disconnect - Timeout", TE.Message, TE );
				}
				catch( Exception EX )
				{
					fault = FillInRdpProtocolStackFault( "Error RdpPlugIn Disconnect failed", EX.Message, EX );
				}
			}
			else
			{
				fault = FillInRdpProtocolStackFault( "RdpPlugIn No Session: Disconnect failed", string.Empty, null );
			}

			if( fault != null )
			{
				throw new FaultException<ProtocolStackFault>( fault );
			}

			Log.TraceEntryExit( "RdpPlugIn - Disconnect - exit" );
		}

		public string GetStackName()
		{
			Log.TraceEntryExit( "RdpPlugIn - GetStackName - entry - exit {0}", CommsStackId );
			return CommsStackId;
		}

		public string GetStackState()
		{
			Log.TraceEntryExit( "RdpPlugIn - GetStackState- entry - exit {0}", m_currentStackState );
			return m_currentStackState;
		}

		public string GetStackVersion()
		{
			Log.TraceEntryExit( "RdpPlugIn - GetStackVersion - entry - exit {0}", StackVersion );
			return StackVersion;
		}

		/// <summary>
		/// Asks TSManager on every call with nothing cached; Disconnect, SendMessage and
		/// GetSessionMonitoringInfo treat a negative result as no session.
		/// </summary>
		public int GetActualSessionId()
		{
			int sessionId = TSManager.FindRdpSession();
 			Log.TraceEntryExit( "RdpPlugIn - GetActualSessionId - entry - exit {0}", sessionId );
			return sessionId;
		}

		public void Initialize( string protocolStackToken )
		{
			// The token kept here identifies this stack in every later stack-manager call made by
			// the callbacks.
			Log.TraceEntryExit( "RdpPlugIn - Initialize - entry, {0}", protocolStackToken );
			
			// Send the service host reference to the connection.
			// This is for protocol callbacks.
			m_protocolStackToken = protocolStackToken;

			try
			{
				// Starts with empty names so NotifyNewState has something to compare against
				// before any ticketed logon.
				m_userInfo = new retainedUserInfo( string.Empty, string.Empty );

				// The connection's thread starts on Open and may reach NotifyNewState through the
				// Opened event, which uses m_disconnectedEvent, so the event is created before
				// Open is called.
				m_rdpConnection = new RdpStackConnection( ReconnectionInterval, this );
				m_disconnectedEvent = new System.Threading.ManualResetEvent( false );
				m_rdpConnection.Open();
			}
			catch( Exception ex )
			{
				throw new FaultException<ProtocolStackFault>( FillInRdpProtocolStackFault( "Initialize failed", ex.Message, ex ) );
			}

			Log.TraceEntryExit( "RdpPlugIn - Initialize - exit" );
		}

		public void LogOff( string session, TimeSpan timeout )
		{
			// As with Disconnect, session and timeout are only logged; the logoff goes to the
			// stack-control proxy, and timeouts and other errors become a FaultException with
			// different messages.
			Log.TraceEntryExit( "RdpPlugIn - LogOff - entry, {0}, {1}", session, timeout );

			ProtocolStackFault fault = null;

			try
			{
				m_rdpConnection.Proxy.LogoffUser();
			}
			catch( TimeoutException TE )
			{
				fault = FillInRdpProtocolStackFault( "RdpPlugIn LogoffUser - Timeout", TE.Message, TE );
			}
			catch( Exception EX )
			{
				fault = FillInRdpProtocolStackFault( "Error RdpPlugIn Logoff failed", EX.Message, EX );
			}

			if( fault != null )
			{
				throw new FaultException<ProtocolStackFault>( fault );
			}

			Log.TraceEntryExit( "RdpPlugIn - LogOff - exit" );
		}

		public void NotifyDetectedLogOff( int sessionId )
		{
			// Only traces the call; a detected logoff causes no further action here.
			Log.TraceEntryExit( "RdpPlugIn - NotifyDetectedLogOff - entry, {0}", sessionId );
		}

		public ProtocolConnectionDetails PrepareForConnection( string launchToken, TimeSpan timeout )
		{
			// Succeeds only when fDenyTSConnections reads 0: it turns listening on, then returns
			// one IP entry per local address, each sharing the same one-element port array, plus a
			// new GUID token.
			Log.TraceEntryExit( "RdpPlugIn - PrepareForConnection - entry, {0}", timeout );
			ProtocolConnectionDetails conn = new ProtocolConnectionDetails();
			List<ProtocolIPPortDetails> ipDetailsList = new List<ProtocolIPPortDetails>();

			FaultException<ProtocolStackFault> fault = null;
			try
			{
                int state = GetRdpListeningStatus();
				// For example, a registry value of 1 means connections are denied, so the fault
				// below is built and thrown with no call to SetListening.
				if( state == RdpListening )
				{
					SetListening( true );

					foreach( string ipentry in m_rdpIpAddresses )
					{
						ProtocolIPPortDetails ipDetails = new ProtocolIPPortDetails();
						ipDetails.IPAddress = ipentry;
						ipDetails.IPAddressType = "DottedQuad";
						ipDetails.Ports = m_rdpPortList;
						ipDetailsList.Add( ipDetails );
					}

					conn.IPDetails = ipDetailsList.ToArray();												
					// A fresh token is made on each call and only the latest is kept in
					// m_localConnectionToken.
					m_localConnectionToken = System.Guid.NewGuid().ToString();
					conn.Token = m_localConnectionToken;
				}
				else
				{
					fault = new FaultException<ProtocolStackFault>( 
						FillInRdpProtocolStackFault( @"PrepareForConnection failed: RDP not listening.", @"", null ) );
				}
			}
			catch( Exception ex )
			{
				// A FaultException thrown by SetListening is also caught here and wrapped again
				// under the PrepareForConnection message, while the not-listening fault above is
				// only assigned and so is thrown unchanged.
				fault = new FaultException<ProtocolStackFault>( FillInRdpProtocolStackFault( "PrepareForConnection failed", ex.Message, ex ) );
			}
			if( fault != null )
			{
				throw fault;
			}

			Log.TraceEntryExit( "RdpPlugIn - PrepareForConnection - exit" );
			return conn;
		}
        
        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
		{
			Log.TraceEntryExit( "RdpPlugIn - SendMessage - entry, {0}, {1}, {2}, {3} ", session, title, text, style, timeout );

			int sessionId = GetActualSessionId();
			if( sessionId >= 0 )
			{
				ProtocolStackFault fault = null;
				try
				{
                    int error;
                    bool success;
					// TimeSpan.MaxValue maps to 0 seconds; other timeouts are truncated to whole
					// seconds, so 90.7 seconds becomes 90.
					int timeoutSeconds = (timeout == TimeSpan.MaxValue) ? 0 : (int)timeout.TotalSeconds;
					success = TSManager.SendMessage( sessionId, title, text, timeoutSeconds, out error );
					if( ! success )
					{
						// A false return puts TSManager's error code in the reason text and passes
						// no exception, so the fault records UNKNOWN as its type.
						fault = FillInRdpProtocolStackFault( "SendMessage failed", "TSManager.SendMessage error = " + error.ToString(), null );
					}
				}
				catch( Exception ex )
				{
					fault = FillInRdpProtocolStackFault( "SendMessage failed", ex.Message, ex );
				}

				if( fault != null )
				{
					throw new FaultException<ProtocolStackFault>( fault );
				}
			}
			else
			{
				throw new FaultException<ProtocolStackFault>( FillInRdpProtocolStackFault( "No RDP Session: SendMessage failed", string.Empty, null ) );
			}

			Log.TraceEntryExit( "RdpPlugIn - SendMessage - exit" );
		}

		public void Uninitialize()
		{
			// Stops the reconnection thread and closes the channel through Close, then drops the
			// connection; the disconnected event and the service host remain until Dispose.
			Log.TraceEntryExit( "RdpPlugIn - Uninitialize - entry" );

			try
			{
                if (m_rdpConnection != null)
                {
                   m_rdpConnection.Close();
				   m_rdpConnection = null;
                }
			}
			catch( Exception ex )
			{
				throw new System.ServiceModel.FaultException<ProtocolStackFault>( FillInRdpProtocolStackFault( "Uninitialize failed", ex.Message, ex ) );
			}
			Log.TraceEntryExit( "RdpPlugIn - Uninitialize - exit" );
		}

		public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo( string session )
		{
			Log.TraceEntryExit( "RdpPlugIn - GetSessionMonitoringInfo - entry" );
			List<MonitorInfoKeyValuePair> kvpList = new List<MonitorInfoKeyValuePair>();

            // Get session number. It's possible that RDP hasn't started yet, so delay with retries until its available.
            int tentatives = 0;
            int sessionNumber = -1;
            // Calls up to five times while the id is exactly -1 and sleeps one second after every
            // call, even a successful one; a first answer of 2 therefore still costs about one
            // second, and five misses cost about five.
            while (tentatives++ < 5 && sessionNumber == -1)
            {
                sessionNumber = GetActualSessionId();
                System.Threading.Thread.Sleep(1000);
            }

			Log.TraceMsg( "RdpPlugIn - GetSessionMonitoringInfo session number = {0}", sessionNumber );

			// Get the client address and name from the terminal services manager by asking for the session number.
			// Without a session, default values are sent.
			int error;
			if( sessionNumber >= 0 )
			{
				kvpList.Add( CreateMonitorInfoKeyValuePair( "Client.Address", TSManager.GetClientIpAddress( sessionNumber, out error ) ) );
				kvpList.Add( CreateMonitorInfoKeyValuePair( "Client.Name", TSManager.GetClientName( sessionNumber, out error ) ) );
			}
			else
			{
				kvpList.Add( CreateMonitorInfoKeyValuePair( "Client.Address", @"0.0.0.0" ) );
				kvpList.Add( CreateMonitorInfoKeyValuePair( "Client.Name", CommsStackId ) );
            }

			// set some non-information values
			kvpList.Add( CreateMonitorInfoKeyValuePair( "Client.HardwareId", "0" ) );
			// These four keys are always sent with the value 0, so the returned array always holds
			// six entries.
			kvpList.Add( CreateMonitorInfoKeyValuePair( "Display.VerticalResolution", "0" ) );
			kvpList.Add( CreateMonitorInfoKeyValuePair( "Display.HorizontalResolution", "0" ) );
			kvpList.Add( CreateMonitorInfoKeyValuePair( "Connection.EncryptionLevel", "0" ) );

			Log.TraceEntryExit( "RdpPlugIn - GetSessionMonitoringInfo - exit" );
			return kvpList.ToArray();
		}

		private static MonitorInfoKeyValuePair CreateMonitorInfoKeyValuePair( string key, string value )
		{
			MonitorInfoKeyValuePair kvp = new MonitorInfoKeyValuePair();
			kvp.Key = key;
			kvp.Value = value;
			return kvp;
		}

		private void SetListening( bool isListen )
		{
			// Throws a FaultException when the proxy call returns false, times out or throws, so
			// callers only need to handle the exception case.
			ProtocolStackFault fault = null;
			try
			{
				if( !m_rdpConnection.Proxy.SetListening( isListen ) )
				{	
					fault = FillInRdpProtocolStackFault( @"RdpPlugIn SetListening to " + isListen.ToString() + " has failed", @"", null );
				}
			}
			catch ( TimeoutException toex)
			{
                fault = FillInRdpProtocolStackFault(@"RdpPlugIn SetListening to" + isListen.ToString() + " - Timeout", toex.Message, toex);
			}
			catch( Exception ex )
			{
				fault = FillInRdpProtocolStackFault( @"Error RdpPlugIn SetListening to" + isListen.ToString(), ex.Message, ex );
			}
			if( fault != null )
			{
				throw new System.ServiceModel.FaultException<ProtocolStackFault>( fault );
			}
		}

		private int GetRdpListeningStatus()
		{
			Log.TraceEntryExit( "GetRdpPlugIn - entry" );
			int rdpSetting = 0;
            // A missing value yields the default 0, and a value that is not an int yields null
            // from the as-cast, which is also returned as 0, that is, as listening.
            int? setting = m_rdpRegistryEntry.GetValue(RdpDenyConnection, 0) as int?;
            if (setting != null)
            {
                rdpSetting = setting.Value;
            }

			Log.TraceEntryExit( "GetRdpPlugIn - exit rdpSetting = {0}", rdpSetting );
			return rdpSetting;
		}

		private void SetRdpListeningStatus( int newRdpState )
		{
			Log.TraceEntryExit( "SetRdpPlugIn - entry, new status =  {0}", newRdpState );
			
			// Writes the deny flag directly; as GetRdpListeningStatus reads it, 0 here means RDP
			// connections are accepted.
			m_rdpRegistryEntry.SetValue( RdpDenyConnection, newRdpState );
			
            Log.TraceEntryExit( "SetRdpPlugIn - exit" );
		}

		private static int[] RdpPortNumbers()
		{
			Log.TraceEntryExit( "RdpPortNumbers - Get RdpPortNumbers - entry" );
            // Only one port is ever reported: the PortNumber value under RDP-Tcp, or 3389 when it
            // is absent.
            int[] returnList = new int[1];

            int port = RdpPortDefault;
            using( IRegistryKey regentrykey = s_registry.LocalMachine.OpenSubkey( RdpRegistryKey ) )
            {
                // The value is cast straight to int, so a stored value of another type throws into
                // ProtocolStart's catch.
                port = (int)regentrykey.GetValue( RdpPortValueName, RdpPortDefault );
            }
            returnList[ 0 ] = port;
            
            Log.TraceEntryExit( "RdpPortNumbers - Get RdpPortNumbers - exit RdpPortNumber = {0}", port );
			return returnList;
		}

		private static List<string> BuildRdpIPAddressList()
		{
			Log.TraceEntryExit( "RdpPlugIn - GetIcaIPAddresses - entry" );
			List<string> ipAddressList = new List<string>();
			// An empty host name asks Dns for the local machine, so the list holds this host's
			// addresses in the order DNS returns them; PresentPrelogonData uses the first one.
			IPHostEntry he = Dns.GetHostEntry( string.Empty );
			foreach( IPAddress addr in he.AddressList )
			{
				ipAddressList.Add( addr.ToString() );
			}
			Log.TraceEntryExit( "RdpPlugIn - GetIcaIPAddresses - exit" );
			return ipAddressList;
		}

		private static ProtocolStackFault FillInRdpProtocolStackFault( string message, string reason, Exception ex )
		{
			// Fills the fault sent to WCF callers: the exception's full type name, or UNKNOWN when
			// none is given, as in the not-listening and SendMessage-return cases.
			ProtocolStackFault fault = new ProtocolStackFault();

			fault.Message = message;
			fault.Reason = reason;
			if( ex != null )
			{
				fault.ExceptionType = ex.GetType().ToString();
			}
			else
			{
				fault.ExceptionType = ExceptionTypeUnknown;
			}

			Log.TraceMsg( "RdpPlugIn - {0}", ex );

			return fault;
		}

        #region IDisposable methods
		/// <summary>
		/// The finalizer passes false, and Dispose(bool) releases things only when true, so nothing
		/// is cleaned up from the finalizer.
		/// </summary>
		~RdpPlugIn ()
		{
			// Disposable object being destroyed without being disposed!
			// Only unmanaged cleanup may happen here.
			Dispose(false);
		}
		
		/// <summary>
		/// Usable by callers to dispose of the service and all outstanding
		/// remoting objects being managed for it.
		/// </summary>
		public void Dispose()
		{
			// Standard dispose dance.
			Dispose(true);
			System.GC.SuppressFinalize( this );
		}
		
		protected virtual void Dispose( bool disposing )
		{
			// The disconnected event is set before it is closed so any thread waiting on it is
			// released, and the connection is disposed last, which joins its reconnection thread.
			if( disposing )
			{
				// Manual dispose: clean up managed objects here.
                s_registry.Dispose();	// disposes the classes managed registry key

				m_rdpProtocolService.Close();
				m_rdpRegistryEntry.Close();

                if( m_disconnectedEvent != null )
				{
					m_disconnectedEvent.Set();
					m_disconnectedEvent.Close();
					m_disconnectedEvent = null;
				}

                if (m_rdpConnection != null)
                {
                    ((IDisposable)m_rdpConnection).Dispose();
                    m_rdpConnection = null;
                }
			}
        }
		#endregion
        #region IStackControlCallback implementation
        public void ServiceShutdown()
        {
            try
            {
                // Reports the stack as having no state, through the same path as any other
                // NotifyNewState call.
                NotifyNewState(IcaStackStateEnum.ICASTACK_EVENT_NONE);
            }
            catch (Exception e)
            {
                throw new System.ServiceModel.FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("ServiceShutdown failed", e.Message, e));
            }
        }

        public void NotifyNewState(IcaStackStateEnum state)
        {
            try
            {
                   Log.TraceEntryExit("RdpStackControl.NotifyNewState - entry with RDP State {0}", state);
                   // RDP may report that the user has changed (5) although the current RDP user is still the one
                   // set by PresentPrelogonData. In that case the state is reported as connected (6) instead and
                   // the retained user data is cleared.
                   if (state == IcaStackStateEnum.ICASTACK_EVENT_CONNECTED_USER_CHANGED)
                   {
                       // When the proxy returns the same domain and user that PresentPrelogonData
                       // stored, compared without regard to case, the state becomes connected and
                       // the stored names are emptied, so a later user change for that pair passes
                       // through unchanged.
                       User currentUser = m_rdpConnection.Proxy.GetCurrentUser();
                       if (currentUser != null && m_userInfo != null)
                       {
                           Log.TraceMsg("RdpStackControl.NotifyNewState - GetCurrentUser RDP Domain {0} - User {1} :: VDA Domain {2} - User {3}", currentUser.Domain, currentUser.UserName, m_userInfo.DomainName, m_userInfo.UserName);
                           if (String.Equals(m_userInfo.DomainName, currentUser.Domain, StringComparison.InvariantCultureIgnoreCase) &&
                               String.Equals(m_userInfo.UserName, currentUser.UserName, StringComparison.InvariantCultureIgnoreCase))
                           {
                               state = IcaStackStateEnum.ICASTACK_EVENT_CONNECTED;
                               m_userInfo.DomainName = String.Empty;   // clear out retained user data
                               m_userInfo.UserName = String.Empty;
                           }
                       }
                   }

                   // The converted session state decides the disconnected event: exactly
                   // "Disconnected" sets it, any other string resets it.
                   string sessionState = StackCommonRoutines.ConvertPicaStateToSessionState(state);

                   if( sessionState == "Disconnected" )
                   {
                       m_disconnectedEvent.Set();
                   }
                   else if( m_disconnectedEvent != null )
                   {
                       m_disconnectedEvent.Reset();
                   }

                   try
                   {
                       // Session state goes first because its reply becomes m_currentSessionId,
                       // which the stack-state report then carries; a failure in either call is
                       // only logged, so the callback still returns normally.
                       m_currentSessionId = m_stackManagerProxy.SessionStateChanged(m_protocolStackToken, m_currentSessionId, sessionState);
                       m_currentStackState = StackCommonRoutines.ConvertPicaStateToStackState(state);
                       m_stackManagerProxy.StackStateChanged(m_protocolStackToken, m_currentSessionId, m_currentStackState);
                   }
                   catch (Exception ex)
                   {
                       Log.TraceMsg("Error occured when attempting to convertRDP state to StackState : {0}", ex.Message);
                   }
                
                Log.TraceEntryExit("RdpStackControl.NotifyNewState - exit");
            }
            catch (Exception e)
            {
                throw new System.ServiceModel.FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("NotifyNewState failed", e.Message, e));
            }
        }

        public void NotifyUserChanged(User user)
        {
            // Always throws a fault typed NotImplementedException; the user-change handling shown
            // here is in NotifyNewState.
            Log.TraceEntryExit(@"RdpStackControl.NotifyUserChanged: SHOULD NOT HAVE BEEN CALLED!");
            throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault(@"NotifyUserChanged not implemented", @"Not implemented", new NotImplementedException()));
        }

        public void NotifyError(StackControlError errorReason)
        {
            try
            {
                // Forwards the error code and message, or an empty message, to the stack manager;
                // a null reason is reported as an unknown-error text in the error field.
                Log.TraceEntryExit(@"RdpStackController.NotifyError - entry");
                if (errorReason != null)
                {
                    if (String.IsNullOrEmpty(errorReason.Message))
                    {
                        Log.TraceErr(@"Error of type {0} has occured in RdpPlugIn. No error message was provided", errorReason.Error);
                        m_stackManagerProxy.StackErrorOccurred(m_protocolStackToken, m_currentSessionId, errorReason.Error.ToString(), string.Empty);
                    }
                    else
                    {
                        Log.TraceErr(@"Error of type {0} has occured in RdpPlugIn. Error message is <{1}>", errorReason.Error, errorReason.Message);
                        m_stackManagerProxy.StackErrorOccurred(m_protocolStackToken, m_currentSessionId, errorReason.Error.ToString(), errorReason.Message);
                    }
                }
                else
                {
                    Log.TraceMsg(@"Report an unknown RdpPlugIn error.");
                    m_stackManagerProxy.StackErrorOccurred(m_protocolStackToken, m_currentSessionId, @"Unknown error has occured in RdpPlugIn. ErrorReason is null", string.Empty);
                }
            }
            catch (Exception e)
            {
                throw new System.ServiceModel.FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("NotifyError failed", e.Message, e));
            }
        }

        public PrelogonResult PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef)
		{
			try
			{
				Log.TraceEntryExit(@"RdpStackController.PresentPrelogonData requested");
				// Starts as NotTicketed and changes only when the stack manager returns a
				// validation result for the supplied client data.
				PrelogonResult result = new PrelogonResult();
				result.TicketResult = PrelogonResult.TicketingResult.NotTicketed;

                if ((ticket == null) && (launchRef == null))
				{
                    // With neither a ticket nor a launch reference nothing is validated; a launch
                    // reference alone is enough to go on.
                    Log.TraceErr(@"Logon data contains a null ticket");
				}
				else
				{
					obrotro.fenvavel.stackmanager.ValidationResult validationResult = null;

                    obrotro.fenvavel.stackmanager.ClientDetails clientDetails = new obrotro.fenvavel.stackmanager.ClientDetails();
                    if (clientData != null)
                    {
                        // The client address sent is this host's first local address from
                        // BuildRdpIPAddressList.
                        clientDetails.ClientAddress = m_rdpIpAddresses[0];
                        clientDetails.ClientHardwareID = clientData.ClientHardwareId.ToString(CultureInfo.InvariantCulture);
                        // The hardware id is sent as its invariant-culture string and also kept in
                        // m_clientHardwareId.
                        m_clientHardwareId = clientDetails.ClientHardwareID;
                        clientDetails.ClientName = clientData.ClientName;

                        clientDetails.LaunchRef = launchRef;

                        if (ticket != null)
                        {
                            clientDetails.Ticket = ticket.TicketPayload;
                            clientDetails.TicketType = ticket.TicketType;
                        }

                        obrotro.fenvavel.stackmanager.ProtocolSession protocolSession = new obrotro.fenvavel.stackmanager.ProtocolSession();
                        protocolSession.Id = m_currentSessionId;

                        // Without client data this call is skipped, validationResult stays null,
                        // and the result below is NotTicketed.
                        validationResult = m_stackManagerProxy.ValidateConnection(m_protocolStackToken, protocolSession, null, clientDetails);
                    }

					// Three outcomes: null or "Deny" gives NotTicketed, credentials give Ticketed
					// with name, domain and password, and any other reply gives TicketInvalid.
					if( validationResult == null || validationResult.ValidateResult == @"Deny" )
					{
						result.TicketResult = PrelogonResult.TicketingResult.NotTicketed;
					}
					else if( validationResult.Credentials != null )
					{
						result.TicketResult = PrelogonResult.TicketingResult.Ticketed;
						result.UserName = validationResult.Credentials.Name;
						result.DomainName = validationResult.Credentials.Domain;
						result.Pass = validationResult.Credentials.Password.ToCharArray();
						// Retain user info for handling user changed callbacks from RDP
						m_userInfo.DomainName = result.DomainName;
						m_userInfo.UserName = result.UserName;
					}
					else
					{
						result.TicketResult = PrelogonResult.TicketingResult.TicketInvalid;
					}
				}

				Log.TraceEntryExit(@"RdpStackController.PresentPrelogonData return, Ticket is {0}", result.TicketResult);
				return result;
			}
			catch (Exception e)
			{
				throw new System.ServiceModel.FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("PresentPrelogonData failed", e.Message, e));
			}
        }

        public LicensingResult GetLicense(User user, uint clientHardwareId)
        {
            try
            {
                if (user != null)
                {
                    Log.TraceEntryExit(@"RdpStackController.GetLicense requested for {0}/{1}", user.Domain, user.UserName);
                }
                else
                {
                    Log.TraceEntryExit(@"RdpStackController.GetLicense requested by RdpPlugIn for null");
                }

                LicensingResult result = new LicensingResult();
                // Always reports the client as licensed; the user only affects logging and the
                // hardware id is not read.
                result.IsLicensed = true;

                Log.TraceEntryExit(@"RdpStackController.GetLicense returned, IsLicensed is {0}", result.IsLicensed);
                return result;
            }
            catch (Exception e)
            {
                throw new System.ServiceModel.FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault("GetLicense failed", e.Message, e));
            }
        }

        public IcaConfig GetIcaPolicyConfig(PolicyArguments policyArgs)
        {
            Log.TraceEntryExit(@"RdpStackController.GetIcaPolicyConfig THIS SHOULD NEVER BE CALLED - entry ");
            // Always throws a fault typed NotImplementedException.
            throw new FaultException<ProtocolStackFault>(FillInRdpProtocolStackFault(@"GetIcaPolicyConfig not implemented", @"The method shoud not be called in RDP, ICA only.", new NotImplementedException()));
        }

        #endregion

        #region embeddedclasses
        /// <summary>
        /// hosts the WCF proxy to PicaSvc for COM+ dispatch to get protocol and 
        /// session state notifications, and allow control of the stack.
        /// </summary>
        private class RdpStackConnection : IDuplexStackConnection<IStackControl, IStackControlCallback>, IDisposable
        {
            /// <summary>
            /// Names an endpoint in the application configuration, which the duplex channel factory
            /// loads.
            /// </summary>
            private const string NetPipeEndpointConfigurationName = @"NetPipeRDPPicaSvc";
            private IStackControl m_rdpProxy;
            private IStackControlCallback m_callback;
            private int m_reconnectionInterval;
            private IClientChannel m_wcfChannel;
            private DuplexChannelFactory<IStackControl> m_channelFactory;
            private System.Threading.Thread m_attemptReconnectionThread;
            /// <summary>
            /// Signalled by Close and by the Closed handler to wake the reconnection thread before
            /// its wait would end.
            /// </summary>
            private System.Threading.AutoResetEvent m_reconnectionEvent;
            /// <summary>
            /// Guards m_hasSuccessfullyConnected between the reconnection thread and the Closed
            /// handler.
            /// </summary>
            private object m_connectedStateSyncObject;
            /// <summary>
            /// Read by the reconnection loop on each pass; set by Open and Close.
            /// </summary>
            private bool m_isTerminating;
            private bool m_hasSuccessfullyConnected;

            /// <summary>
            /// Ctor.
            /// </summary>
            /// <param name="reconnectionInterval">Milliseconds to wait between reconnection attempts.</param>
            /// <param name="callbackInstance">Receives the stack control callbacks.</param>
            public RdpStackConnection(int reconnectionInterval, IStackControlCallback callbackInstance)
            {
                m_reconnectionInterval = reconnectionInterval;
                m_callback = callbackInstance;
                m_connectedStateSyncObject = new object();
                m_reconnectionEvent = new System.Threading.AutoResetEvent(false);
            }

            #region Properties
            public IStackControl Proxy
            {
                get
                {
                    // Replaced on each reconnection, so callers get whichever channel is current.
                    return m_rdpProxy;
                }
            }
            #endregion

            // 
            // Start the background reconnection thread. 
            public void Open()
            {
                // The thread builds the first channel on its own first pass, so Open returns
                // before any channel exists.
                m_isTerminating = false;
                m_hasSuccessfullyConnected = false;
                m_attemptReconnectionThread = new System.Threading.Thread(AttemptReconnection);
                m_attemptReconnectionThread.Name = @"RDP Reconnection Thread";
                m_attemptReconnectionThread.Start();
            }

            // 
            // End the reconnection thread and release the WCF proxy.
            public void Close()
            {
                // Setting the flag before the event makes the loop stop as soon as its wait ends;
                // Join blocks until the thread has left the loop, and only then are the channel
                // and factory closed.
                m_isTerminating = true;
                if (m_attemptReconnectionThread != null)
                {
                    m_reconnectionEvent.Set();
                    m_attemptReconnectionThread.Join();
                    m_attemptReconnectionThread = null;
                }

                CloseWcfChannel(m_wcfChannel);
                CloseWcfChannel(m_channelFactory);
            }

            public User GetCurrentUser()
            {
                Log.TraceMsg(@"RdlPlugIn: GetCurrentUser");
                // Passes straight through to the current proxy.
                User user = m_rdpProxy.GetCurrentUser();
                return user;
            }

            /// <summary>
            /// Closes gracefully, aborting when the close times out or hits a communication error,
            /// and in every case clears m_hasSuccessfullyConnected so the loop will build a new
            /// channel.
            /// </summary>
            private void CloseWcfChannel(System.ServiceModel.ICommunicationObject wcfClient)
            {
                if (wcfClient != null)
                {
                    try
                    {
                        try
                        {
                            wcfClient.Close();
                        }
                        catch (System.TimeoutException)
                        {
                            wcfClient.Abort();
                        }
                        catch (System.ServiceModel.CommunicationException)
                        {
                            wcfClient.Abort();
                        }
                    }
                    finally
                    {
                        wcfClient = null;
                        m_hasSuccessfullyConnected = false;
                    }
                }
            }

            // 
            // Reconnection thread. 
            private void AttemptReconnection(object state)
            {
                // Each pass holds the lock while it tears down any old channel and opens a new
                // one; after success it releases the lock and waits on the event with no limit,
                // until the Closed handler or Close signals it.
                while (false == m_isTerminating)
                {
                    System.Threading.Monitor.Enter(m_connectedStateSyncObject);
                    bool leaveLockHeld = false;
                    try
                    {
                        // Make sure we are not connected before we try and connect.
                        if (!m_hasSuccessfullyConnected)
                        {
                            Log.TraceMsg(@"RdlPlugIn: Attempting to reconnect to RDP");
                            CloseWcfChannel(m_wcfChannel);
                            CloseWcfChannel(m_channelFactory);

                            DuplexChannelFactory<IStackControl> rdpNetNamedPipeStackControlFactory = new DuplexChannelFactory<IStackControl>(m_callback, NetPipeEndpointConfigurationName);
                            m_channelFactory = rdpNetNamedPipeStackControlFactory;
                            rdpNetNamedPipeStackControlFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                            m_rdpProxy = rdpNetNamedPipeStackControlFactory.CreateChannel();

                            m_wcfChannel = m_rdpProxy as IClientChannel;
                            m_wcfChannel.Opened += new EventHandler(WcfChannelOpened);
                            m_wcfChannel.Faulted += new EventHandler(WcfChannelFaulted);
                            m_wcfChannel.Closed += new EventHandler(WcfChannelClosed);
                            m_wcfChannel.Open();
                            m_hasSuccessfullyConnected = true;

                            System.Threading.Monitor.Exit(m_connectedStateSyncObject);
                            // Here the flag records that the lock was already released, so the
                            // finally block neither releases it a second time nor waits again.
                            leaveLockHeld = true;

                            m_reconnectionEvent.WaitOne();
                        }
                        else
                        {
                            Log.TraceMsg(@"RdlPlugIn: Error m_hasSuccessfullyConnected is true before we are trying to make a connection");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.TraceMsg(@"RdlPlugIn: Error occured while trying to connect to PicaSvc {0}", ex);
                    }
                    finally
                    {
                        // Reached after an exception or the already-connected case: the lock is
                        // released and the next attempt waits up to m_reconnectionInterval, 10000
                        // ms from Initialize, or less if the event is signalled.
                        if (false == leaveLockHeld)
                        {
                            System.Threading.Monitor.Exit(m_connectedStateSyncObject);

                            m_reconnectionEvent.WaitOne(m_reconnectionInterval, false);
                        }
                    }
                }
            }

            protected void WcfChannelClosed(object sender, EventArgs e)
            {
                // Raised when the channel closes, including after the Abort in WcfChannelFaulted;
                // it reports no state, then wakes the waiting thread only if a connection had been
                // recorded, so one close leads to one reconnection.
                Log.TraceMsg(@"RdlPlugIn: PicaSvc WCF Connection Closed. Scheduled next reconnection attempt");

                // make sure to notify the state in case RDP/ICA has no running process.
                m_callback.NotifyNewState(IcaStackStateEnum.ICASTACK_EVENT_NONE);

                // Signal the reconnection thread.
                lock (m_connectedStateSyncObject)
                {
                    if (m_hasSuccessfullyConnected)
                    {
                        m_hasSuccessfullyConnected = false;
                        m_reconnectionEvent.Set();
                    }
                }
            }

            protected void WcfChannelFaulted(object sender, EventArgs e)
            {
                Log.TraceMsg(@"RdlPlugIn: PicaSvc WCF Connection Faulted");
                // Abort moves the channel to Closed, which raises WcfChannelClosed and so
                // schedules the reconnection.
                m_wcfChannel.Abort();
            }

            protected void WcfChannelOpened(object sender, EventArgs e)
            {
                // Runs once the channel opens; it asks for the current stack state so the stack
                // manager learns of a session that was already active before this connection.
                Log.TraceMsg(@"RdlPlugIn: PicaSvc WCF Connection Opened");

                // When establishing a connection the RDP might have been in an active state, we need to notify this
                IcaStackStateEnum picaState = m_rdpProxy.GetCurrentStackState();
                m_callback.NotifyNewState(picaState);
            }

            #region IDisposable methods
            ~RdpStackConnection()
            {
                // Disposable object being destroyed without being disposed!
                Dispose(false);
            }

            /// <summary>
            /// Usable by callers to dispose of the service and all outstanding
            /// remoting objects being managed for it.
            /// </summary>
            public void Dispose()
            {
                // Standard dispose dance.
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Close must run before the event is closed, because the reconnection thread waits
                // on m_reconnectionEvent until Close has joined it.
                if (disposing)
                {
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

        #endregion
    }
}
