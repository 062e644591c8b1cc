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
        /// Fixed at 14 bytes to match the native sockaddr layout for marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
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
            sa_data = new byte[14];
            // Throws ArgumentException when the address is longer than 14 bytes; shorter addresses
            // leave the remaining bytes zero.
            Array.Copy(ipAddress, sa_data, ipAddress.Length);
        }
    }
}
