using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Obrotro.HDX.WMI.Provider.Wfapi;
using Obrotro.HDX.WMI.Provider.x32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// A virtual channel of one session. Init opens the channel to see whether it is there; each
    /// channel class adds its policy and component data.
    /// </summary>
    internal class VirtualChannel
    {
        private readonly object _syncRoot = new object();
        private string _lastError;

        /// <summary>
        /// Channels count as enabled unless their policy says otherwise.
        /// </summary>
        protected bool _enabled = true;

        public string Description { get; private set; }
        public string Name { get; private set; }
        public string Service { get; private set; }
        public UInt32 SessionID { get; private set; }

        /// <summary>
        /// True once Init opened the channel in the session.
        /// </summary>
        public bool Present { get; private set; }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        /// <summary>
        /// Every assignment is also traced, so each error is logged even if a later one overwrites
        /// it.
        /// </summary>
        public string LastError
        {
            get { return _lastError; }
            set
            {
                _lastError = value;
                Trace.WriteLine(_lastError);
            }
        }

        public virtual bool IsAlwaysActive
        {
            get { return false; }
        }

        /// <summary>
        /// A channel that is not open is inactive; an open one is Unknown unless the channel class
        /// can tell.
        /// </summary>
        public virtual VirtualChannelActivity? Active
        {
            get { return Present ? VirtualChannelActivity.Unknown : VirtualChannelActivity.Inactive; }
        }

        /// <summary>
        /// Opens the channel vc (the 7-character ICA name) in the session and closes it again;
        /// throws when it cannot be opened. service names the service that serves the channel on
        /// this side, if any.
        /// </summary>
        protected void Init(string description, string vc, string service, UInt32 sessionID)
        {
            Description = description;
            Name = vc;
            Service = service;
            SessionID = sessionID;
            Present = false;

            IntPtr handle = IntPtr.Zero;
            if (Session.Instance.CurrentSessionType == SessionType.xd)
            {
                handle = PicaWsAPI.PICAVirtualOpen(IntPtr.Zero, sessionID, vc);
            }
            else if (Session.Instance.CurrentSessionType == SessionType.xa)
            {
                handle = IcaWsAPI.CtxWSVirtualChannelOpen(IntPtr.Zero, sessionID, vc);
            }
            if (handle == IntPtr.Zero)
            {
                throw new Exception(string.Format("Virtual channel {0} is not open in session {1} (error {2})",
                    vc.Trim(), sessionID, Marshal.GetLastWin32Error()));
            }

            Present = true;
            if (Session.Instance.CurrentSessionType == SessionType.xd)
            {
                Obrotro.Utils.Kernel32.Kernel32.CloseHandle(handle);
            }
            else
            {
                IcaWsAPI.CtxWSVirtualChannelClose(handle);
            }
        }
    }

    /// <summary>
    /// A named shared memory section that a component writes its counters into: the mapping
    /// handle and the mapped view.
    /// </summary>
    internal class SharedMemory
    {
        protected IntPtr hHandle = IntPtr.Zero;
        protected IntPtr pBuffer = IntPtr.Zero;

        /// <summary>
        /// Maps the section for reading; throws when it does not exist.
        /// </summary>
        protected void Open(string name)
        {
            if (IntPtr.Zero != this.hHandle)
            {
                return;
            }
            this.hHandle = Obrotro.Utils.Kernel32.Kernel32.OpenFileMapping((uint)Obrotro.Utils.Kernel32.Kernel32.FileMapAccess.FileMapRead, false, name);
            if (IntPtr.Zero == this.hHandle)
            {
                throw new Exception(string.Format("Attach error {0}", Marshal.GetLastWin32Error()));
            }
            this.pBuffer = Obrotro.Utils.Kernel32.Kernel32.MapViewOfFile(this.hHandle, Obrotro.Utils.Kernel32.Kernel32.FileMapAccess.FileMapRead, 0, 0, 0);
        }

        protected void Close()
        {
            if (IntPtr.Zero != this.pBuffer)
            {
                Obrotro.Utils.Kernel32.Kernel32.UnmapViewOfFile(this.pBuffer);
            }
            if (IntPtr.Zero != this.hHandle)
            {
                Obrotro.Utils.Kernel32.Kernel32.CloseHandle(this.hHandle);
                this.hHandle = IntPtr.Zero;
            }
            this.pBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Reads a header of type H and then its nEntries records of type T that follow it.
        /// </summary>
        protected T[] ReadRecords<H, T>(Func<H, uint> entries)
        {
            H header = (H)Marshal.PtrToStructure(this.pBuffer, typeof(H));
            uint count = entries(header);
            T[] records = new T[count];
            long p = this.pBuffer.ToInt64() + Marshal.SizeOf(typeof(H));
            for (uint i = 0; i < count; i++)
            {
                records[i] = (T)Marshal.PtrToStructure(new IntPtr(p), typeof(T));
                p += Marshal.SizeOf(typeof(T));
            }
            return records;
        }
    }

    /// <summary>
    /// The header that the instrumentation sections start with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PERFDATA_HEADER
    {
        public UInt32 nEntries;
        public UInt32 nInUseEntries;
        public UInt32 Mode;
    }
}
