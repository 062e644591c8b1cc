/*
 * Wraps Remote Desktop Services session calls to find the RDP session, message it and read its
 * client's address and name. ListSessions copies the native session array into a managed list and
 * frees the native buffer. FindRdpSession scans that list for an "RDP-Tcp" session that is Active
 * or Connected, polling once a second when asked to wait. GetClientIpAddress uses FindRdpSession
 * when given the current-session value. The address and name queries return an empty string on
 * failure and report the Win32 error through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.RdpPlugIn
{
    class TSManager
    {
        /// <summary>
        /// Returns an empty or partial list if enumeration fails or any exception is thrown,
        /// because exceptions are swallowed here.
        /// </summary>
        private static List<Wtsapi32.WTS_SESSION_INFO> ListSessions()
        {
            var serverSessions = new List<Wtsapi32.WTS_SESSION_INFO>();
            var ppSessionInfo = IntPtr.Zero;
            int count = 0;
            try
            {
                // Reserved must be 0 and Version 1; a nonzero return means success, and count then
                // holds the number of entries.
                int retval = Wtsapi32.WTSEnumerateSessions(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 0, 1, ref ppSessionInfo, ref count);
                if (retval != 0)
                {
                    int dataSize = Marshal.SizeOf(typeof(Wtsapi32.WTS_SESSION_INFO));
                    // Walks the array by pointer arithmetic, with entry i at the base plus i times
                    // the entry size; with 12-byte entries in a 32-bit process, the third entry
                    // starts 24 bytes past the base.
                    long current = ppSessionInfo.ToInt64();
                    for (int i = 0; i < count; i++)
                    {
                        Wtsapi32.WTS_SESSION_INFO si = (Wtsapi32.WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(Wtsapi32.WTS_SESSION_INFO));
                        serverSessions.Add(si);
                        current += dataSize;
                    }
                }
            }
            catch (Exception)
            { }
            finally
            {
                // PtrToStructure has already copied each station name into a managed string, so
                // freeing here leaves the returned list valid.
                if (ppSessionInfo != IntPtr.Zero)
                {
                    Wtsapi32.WTSFreeMemory(ppSessionInfo);
                }
            }

            return serverSessions;
        }

        /// <summary>
        /// Returns -1 when no match is found. Without WaitForIpAddress it makes one pass. Otherwise
        /// it makes up to five passes, sleeping after each miss, about five seconds in the worst
        /// case.
        /// </summary>
        public static int FindRdpSession(bool WaitForIpAddress)
        {
            Log.TraceEntryExit("RdpPlugIn - FindRdpSession - entry: WaitForIpAddress = {0}", WaitForIpAddress);

            int rdpSessionId = -1;

            // retry for up to 5 seconds
            int retries = 0;
            while (retries++ < 5)
            {
                var sessions = ListSessions();
                foreach (Wtsapi32.WTS_SESSION_INFO si in sessions)
                {
                    Log.TraceMsg("RdpPlugIn - FindRdpSession WinStationName = {0}, SessionID = {1}, State = {2}", si.pWinStationName, si.SessionID, si.State);

                    // Substring match, so numbered station names that contain "RDP-Tcp" also
                    // match; the state check below filters out the listener.
                    int rdpTcpIndex = si.pWinStationName.IndexOf("RDP-Tcp");
                    if (rdpTcpIndex > -1)
                    {
                        // Only Active or Connected sessions count; the first one in enumeration
                        // order wins.
                        if (si.State == Wtsapi32.WTS_CONNECTSTATE_CLASS.WTSActive || si.State == Wtsapi32.WTS_CONNECTSTATE_CLASS.WTSConnected)
                        {
                            rdpSessionId = si.SessionID;
                            // This leaves only the foreach; the check below then stops the retry
                            // loop.
                            break;
                        }
                    }
                }

                // did we get an ID, and has the caller requested us to wait for an IP address?
                if (rdpSessionId != -1 || !WaitForIpAddress)
                {
                    break;
                }

                // wait for 1 second and try again ...
                Thread.Sleep(1000);
            }

            Log.TraceEntryExit("RdpPlugIn - FindRdpSession - exit: rdpSession {0}", rdpSessionId);
            return rdpSessionId;
        }

        /// <summary>
        /// Lengths are byte counts of the UTF-16 text, so "Hello" passes 10. Style 0 gives a plain
        /// OK box. Because bWait is false, the call returns without waiting and the response is
        /// ignored.
        /// </summary>
        public static bool SendMessage(int sessionId, string MessageTitle, string MessageBody, int TimeOut, out int lastError)
        {
            System.Text.Encoding unicode = System.Text.Encoding.Unicode;
            int unmanagedResult = 0;
            int Style = 0;
            bool retval = Wtsapi32.WTSSendMessage(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 
                sessionId, 
                MessageTitle, unicode.GetByteCount(MessageTitle), 
                MessageBody, unicode.GetByteCount(MessageBody), 
                Style, TimeOut, out unmanagedResult, false);

            if (retval == false)
            {
                lastError = Marshal.GetLastWin32Error();
            }
            else
            {
                lastError = 0;
            }

            return retval;
        }

        /// <summary>
        /// Returns an empty string when the query fails.
        /// </summary>
        public static string GetClientIpAddress(int sessionId, out int lastError)
        {
            IntPtr buf = IntPtr.Zero;
            UInt32 cbRet = 0;
            string IPAddress = string.Empty;

            // -1 == current session, get the rdp session
            if (sessionId == Wtsapi32.WTS_CURRENT_SESSION)
            {
                // This may wait about five seconds and can still return -1, which is then passed
                // to the query as is.
                sessionId = FindRdpSession(true);
            }

            bool retval = Wtsapi32.WTSQuerySessionInformation(
                            Wtsapi32.WTS_CURRENT_SERVER_HANDLE
                            , sessionId
                            , Wtsapi32.WTS_INFO_CLASS.WTSClientAddress
                            , out buf
                            , out cbRet);

            if (retval)
            {
                Wtsapi32.WTS_CLIENT_ADDRESS clientAddress;
                clientAddress= new Wtsapi32.WTS_CLIENT_ADDRESS();
                clientAddress = (Wtsapi32.WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(buf, clientAddress.GetType());
                IPAddress = clientAddress.Address[2] + "." + clientAddress.Address[3] + "." + clientAddress.Address[4] + "." + clientAddress.Address[5];
                lastError = 0;
                // The buffer is freed only on the success path.
                if (buf != IntPtr.Zero)
                {
                    Wtsapi32.WTSFreeMemory(buf);
                }
            }
            else
            {
                lastError = Marshal.GetLastWin32Error();
            }

            return IPAddress;
        }

        /// <summary>
        /// Unlike GetClientIpAddress, this passes sessionId straight to the query without resolving
        /// -1.
        /// </summary>
        public static string GetClientName(int sessionId, out int lastError)
        {
            IntPtr buf = IntPtr.Zero;
            UInt32 cbRet = 0;
            string Name = string.Empty;

            bool retval = Wtsapi32.WTSQuerySessionInformation(
                            Wtsapi32.WTS_CURRENT_SERVER_HANDLE
                            , sessionId
                            , Wtsapi32.WTS_INFO_CLASS.WTSClientName
                            , out buf
                            , out cbRet);

            if (retval)
            {
                // The buffer holds a null-terminated Unicode string, from the W entry point.
                Name = Marshal.PtrToStringUni(buf);
                lastError = 0;
                if (buf != IntPtr.Zero)
                {
                    Wtsapi32.WTSFreeMemory(buf);
                }
            }
            else
            {
                lastError = Marshal.GetLastWin32Error();
            }

            return Name;
        }
    }
}
