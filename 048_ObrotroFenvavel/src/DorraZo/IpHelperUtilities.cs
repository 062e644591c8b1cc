/*
 * Resolves network facts about a remote destination through the OS IP helper library and DNS.
 * GetPhysicalAddressOfBestInterface packs the destination into a Sockaddr and asks
 * GetBestInterfaceEx which local interface index would route to it. It then fills a MIB_IFROW for
 * that index with GetIfEntry and copies out the hardware address; either native failure becomes a
 * logged, thrown Win32Exception. GetHostIPAddressFromUri takes a literal IP host from a Uri
 * directly, or resolves a name through GetIPAddress, which returns the first DNS address as text
 * or an empty string on any error. The private structs exist only to be marshalled to those two
 * native calls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Contains utility methods related to Ip helper.
    /// </summary>
    public static class IPHelperUtilities
    {
        /// <summary>
        /// Gets the physical address of the network card having best interface for the specified destination.
        /// </summary>
        /// <param name="destinationIPAddress">IP address of a remote machine to which we want to find a best network interface.</param>
        /// <returns>Physical address of the network interface.</returns>
        public static PhysicalAddress GetPhysicalAddressOfBestInterface(IPAddress destinationIPAddress)
        {
            Log.TraceEntryExit(
                "IpHelperUtilites.GetPhysicalAddressOfBestInterface with Dest address:'{0}' - entry",
                destinationIPAddress);

            // Checked before the Sockaddr is built, since building it reads the address family and
            // bytes.
            if (destinationIPAddress == null)
            {
                throw new ArgumentNullException("destinationIPAddress");
            }
            
            PhysicalAddress macAddress = null;

            Sockaddr destSockAddr = new Sockaddr(destinationIPAddress.AddressFamily, destinationIPAddress.GetAddressBytes());
            uint bestInterfaceIndex;
            uint retValue = 0;

            // On success bestInterfaceIndex holds the index of the local interface the routing
            // table would use for the destination; any nonzero return is a Win32 error code.
            retValue = NativeMethods.GetBestInterfaceEx(ref destSockAddr, out bestInterfaceIndex);

            if (retValue == NativeMethods.NO_ERROR)
            {
                // Only dwIndex is set on the way in; GetIfEntry uses it to pick the row and
                // overwrites the remaining fields.
                MIB_IFROW ifRow = new MIB_IFROW();
                ifRow.dwIndex = bestInterfaceIndex;

                retValue = NativeMethods.GetIfEntry(ref ifRow);

                if (retValue == NativeMethods.NO_ERROR)
                {
                    // bPhysAddr is a fixed 8-byte buffer and only its first dwPhysAddrLen bytes
                    // are meaningful, e.g. 6 for an Ethernet MAC, so exactly that many are copied;
                    // a length of 0 yields an empty PhysicalAddress rather than null.
                    byte[] tempAddress = new byte[ifRow.dwPhysAddrLen];
                    Array.Copy(ifRow.bPhysAddr, tempAddress, ifRow.dwPhysAddrLen);
                    macAddress = new PhysicalAddress(tempAddress);
                }
                else
                {
                    // Win32Exception turns the numeric return code into the system's message text,
                    // so the log and the caller both see it.
                    System.ComponentModel.Win32Exception win32Exception = new System.ComponentModel.Win32Exception((int)retValue);
                    Log.TraceErr(
                        "GetIfEntry returned with error {0}, error code: {1}", 
                        win32Exception.Message,
                        retValue);
                    throw win32Exception;
                }
            }
            else
            {
                System.ComponentModel.Win32Exception win32Exception = new System.ComponentModel.Win32Exception((int)retValue);
                Log.TraceErr(
                    "GetBestInterfaceEx returned with error {0}, error code: {1}",
                    win32Exception.Message,
                    retValue);
                throw win32Exception;
            }

            // Reached only after the success branch assigned macAddress, so the method never
            // returns null; every failure leaves by an exception.
            Log.TraceEntryExit("IpHelperUtilites.GetPhysicalAddressOfBestInterface - exit with MAC Address ='{0}'", macAddress);
            return macAddress;
        }

        /// <summary>
        /// Get the IP address associated with a hostname
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns>String of IP address, empty string if unresolvable</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static string GetIPAddress(string hostName)
        {
            // Stays empty when resolution fails, so callers get an empty string instead of an
            // exception.
            string IPAddress = string.Empty;

            try
            {
                // The broad catch below covers an unknown host, an invalid or null name, and an
                // empty AddressList, where index 0 throws.
                IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(hostName);
                // Only the first address is taken; its family depends on the resolver's order, so
                // it may be IPv4 or IPv6.
                IPAddress = hostEntry.AddressList[0].ToString();

                Log.TraceMsg(
                    "GetHostEntry for {0} returned {1}",
                    hostName,
                    IPAddress);
            }
            catch ( Exception e )
            {
                Log.TraceErr(
                    "GetHostEntry({0}) threw exception: {1}.",
                    hostName,
                    e);
            }

            return IPAddress;
        }

        public static IPAddress GetHostIPAddressFromUri(Uri uri)
        {
            if(uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            string hostNameUsed = string.Empty;

            // A host that is already an IPv4 or IPv6 literal is parsed as is, without a DNS
            // lookup.
            if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
            {
                hostNameUsed = uri.Host;
            }
            else
            {
                // Any other host type, such as a DNS name, goes through GetIPAddress; if
                // resolution fails, the empty string it returns reaches IPAddress.Parse, which
                // throws FormatException.
                hostNameUsed = GetIPAddress(uri.Host);
            }

            return IPAddress.Parse(hostNameUsed);
        }

        /// <summary>
        /// native structures and methods from PInvoke.Net is used.
        /// Refer the below link
        /// http://www.pinvoke.net/default.aspx/iphlpapi/GetBestInterfaceEx.html
        /// http://www.pinvoke.net/default.aspx/iphlpapi/GetIfEntry.html?diff=y
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sockaddr")]
        private struct Sockaddr
        {
            /// <summary>
            /// Written as the numeric AddressFamily value, which the native side reads as the
            /// 16-bit family field that precedes sa_data.
            /// </summary>
            internal ushort sa_family;

            /// <summary>
            /// The size is fixed at 26 bytes so the marshalled struct is large enough for the native
            /// IPv6 sockaddr.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
            internal byte[] sa_data;           

            /// <summary>
            /// Lays the bytes out as in the native sockaddr_in or sockaddr_in6. sa_data starts with
            /// the 2-byte port, left zero, so an IPv4 address goes at offset 2. An IPv6 address
            /// also follows a 4-byte flow info field, so it goes at offset 6 and fills
            /// sa_data[6..21], with the scope id after it left zero.
            /// </summary>
            public Sockaddr(AddressFamily addressFamily, byte[] ipAddress)
            {
                this.sa_family = (ushort)addressFamily;
                sa_data = new byte[26];
                Array.Copy(ipAddress, 0, sa_data, addressFamily == AddressFamily.InterNetworkV6 ? 6 : 2, ipAddress.Length);
            }
        }

        /// <summary>
        /// Mirrors the native interface row field for field: sequential layout plus the fixed sizes
        /// on wszName, bPhysAddr and bDescr keep the marshalled size and offsets equal to the
        /// native struct, or GetIfEntry would read and write the wrong bytes. CharSet.Unicode makes
        /// wszName a fixed buffer of 256 wide characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
        [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased")]
        [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        private struct MIB_IFROW
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeMethods.MAX_INTERFACE_NAME_LEN)]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "wsz")]
            public string wszName;
            /// <summary>
            /// Input to GetIfEntry: the interface index returned by GetBestInterfaceEx.
            /// </summary>
            public uint dwIndex;
            public uint dwType;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Mtu")]
            public uint dwMtu;
            public uint dwSpeed;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Addr")]
            public uint dwPhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeMethods.MAXLEN_PHYSADDR)]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Addr")]
            public byte[] bPhysAddr;
            public uint dwAdminStatus;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Oper")]
            public uint dwOperStatus;
            public uint dwLastChange;
            public uint dwInOctets;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
            public uint dwInUcastPkts;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
            public uint dwInNUcastPkts;
            public uint dwInDiscards;
            public uint dwInErrors;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Protos")]
            public uint dwInUnknownProtos;
            public uint dwOutOctets;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
            public uint dwOutUcastPkts;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
            public uint dwOutNUcastPkts;
            public uint dwOutDiscards;
            public uint dwOutErrors;
            public uint dwOutQLen;
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Descr")]
            public uint dwDescrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeMethods.MAXLEN_IFDESCR)]
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Descr")]
            public byte[] bDescr;
        }

        /// <summary>
        /// The constants mirror the native limits that the struct buffer sizes depend on; NO_ERROR
        /// is the success value both native results are compared against.
        /// </summary>
        private static class NativeMethods
        {
            public const int MAX_INTERFACE_NAME_LEN = 256;
            public const int MAXLEN_PHYSADDR = 8;
            public const int MAXLEN_IFDESCR = 256;
            public const int NO_ERROR = 0;

            // The OUT below is necessary for native compatibility
            [DllImport("iphlpapi.dll", SetLastError = true, EntryPoint = "GetBestInterfaceEx")]
            [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#")]
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            public static extern uint GetBestInterfaceEx(
                [In] ref Sockaddr DestinationAddress,
                out uint BestInterfaceIndex);


            /// <summary>
            /// [In, Out] makes the marshaller copy the row back after the call, which is how the
            /// filled fields, including bPhysAddr, reach managed code.
            /// </summary>
            [DllImport("iphlpapi.dll", SetLastError = true, EntryPoint = "GetIfEntry")]
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            public static extern uint GetIfEntry([In, Out] ref MIB_IFROW ifRow);
        }
    }
}
