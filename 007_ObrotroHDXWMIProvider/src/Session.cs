using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Obrotro.HDX.WMI.Provider.x32;

namespace Obrotro.HDX.WMI.Provider
{
    /// <summary>
    /// The product the provider runs in: xd is the virtual desktop agent (the PICA API is there),
    /// xa the application server (ICA sessions through wfapi).
    /// </summary>
    internal enum SessionType
    {
        xa,
        xd
    }

    /// <summary>
    /// Connect states as WTS reports them; 0 (Active) is also what the session class reports
    /// when it has no data.
    /// </summary>
    internal enum SessionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }

    /// <summary>
    /// What the product classes have in common.
    /// </summary>
    internal interface IProduct
    {
        bool IsInstalled { get; }
        string Version { get; }
        string InstallDir { get; }
        string LastError { get; set; }
    }

    /// <summary>
    /// One session of this machine as WTS reports it.
    /// </summary>
    internal class SessionInfo
    {
        public uint SessionID { get; set; }
        public string StationName { get; set; }
        public SessionState State { get; set; }
        public string ClientName { get; set; }
        public string ClientIP { get; set; }
        public int ProductID { get; set; }
        public int EncryptionLevel { get; set; }
    }

    /// <summary>
    /// The sessions of this machine and the session and product the provider runs in. The current
    /// session and product are found once; the session list is read anew on every call.
    /// </summary>
    internal class Session
    {
        static readonly object _lock = new object();
        static Session _instance;

        public static Session Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new Session();
                    }
                    return _instance;
                }
            }
        }

        public uint CurrentSessionId { get; private set; }
        public SessionType CurrentSessionType { get; private set; }

        private Session()
        {
            // The PICA API is installed with the desktop agent only, so its presence tells the
            // product; it also knows the session we run in.
            try
            {
                uint sessionId = 0;
                if (PicaWsAPI.PICAGetCurrentSessionId(ref sessionId) == 0)
                {
                    CurrentSessionId = sessionId;
                }
                else
                {
                    CurrentSessionId = ProcessSessionId();
                }
                CurrentSessionType = SessionType.xd;
            }
            catch (Exception x)
            {
                Trace.WriteLine("PICA API not available, assuming xa: " + x.Message);
                CurrentSessionType = SessionType.xa;
                CurrentSessionId = ProcessSessionId();
            }
        }

        static uint ProcessSessionId()
        {
            try
            {
                return (uint)Process.GetCurrentProcess().SessionId;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The sessions WTS lists, without the listeners. Null when WTS cannot be asked.
        /// </summary>
        public SessionInfo[] GetSessions()
        {
            IntPtr buffer = IntPtr.Zero;
            int count = 0;
            try
            {
                if (WtsApi.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref buffer, ref count) == 0)
                {
                    Trace.WriteLine("WTSEnumerateSessions failed: " + Marshal.GetLastWin32Error());
                    return null;
                }

                List<SessionInfo> sessions = new List<SessionInfo>();
                int size = Marshal.SizeOf(typeof(WtsApi.WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    WtsApi.WTS_SESSION_INFO si = (WtsApi.WTS_SESSION_INFO)Marshal.PtrToStructure(
                        new IntPtr(buffer.ToInt64() + i * size), typeof(WtsApi.WTS_SESSION_INFO));
                    if ((SessionState)si.State == SessionState.Listen)
                    {
                        continue;
                    }
                    sessions.Add(new SessionInfo
                    {
                        SessionID = (uint)si.SessionId,
                        StationName = si.WinStationName,
                        State = (SessionState)si.State,
                        ClientName = WtsApi.QueryString(si.SessionId, WtsApi.WTSClientName),
                        ClientIP = WtsApi.QueryClientAddress(si.SessionId),
                        ProductID = WtsApi.QueryShort(si.SessionId, WtsApi.WTSClientProductId),
                        EncryptionLevel = WtsApi.QueryEncryptionLevel(si.SessionId)
                    });
                }
                return sessions.ToArray();
            }
            catch (Exception x)
            {
                Trace.WriteLine("Failed to enumerate the sessions: " + x.Message);
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    WtsApi.WTSFreeMemory(buffer);
                }
            }
        }
    }

    /// <summary>
    /// The session queries of wtsapi32.
    /// </summary>
    internal static class WtsApi
    {
        public const int WTSClientName = 10;
        public const int WTSClientProductId = 12;
        public const int WTSClientAddress = 14;
        public const int WTSClientInfo = 23;

        /// <summary>
        /// Byte offset of EncryptionLevel in WTSCLIENTW: five WCHAR arrays of 21, 18, 21, 261 and
        /// 261 characters come first.
        /// </summary>
        const int WTSCLIENT_ENCRYPTIONLEVEL_OFFSET = (21 + 18 + 21 + 261 + 261) * 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTS_SESSION_INFO
        {
            public int SessionId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string WinStationName;
            public int State;
        }

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        static IntPtr Query(int sessionId, int infoClass, out uint bytes)
        {
            IntPtr buffer;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes))
            {
                return IntPtr.Zero;
            }
            return buffer;
        }

        public static string QueryString(int sessionId, int infoClass)
        {
            uint bytes;
            IntPtr buffer = Query(sessionId, infoClass, out bytes);
            if (buffer == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUni(buffer); }
            finally { WTSFreeMemory(buffer); }
        }

        public static int QueryShort(int sessionId, int infoClass)
        {
            uint bytes;
            IntPtr buffer = Query(sessionId, infoClass, out bytes);
            if (buffer == IntPtr.Zero) return 0;
            try { return bytes >= 2 ? (ushort)Marshal.ReadInt16(buffer) : 0; }
            finally { WTSFreeMemory(buffer); }
        }

        /// <summary>
        /// WTS_CLIENT_ADDRESS: the address family, then the address bytes; an IPv4 address stands
        /// in bytes 2 to 5.
        /// </summary>
        public static string QueryClientAddress(int sessionId)
        {
            uint bytes;
            IntPtr buffer = Query(sessionId, WTSClientAddress, out bytes);
            if (buffer == IntPtr.Zero) return null;
            try
            {
                const int AF_INET = 2;
                if (bytes < 24 || Marshal.ReadInt32(buffer) != AF_INET) return null;
                return string.Format("{0}.{1}.{2}.{3}", Marshal.ReadByte(buffer, 6), Marshal.ReadByte(buffer, 7),
                    Marshal.ReadByte(buffer, 8), Marshal.ReadByte(buffer, 9));
            }
            finally { WTSFreeMemory(buffer); }
        }

        public static int QueryEncryptionLevel(int sessionId)
        {
            uint bytes;
            IntPtr buffer = Query(sessionId, WTSClientInfo, out bytes);
            if (buffer == IntPtr.Zero) return 0;
            try { return bytes > WTSCLIENT_ENCRYPTIONLEVEL_OFFSET ? Marshal.ReadByte(buffer, WTSCLIENT_ENCRYPTIONLEVEL_OFFSET) : 0; }
            finally { WTSFreeMemory(buffer); }
        }
    }
}
