using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Utilities with their origins in the IP Helper API.
    /// </summary>
    public static class IPHelperUtilities
    {
        /// <summary>
        /// Gets the best interface for a specific target IP address.
        /// The best interface is the interface that a computer would use
        /// to send a data packet to the specified destination.
        /// </summary>
        /// <param name="destinationIPAddress">The destination IP address.</param>
        /// <returns>The physical address of the best interface to the destination address.</returns>
        public static PhysicalAddress GetPhysicalAddressOfBestInterface(IPAddress destinationIPAddress)
        {
            Log.TraceEntryExit("IpHelperUtilites.GetPhysicalAddressOfBestInterface with Dest address:'{0}' - entry", destinationIPAddress);

            if (destinationIPAddress == null)
            {
                throw new ArgumentNullException("destinationIPAddress");
            }

            PhysicalAddress myPhysAddr = null;

            // The address bytes go into sa_data at the sockaddr_in / sockaddr_in6 offset.
            Sockaddr sockAddr = new Sockaddr(destinationIPAddress.AddressFamily, destinationIPAddress.GetAddressBytes());
            uint dwRetVal = 0;
            uint IfIndex;

            // Nonzero return is a Win32 error code, turned into a Win32Exception below.
            dwRetVal = Win32API.GetBestInterfaceEx(ref sockAddr, out IfIndex);

            if (dwRetVal == 0)
            {
                MIB_IFROW MibIfRow = new MIB_IFROW();
                // GetIfEntry selects the row by dwIndex, so the index from the previous call must
                // be set before calling it.
                MibIfRow.dwIndex = IfIndex;

                dwRetVal = Win32API.GetIfEntry(ref MibIfRow);

                if (dwRetVal == 0)
                {
                    // Only dwPhysAddrLen bytes of the fixed bPhysAddr buffer are meaningful;
                    // copying the whole buffer would add trailing bytes to the address.
                    byte[] physAddr = new byte[MibIfRow.dwPhysAddrLen];

                    Array.Copy(MibIfRow.bPhysAddr, physAddr, MibIfRow.dwPhysAddrLen);

                    myPhysAddr = new PhysicalAddress(physAddr);
                }
                else
                {
                    Win32Exception win32Exception = new Win32Exception((int)dwRetVal);
                    Log.TraceErr("GetIfEntry returned with error {0}, error code: {1}", win32Exception.Message, dwRetVal);
                    throw win32Exception;
                }
            }
            else
            {
                Win32Exception win32Exception = new Win32Exception((int)dwRetVal);
                Log.TraceErr("GetBestInterfaceEx returned with error {0}, error code: {1}", win32Exception.Message, dwRetVal);
                throw win32Exception;
            }

            Log.TraceEntryExit("IpHelperUtilites.GetPhysicalAddressOfBestInterface - exit with MAC Address ='{0}'", myPhysAddr);

            return myPhysAddr;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static string GetIPAddress(string hostName)
        {
            // Stays empty if resolution fails, so callers get an empty string rather than an
            // exception.
            string ipAddress = string.Empty;

            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
                // Only the first resolved address is used; an empty AddressList throws here and
                // ends up as an empty result through the catch.
                ipAddress = hostEntry.AddressList[0].ToString();
                Log.TraceMsg("GetHostEntry for {0} returned {1}", hostName, ipAddress);
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed.
                Log.TraceErr("GetHostEntry({0}) threw exception: {1}.", hostName, ex);
            }

            return ipAddress;
        }

        /// <summary>
        /// Given a Uri that either has a hostname or stringized 
        /// representation of the IP address of the host, returns the
        /// IPAddress object corresponding to the host.
        /// No type fixing logic is applied to this address. 
        /// </summary>
        /// <param name="uri">The Uri.</param>
        /// <returns>The IPAddress of the host contained in the Uri.</returns>
        public static IPAddress GetHostIPAddressFromUri(Uri uri)
        {
           if ( uri == null)
           {
              throw new ArgumentNullException("uri");
           }

           string ipAddressString = string.Empty;

           //Check if the hostname of the Uri is an address or not.
           //If not do a DNS lookup and get the address.Else no lookup is required.
           if (uri.HostNameType == UriHostNameType.IPv4 ||
               uri.HostNameType == UriHostNameType.IPv6)
           {
              // For IPv6 literals Host keeps the square brackets, which IPAddress.Parse accepts.
              ipAddressString = uri.Host;

           }
           else
           {
              ipAddressString = IPHelperUtilities.GetIPAddress(uri.Host);
           }

           // Throws FormatException when the lookup failed and returned an empty string.
           return IPAddress.Parse(ipAddressString);
        }
    }
}
