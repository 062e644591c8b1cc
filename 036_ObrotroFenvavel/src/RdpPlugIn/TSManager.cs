/*
 * Uses the Windows Terminal Services API on the local server to find an active RDP session, show a
 * message box in it, and read the connected client's IP address and machine name. ListSessions
 * copies the native session array into a managed list and frees the native buffer, and
 * FindRdpSession scans that list. The other public methods take a session id, such as the one
 * FindRdpSession returns, and report failure through an out Win32 error code where 0 means
 * success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;


namespace Obrotro.Fenvavel.RdpPlugIn
{
    class TSManager
    {
        /// <summary>
        /// Returns one entry per session on the server; on any exception it returns the entries
        /// copied so far, which may be none.
        /// </summary>
        private static List<Wtsapi32.WTS_SESSION_INFO> ListSessions()
        {
            IntPtr ppSessionInfo = IntPtr.Zero;
            List<Wtsapi32.WTS_SESSION_INFO> lstSessionInfo = new List<Wtsapi32.WTS_SESSION_INFO>();

            IntPtr serverHandle = IntPtr.Zero;
            int count = 0;
            try
            {
                // Reserved must be 0 and Version 1; on success serverHandle points to count
                // contiguous WTS_SESSION_INFO records, and a zero result leaves the list empty.
                int kq = Wtsapi32.WTSEnumerateSessions(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 0, 1, ref serverHandle, ref count);
                if (kq != 0)
                {
                    // The record size is the stride between array elements, so the loop advances
                    // by exactly one struct per step.
                    int dataSize = Marshal.SizeOf(typeof(Wtsapi32.WTS_SESSION_INFO));
                    Int64 current = (Int64)serverHandle;

                    for (int i = 0; i < count; i++)
                    {
                        // The station name is marshalled into a managed string here, so entries
                        // stay valid after the native buffer is freed below.
                        Wtsapi32.WTS_SESSION_INFO si = (Wtsapi32.WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(Wtsapi32.WTS_SESSION_INFO)); 
                        lstSessionInfo.Add(si);
                        current += dataSize;
                    }
                }
            }

            catch (Exception ex)
            {
            }
            finally
            {
                // The buffer belongs to the API and must go back through WTSFreeMemory, not the
                // managed heap.
                if (serverHandle != IntPtr.Zero)
                    Wtsapi32.WTSFreeMemory(serverHandle);
            }
            return lstSessionInfo;
        }

        /// <summary>
        /// Returns the id of the first session whose station name contains "RDP-Tcp" and whose
        /// state is WTSActive, or -1 if none matches. For example, sessions 0 "Services"
        /// (disconnected) and 2 "RDP-Tcp#3" (active) give 2; a listener named "RDP-Tcp" fails the
        /// state test.
        /// </summary>
        public static int FindRdpSession()
        {
            int kq = -1;
            List<Wtsapi32.WTS_SESSION_INFO> lstSessions = ListSessions();
            foreach (Wtsapi32.WTS_SESSION_INFO si in lstSessions)
            {
                int match = si.pWinStationName.IndexOf("RDP-Tcp");
                if (match > -1 && si.State == Wtsapi32.WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    kq = si.SessionID;
                    break;
                };
            };
            return kq;
        }

        /// <summary>
        /// Lengths are UTF-16 byte counts, not character counts: "Hi" gives 4. Style 0 is MB_OK,
        /// and bWait false returns without waiting for the user.
        /// </summary>
        public static bool SendMessage(int sessionId, string MessageTitle, string MessageBody, int TimeOut, out int lastError)
        {
            System.Text.Encoding enc = System.Text.Encoding.Unicode;

            int resp = 0;
            uint style = 0;

            

            bool kq = Wtsapi32.WTSSendMessage(Wtsapi32.WTS_CURRENT_SERVER_HANDLE,
                                                    sessionId,
                                                    MessageTitle,
                                                    enc.GetByteCount(MessageTitle),
                                                    MessageBody,
                                                    enc.GetByteCount(MessageBody),
                                                    (int)style,
                                                    TimeOut,
                                                    out resp,
                                                    false);
            
            if (!kq)
            {
                // Read right after the call so no later interop call overwrites the error that
                // SetLastError saved.
                lastError = Marshal.GetLastWin32Error();
            }
            else
            {
                lastError = 0;
            };
            return kq;
        }

        public static string GetClientIpAddress(int sessionId, out int lastError)
        {
            IntPtr addr = IntPtr.Zero;
            uint count = 0;
            string clientIPAddress = String.Empty;

            bool kq = Wtsapi32.WTSQuerySessionInformation(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 
                                                        sessionId, 
                                                        Wtsapi32.WTS_INFO_CLASS.WTSClientAddress, 
                                                        out addr, 
                                                        out count);
            if (kq)
            {
                Wtsapi32.WTS_CLIENT_ADDRESS ca; 
                ca = new Wtsapi32.WTS_CLIENT_ADDRESS();
                ca = (Wtsapi32.WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(addr, ca.GetType());
                clientIPAddress = ca.Address[2] + "." + ca.Address[3] + "." + ca.Address[4] + "." + ca.Address[5];
                lastError = 0;
            }
            else
            {
                lastError = Marshal.GetLastWin32Error();
            };
            return clientIPAddress;
        }

        public static string GetClientName(int sessionId, out int lastError)
        {
            IntPtr addr = IntPtr.Zero;
            uint count = 0;
            string clientName = String.Empty;

            bool kq = Wtsapi32.WTSQuerySessionInformation(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 
                                                        sessionId, 
                                                        Wtsapi32.WTS_INFO_CLASS.WTSClientName, 
                                                        out addr, 
                                                        out count);
            if (kq)
            {
                // The buffer comes from the W entry point, so it holds a null-terminated UTF-16
                // name, which PtrToStringAuto reads as Unicode on Windows.
                clientName = Marshal.PtrToStringAuto(addr);
                lastError = 0;
            }
            else
            {
                lastError = Marshal.GetLastWin32Error();
            };
            return clientName;
        }
    }
}
