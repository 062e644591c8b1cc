/*
 * Reads the Flash instrumentation block published in a named global file mapping. The block is a
 * fixed header followed by a packed array of per-session entries. Attach maps a read-only view.
 * GetData copies the header and then every entry into a list and marks the first active one.
 * Detach releases the view and the handle. The counter properties read the marked entry and return
 * zero when none is marked, so their values only make sense after GetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    internal class FlashSharedMemory : SharedMemory
    {
        #region Shared Memory Structure Handling
        /// <summary>
        /// Pack = 1 with three UInt32 fields makes the header 12 bytes. Session entries begin right
        /// after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXFLASH_PERFDATA_HEADER
        {
            public UInt32 nEntries;
            public UInt32 nInUseEntries;
            public UInt32 Mode;
        }

        /// <summary>
        /// Pack = 1 gives eight 4-byte fields plus one 8-byte field, so each entry takes 40 bytes.
        /// Entry i therefore starts at 12 + 40*i, for example 92 for i = 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXFLASH_SESSION_PROPERTIES
        {
            public UInt32 bInUse;
            public UInt32 SequenceNumber;
            public UInt32 SessionId;
            public Int32 numSubChannels;
            public UInt32 hdxFlashVersion;
            public UInt32 scriptingCallsBrowserToFlashPlayer;
            public UInt32 scriptingCallsFlashPlayerToBrowser;
            public UInt32 sscfFetches;
            public UInt64 sscfBytes;
        }

        #endregion

        private FlashSharedMemory.CTXFLASH_PERFDATA_HEADER _pvData = new FlashSharedMemory.CTXFLASH_PERFDATA_HEADER();

        private List<FlashSharedMemory.CTXFLASH_SESSION_PROPERTIES> _lSessionProperties = new List<CTXFLASH_SESSION_PROPERTIES>();

        /// <summary>
        /// -1 means no active entry. It is reset at the start of every GetData call.
        /// </summary>
        private int _activeSessionIndex = -1;


        public void Attach()
        {
            if (this.hHandle != IntPtr.Zero)
            {
                return;
            }

            string fileMapName = @"Global\ObrotroFlashInstrumentation";
            this.hHandle = Kernel32.OpenFileMapping((uint)Kernel32.FileMapAccess.FileMapRead, false, fileMapName);
            if (IntPtr.Zero == this.hHandle)
            {
                int errorId = Marshal.GetLastWin32Error();
                return;
            }
            UInt32 size = 0;
            // A size of zero maps the whole mapping, because the entry count is only known after
            // reading the header.
            this.pBuffer = Kernel32.MapViewOfFile(this.hHandle, Kernel32.FileMapAccess.FileMapRead, 0, 0, size);
        }

        public void Detach()
        {
            if (this.pBuffer != IntPtr.Zero)
            {
                Kernel32.UnmapViewOfFile(this.pBuffer);
            }
            if (this.hHandle != IntPtr.Zero)
            {
                Kernel32.CloseHandle(hHandle);
                this.hHandle = IntPtr.Zero;
            }
            this.pBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Every call rebuilds the list and the active index from the current contents of the view,
        /// so earlier results are discarded.
        /// </summary>
        public void GetData()
        {
            _activeSessionIndex = -1;
            _lSessionProperties.Clear();

            IntPtr p_buff = this.pBuffer;

            // get the header, first
            this._pvData = (CTXFLASH_PERFDATA_HEADER)Marshal.PtrToStructure(this.pBuffer, typeof(CTXFLASH_PERFDATA_HEADER));

            // now the get the session entries
            if (_pvData.nEntries > 0)
            {
                // pointer to session area
                Int64 p_session = p_buff.ToInt64() + Marshal.SizeOf(_pvData);

                // nEntries comes from shared memory and is trusted as given. Each step reads 40
                // bytes further into the view.
                for (UInt32 i = 0; i < _pvData.nEntries; ++i)
                {
                    //generate data structures
                    CTXFLASH_SESSION_PROPERTIES pv = new CTXFLASH_SESSION_PROPERTIES();
                    // The address is computed as a 64-bit integer, so pointer arithmetic stays
                    // correct in both 32-bit and 64-bit processes.
                    pv = (CTXFLASH_SESSION_PROPERTIES)Marshal.PtrToStructure(new IntPtr(p_session), pv.GetType());
                    p_session += Marshal.SizeOf(pv);
                    _lSessionProperties.Add(pv);

                    // The active entry is the first one that is in use and has a non-zero
                    // hdxFlashVersion. Later matching entries do not replace it.
                    if (pv.bInUse == 1)
                    {
                        if (pv.hdxFlashVersion > 0)
                        {
                            if (_activeSessionIndex < 0)
                            {
                                _activeSessionIndex = (int)i;
                            }
                        }
                    }
                    
                }
            }
        }

        #region properties
        /// <summary>
        /// These properties read from the list filled by GetData, not from the live view, so they
        /// stay readable after Detach.
        /// </summary>
        public int NumberSubChannels
        {
            get
            {
                if (_activeSessionIndex <= -1)
                {
                    return 0;
                }
                return _lSessionProperties[_activeSessionIndex].numSubChannels;
            }
        }
        public UInt32 HDXFlashVersion
        {
            get
            {
                if (_activeSessionIndex <= -1)
                {
                    return 0;
                }
                return _lSessionProperties[_activeSessionIndex].hdxFlashVersion;
            }
        }
        public UInt32 ScriptingCallsBrowserToFlashPlayer
        {
            get
            {
                if (_activeSessionIndex <= -1)
                {
                    return 0;
                }
                return _lSessionProperties[_activeSessionIndex].scriptingCallsBrowserToFlashPlayer;
            }
        }
        public UInt32 ScriptingCallsFlashPlayerToBrowser
        {
            get
            {
                if (_activeSessionIndex <= -1)
                {
                    return 0;
                }
                return _lSessionProperties[_activeSessionIndex].scriptingCallsFlashPlayerToBrowser;
            }
        }
        public UInt32 SscfFetches
        {
            get
            {
                if (_activeSessionIndex <= -1)
                {
                    return 0;
                }
                return _lSessionProperties[_activeSessionIndex].sscfFetches;
            }
        }
        public UInt64 sscfBytes
        {
            get
            {
                if (_activeSessionIndex <= -1)
                {
                    return 0;
                }
                return _lSessionProperties[_activeSessionIndex].sscfBytes;
            }
        }

        /// <summary>
        /// The setter lets callers point the properties at another entry. An index outside the list
        /// makes the getters throw.
        /// </summary>
        public int ActiveSessionIndex
        {
            get
            {
                return _activeSessionIndex;
            }
            set
            {
                _activeSessionIndex = value;
            }
        }

        /// <summary>
        /// This returns a copy of every entry read, including entries that are not in use. Callers
        /// filter on bInUse themselves.
        /// </summary>
        public FlashSharedMemory.CTXFLASH_SESSION_PROPERTIES[] SessionProperties 
        {
            get
            {
                return _lSessionProperties.ToArray();
            }
        }

        #endregion
    }
}
