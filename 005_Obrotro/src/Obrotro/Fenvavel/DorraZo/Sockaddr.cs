using System;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Internal class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sockaddr")]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
    struct Sockaddr
    {
        internal ushort sa_family;
        /// <summary>
        /// Fixed at 26 bytes so the marshalled struct is large enough for the native IPv6 sockaddr.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
        internal byte[] sa_data;

        /// <summary>
        /// Constructor for Sockaddr.
        /// </summary>
        /// <param name="addressFamily">Address Family.</param>
        /// <param name="ipAddress">IP Address.</param>
        public Sockaddr(AddressFamily addressFamily, byte[] ipAddress)
        {
            // Converting from one enum to another and explicitly casting is needed in various cases since the
            // .NET enum and MSDN enum's are not in sync.
            sa_family = (ushort)addressFamily;
            sa_data = new byte[26];
            // The address goes after the port (IPv4) or after port and flow info (IPv6).
            Array.Copy(ipAddress, 0, sa_data, addressFamily == AddressFamily.InterNetworkV6 ? 6 : 2, ipAddress.Length);
        }
    }
}
