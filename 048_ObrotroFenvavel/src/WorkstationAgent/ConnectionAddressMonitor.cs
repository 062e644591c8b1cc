using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol;
using Obrotro.GroupPolicy.Accessors;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Encapsulates processing of "ConnectedViaIP" session property.
    /// </summary>
    class ConnectionAddressMonitor
    {
        /// <summary>
        /// Index of the ICA row in the jagged port array; FindIPv4Port and FindIPv6Port try rows in
        /// this order, so ICA ports win over the RDP port when both match.
        /// </summary>
        private const int ICA_INDEX = 0;
        private const int RDP_INDEX = 1;

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE that holds the RDP listener port; when the value is absent,
        /// RdpPortDefault is used.
        /// </summary>
        private const string RdpRegistryKey = @"System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
        private const string RdpPortValueName = @"PortNumber";
        private const int RdpPortDefault = 3389;


        private WorkerStateCache m_workerStateCache;

        #region DLL_Import

        /// <see cref="http://social.msdn.microsoft.com/forums/en-US/netfxnetcom/thread/28b2dd25-e332-4534-a5f3-9f06c25e840e"/>
        private enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        /// <see cref="http://msdn.microsoft.com/en-us/library/aa366386"/>
        [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen,
            bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

        /// <see cref="http://msdn.microsoft.com/library/aa366718.aspx"/>
        [DllImport("Kernel32.dll", EntryPoint = "ProcessIdToSessionId", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        /// <see cref="http://msdn.microsoft.com/en-us/library/aa366921.aspx"/>
        private enum MIB_TCP_STATE : uint
        {
            MIB_TCP_STATE_CLOSED = 1,
            MIB_TCP_STATE_LISTEN = 2,
            MIB_TCP_STATE_SYN_SENT = 3,
            MIB_TCP_STATE_SYN_RCVD = 4,
            MIB_TCP_STATE_ESTAB = 5,
            MIB_TCP_STATE_FIN_WAIT1 = 6,
            MIB_TCP_STATE_FIN_WAIT2 = 7,
            MIB_TCP_STATE_CLOSE_WAIT = 8,
            MIB_TCP_STATE_CLOSING = 9,
            MIB_TCP_STATE_LAST_ACK = 10,
            MIB_TCP_STATE_TIME_WAIT = 11,
            MIB_TCP_STATE_DELETE_TCB = 12
        }

        /// <see cref="http://social.msdn.microsoft.com/forums/en-US/netfxnetcom/thread/28b2dd25-e332-4534-a5f3-9f06c25e840e"/>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPTABLE_OWNER_PID
        {
            /// <summary>
            /// Count of rows that follow; each row is read one at a time by pointer offset, so the
            /// single "table" field only marks where the first row starts.
            /// </summary>
            public uint dwNumEntries;
            public MIB_TCPROW_OWNER_PID table;
        }

        /// <see cref="http://social.msdn.microsoft.com/forums/en-US/netfxnetcom/thread/28b2dd25-e332-4534-a5f3-9f06c25e840e"/>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            /// <summary>
            /// Port fields arrive in network byte order in their low 16 bits; GetAllTcp4Connections
            /// swaps them to host order before any comparison.
            /// </summary>
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
        }

        /// <see cref="http://social.msdn.microsoft.com/forums/en-US/netfxnetcom/thread/28b2dd25-e332-4534-a5f3-9f06c25e840e"/>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCP6TABLE_OWNER_PID
        {
            public uint dwNumEntries;
            public MIB_TCP6ROW_OWNER_PID table;
        }

        /// <see cref="http://social.msdn.microsoft.com/forums/en-US/netfxnetcom/thread/28b2dd25-e332-4534-a5f3-9f06c25e840e"/>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCP6ROW_OWNER_PID
        {
            /// <summary>
            /// The 16 raw IPv6 address bytes are handed directly to the IPAddress byte-array
            /// constructor.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] ucLocalAddr;
            public uint dwLocalScopeId;
            public uint dwLocalPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] ucRemoteAddr;
            public uint dwRemoteScopeId;
            public uint dwRemotePort;
            public uint dwState;
            public uint dwOwningPid;
        }

        /// <see cref="http://msdn.microsoft.com/en-us/library/aa366073"/>
        private const int AF_INET = 2;

        /// <see cref="http://msdn.microsoft.com/en-us/library/ms740496%28v=vs.85%29.aspx"/>
        private const int AF_INET6 = 23;

        #endregion

        public ConnectionAddressMonitor(WorkerStateCache workerStateCache)
        {
            m_workerStateCache = workerStateCache;
        }

        /// <summary>
        /// The wildcard session id makes the listener fire for the State property of every session.
        /// </summary>
        private string m_SessionStateQuery = KeyName.SessionProperty("*", "State"); 

        /// <summary>
        /// Monitors for changes in session state.
        /// </summary>
        public void Start()
        {
            Log.TraceMsg("Starting ConnectionAddressMonitor");

            // The handler is removed in Shutdown with the same query, handler and arguments, so
            // those must stay the same in both calls.
            m_workerStateCache.AddDataChangedListener(m_SessionStateQuery, SessionStateChangedHandler, 1, null);
        }

        /// <summary>
        /// Stops monitoring for changes in session state.
        /// </summary>
        public void Shutdown()
        {
            m_workerStateCache.RemoveDataChangedListener(m_SessionStateQuery, SessionStateChangedHandler, 1, null);

            Log.TraceMsg("Shutdown ConnectionAddressMonitor");
        }

        /// <summary>
        ///  Parses available ICA and RDP listener ports.
        /// </summary>
        /// <returns>Available port numbers.</returns>
        private int[][] InitializePortNumbers()
        {
            int index;
            // Row 0 holds two ICA ports (session reliability first, then the listener); row 1
            // holds the RDP port. Values are read fresh on every call, so policy or registry
            // changes apply to the next session.
            int[][] protocolPorts = new int[2][];
            
            var icaSetting = new ICAPoliciesAccessors(LockSetting.No, CacheSetting.No);
            index = 0;
            protocolPorts[ICA_INDEX] = new int[2];
            protocolPorts[ICA_INDEX][index++] = icaSetting.SessionReliabilityPort;
            protocolPorts[ICA_INDEX][index++] = icaSetting.IcaListenerPortNumber;

            index = 0;
            protocolPorts[RDP_INDEX] = new int[1];
            protocolPorts[RDP_INDEX][index++] = RdpPortNumbers();

            return protocolPorts;
        }

        /// <summary>
        /// Sets value as ConnectedViaIP of a session if session state turns into active.
        /// </summary>
        private void SessionStateChangedHandler(DataStoreEventArgs e)
        {
            Log.TraceMsg("ConnectionAddressMonitor: Received a state change message:- {0} (for {1}) {2} = {3}", e.Type, e.WorkerId, e.EventKeyElement, (object)e.OpaqueData ?? "null");

            String sessionIdString = e.EventKeyElement;

            switch (e.Type)
            {
                case ChangeType.Add:
                case ChangeType.Update:
                    {
                        // The stored state is read back from the cache rather than taken from the
                        // event, so the current value decides even when events arrive late.
                        var sessionState = (WorkerSessionState)m_workerStateCache.GetData(KeyName.SessionProperty(sessionIdString, "State"));
                        // If stack is in the state of active or logged in, try to find an address.
                        // "active" state is for HDX and "LoggedIn" state is for RDP
                        if (sessionState == WorkerSessionState.Active || sessionState == WorkerSessionState.ConsoleLoggedIn)
                        {
                           SessionStateUpdated(sessionIdString);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets value as ConnectedViaIP of a session
        /// </summary>
        private void SessionStateUpdated(string sessionIdString)
        {
            // Port numbers are re-read on every activation instead of once, which means each state
            // change costs a policy read and a registry read.
            int[][] protocolPorts = InitializePortNumbers();

            // The id stays null, so the session filter in FindIPv4Port and FindIPv6Port never
            // applies. The first established non-loopback connection on a listed port is used,
            // whichever session owns it.
            System.Nullable<uint> sessionId = null;
 
            System.Net.IPAddress connectionAddress;
            // IPv6 is tried first and IPv4 only when IPv6 finds nothing. A connection found under
            // IPv6 is stored even when an IPv4 connection also exists.
            if (FindIPv6Port(sessionId, protocolPorts, out connectionAddress) || FindIPv4Port(sessionId, protocolPorts, out connectionAddress))
            {
                // ConnectedViaIP is written only on a match. When nothing matches, any earlier
                // value is kept.
                m_workerStateCache.SetData(KeyName.SessionProperty(sessionIdString, "ConnectedViaIP"), Convert.ToString(connectionAddress, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Go through all TCP4 connections whose queried ports have Established status and
        /// return the IP address of the client that connected to session.
        /// </summary>
        /// <param name="sessionId">Current session id.</param>
        /// <param name="protocolPorts">Existing ICA ports.</param>
        /// <param name="connectionAddress">Client's address.</param>
        /// <returns>true as success and false as failure.</returns>
        bool FindIPv4Port(System.Nullable<uint> sessionId, int[][] protocolPorts, out IPAddress connectionAddress)
        {
            if (protocolPorts.Length > 0)
            {
                MIB_TCPROW_OWNER_PID[] addrarray = GetAllTcp4Connections();
                if (null != addrarray)
                {
                    var portConnectionMap = new Dictionary<int, System.Net.IPAddress>();
                    foreach (MIB_TCPROW_OWNER_PID row in addrarray)
                    {
                        // Only established connections carry a real client; listening rows have no
                        // remote address.
                        if (row.dwState == (uint)(MIB_TCP_STATE.MIB_TCP_STATE_ESTAB))
                        {
                            // Check if the local port is present in protocol port array and then map that port to the remote IP.
                            // FYI Local and Remote mean local and remote to the stack (and consequently, the currently being processed TCP entry).
                            IPAddress remote = new IPAddress(row.dwRemoteAddr);

                            // don't resolve loopback.
                            if (IPAddress.IsLoopback(remote))
                            {
                                continue;
                            }

                            // If a session id is given, skip connections owned by processes of other sessions.
                            if (sessionId != null && ((!ProcessIdToSessionId(row.dwOwningPid, out uint sessionIdForThisPID) || sessionIdForThisPID != sessionId)))
                            {
                                continue;
                            }

                            foreach (int[] ports in protocolPorts)
                            {
                                foreach (int port in ports)
                                {
                                    if (row.dwLocalPort == port)
                                    {
                                        // A second established client on the same port replaces the first.
                                        portConnectionMap[port] = remote;
                                    }
                                }
                            }
                        }
                    }

                    // Ports are walked in array order, so the first port listed that has a
                    // connection gives the result, not the first row in the table.
                    foreach (int[] ports in protocolPorts)
                    {
                        foreach (int port in ports)
                        {
                            if (portConnectionMap.TryGetValue(port, out IPAddress remoteAddress))
                            {
                                connectionAddress = remoteAddress;
                                return true;
                            }
                        }
                    }
                }
            }

            // IPAddress.None goes with a false result, and callers act only on the returned flag.
            connectionAddress = IPAddress.None;
            return false;
        }

        /// <summary>
        /// Go through all TCP6 connections whose queried ports have Established state and
        /// return the IP address of the client that connected to session.
        /// </summary>
        /// <param name="sessionId">Current session id.</param>
        /// <param name="protocolPorts">Existing ICA ports.</param>
        /// <param name="connectionAddress">Client's address.</param>
        /// <returns>true as success and false as failure.</returns>
        bool FindIPv6Port(System.Nullable<uint> sessionId, int[][] protocolPorts, out IPAddress connectionAddress)
        {
            if (protocolPorts.Length > 0)
            {
                MIB_TCP6ROW_OWNER_PID[] addrarray = GetAllTcp6Connections();
                if (null != addrarray)
                {
                    var portConnectionMap = new Dictionary<int, IPAddress>();
                    foreach (MIB_TCP6ROW_OWNER_PID row in addrarray)
                    {
                        if (row.dwState == (uint)(MIB_TCP_STATE.MIB_TCP_STATE_ESTAB))
                        {
                            // Check if the local port is present in protocol port array and then map that port to the remote IP.
                            // FYI Local and Remote mean local and remote to the stack (and consequently, the currently being processed TCP entry).
                            IPAddress remote = new IPAddress(row.ucRemoteAddr);

                            // don't resolve loopback
                            if (IPAddress.IsLoopback(remote))
                            {
                                continue;
                            }

                            // If a session id is given, skip connections owned by processes of other sessions.
                            if (sessionId != null && ((!ProcessIdToSessionId(row.dwOwningPid, out uint sessionIdForThisPID) || sessionIdForThisPID != sessionId)))
                            {
                                continue;
                            }

                            foreach (int[] ports in protocolPorts)
                            {
                                foreach (int port in ports)
                                {
                                    if (row.dwLocalPort == port)
                                    {
                                        portConnectionMap[port] = remote;
                                    }
                                }
                            }
                        }
                    }

                    foreach (int[] ports in protocolPorts)
                    {
                        foreach (int port in ports)
                        {
                            if (portConnectionMap.TryGetValue(port, out IPAddress remoteAddress))
                            {
                                connectionAddress = remoteAddress;
                                return true;
                            }
                        }
                    }
                }
            }

            connectionAddress = IPAddress.None;
            return false;
        }

        /// <summary>
        /// Go through all TCP4 connections.
        /// </summary>
        /// <returns>An array of all TCP4 connections.</returns>
        private MIB_TCPROW_OWNER_PID[] GetAllTcp4Connections()
        {
            int bufferSize = 0;

            // The first call uses a null buffer only to learn the required size in bufferSize; its
            // return code is ignored.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

            IntPtr tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                uint ret = GetExtendedTcpTable(tcpTablePtr, ref bufferSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                // If the table grows between the two calls, the second call fails for lack of
                // space and null comes back, so no address is found this time.
                if (ret != 0)
                {
                    // Should never happen if GetExtendedTcpTable() works correctly
                    return null;
                }
                MIB_TCPTABLE_OWNER_PID tcpRecords = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTABLE_OWNER_PID));
                // The rows start right after the 4-byte dwNumEntries count.
                IntPtr tcpTablePtrWithOffset = (IntPtr)((long)tcpTablePtr + Marshal.SizeOf(tcpRecords.dwNumEntries));
                MIB_TCPROW_OWNER_PID[] tcpConnections = new MIB_TCPROW_OWNER_PID[tcpRecords.dwNumEntries];
                for (int i = 0; i < tcpRecords.dwNumEntries; i++)
                {
                    MIB_TCPROW_OWNER_PID record = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(tcpTablePtrWithOffset, typeof(MIB_TCPROW_OWNER_PID));
                    // Only the low 16 bits hold the port, in network order. Example: stored 0x3D0D
                    // becomes 0x0D3D, which is 3389.
                    record.dwLocalPort = (UInt32)(IPAddress.NetworkToHostOrder((short)record.dwLocalPort) & 0xffff);
                    record.dwRemotePort = (UInt32)(IPAddress.NetworkToHostOrder((short)record.dwRemotePort) & 0xffff);
                    tcpConnections[i] = record;
                    // Each step advances by the managed size of one row, which matches its native
                    // layout because every field is blittable.
                    tcpTablePtrWithOffset = (IntPtr)((long)tcpTablePtrWithOffset + Marshal.SizeOf(record));
                }
                return tcpConnections;
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTablePtr);
            }
        }

        /// <summary>
        /// Go through all TCP6 connections.
        /// </summary>
        /// <returns>An array of all TCP6 connections.</returns>
        private MIB_TCP6ROW_OWNER_PID[] GetAllTcp6Connections()
        {
            int bufferSize = 0;
            // This sizing call works the same way as the IPv4 one, with the IPv6 address family.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET6, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

            IntPtr tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                uint ret = GetExtendedTcpTable(tcpTablePtr, ref bufferSize, true, AF_INET6, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                if (ret != 0)
                {
                    // Should never happen if GetExtendedTcpTable() works correctly
                    return null;
                }
                MIB_TCP6TABLE_OWNER_PID tcpRecords = (MIB_TCP6TABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCP6TABLE_OWNER_PID));
                // The IPv6 table also starts its rows right after the 4-byte count.
                IntPtr tcpTablePtrWithOffset = (IntPtr)((long)tcpTablePtr + Marshal.SizeOf(tcpRecords.dwNumEntries));
                MIB_TCP6ROW_OWNER_PID[] tcpConnections = new MIB_TCP6ROW_OWNER_PID[tcpRecords.dwNumEntries];
                for (int i = 0; i < tcpRecords.dwNumEntries; i++)
                {
                    MIB_TCP6ROW_OWNER_PID record = (MIB_TCP6ROW_OWNER_PID)Marshal.PtrToStructure(tcpTablePtrWithOffset, typeof(MIB_TCP6ROW_OWNER_PID));
                    record.dwLocalPort = (UInt32)(IPAddress.NetworkToHostOrder((short)record.dwLocalPort) & 0xffff);
                    record.dwRemotePort = (UInt32)(IPAddress.NetworkToHostOrder((short)record.dwRemotePort) & 0xffff);
                    tcpConnections[i] = record;
                    tcpTablePtrWithOffset = (IntPtr)((long)tcpTablePtrWithOffset + Marshal.SizeOf(record));
                }
                return tcpConnections;
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTablePtr);
            }
        }


        /// <summary>
        /// Get the RDS RDP port from the registry
        /// </summary>
        private static int RdpPortNumbers()
        {
            Log.TraceEntryExit("RdpPortNumbers - Get RdpPortNumbers - entry");

            int RdpPortNumber = RdpPortDefault;

            // Open the RDP WinStation key
            Win32Registry registryKey = new Win32Registry();
            // A missing key, like a missing value, gives the default port.
            using (IRegistryKey wsKey = registryKey.LocalMachine.OpenSubkey(RdpRegistryKey))
            {
                // Pull out the port number
                RdpPortNumber = wsKey == null ? RdpPortDefault : (int)wsKey.GetValue(RdpPortValueName, RdpPortDefault);
            }

            Log.TraceEntryExit("RdpPortNumbers - Get RdpPortNumbers - exit RdpPortNumber = {0}", RdpPortNumber);

            return RdpPortNumber;
        }

    }
}
