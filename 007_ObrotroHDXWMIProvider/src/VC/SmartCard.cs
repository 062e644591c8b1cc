using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Smart card channel of one session: one reader of the session (the named one, or the first)
    /// and the session's call counters, from the smart card instrumentation snapshot.
    /// </summary>
    internal class SmartCard : VirtualChannel
    {
        internal class _ReaderInfo
        {
            public string ReaderName { get; set; }
            public int UpdateSeqNumber { get; set; }
            public SmartCardState StateBitMask { get; set; }
            public byte[] Atr { get; set; }
        }

        internal class _SessionInfo
        {
            public int NumExecutedSCardCalls { get; set; }
            public int NumPendingGetStatusChanges { get; set; }
            public int NumPendingTransactions { get; set; }
            public int NumPendingResourceManagerQueryRunnings { get; set; }
        }

        /// <summary>
        /// Null when the snapshot has no such reader in the session.
        /// </summary>
        public _ReaderInfo ReaderInfo { get; private set; }

        /// <summary>
        /// Null when the snapshot has no reader in the session.
        /// </summary>
        public _SessionInfo SessionInfo { get; private set; }

        public SmartCard(UInt32 sessionID, string readerName, SmartCardSessions sessions)
        {
            try
            {
                Init("Smart card", "CTXSCRD", null, sessionID);
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }

            if (sessions == null)
            {
                LastError = "No smart card data";
                return;
            }
            SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES? reader = sessions.GetReader(sessionID, readerName);
            if (reader.HasValue)
            {
                SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES r = reader.Value;
                byte[] atr = new byte[Math.Min(r.AtrLength, (uint)r.Atr.Length)];
                Array.Copy(r.Atr, atr, atr.Length);
                ReaderInfo = new _ReaderInfo
                {
                    ReaderName = r.ReaderName,
                    UpdateSeqNumber = r.UpdateSeqNumber,
                    StateBitMask = (SmartCardState)r.StateBitMask,
                    Atr = atr
                };
                SessionInfo = new _SessionInfo
                {
                    NumExecutedSCardCalls = r.NumExecutedSCardCalls,
                    NumPendingGetStatusChanges = r.NumPendingGetStatusChanges,
                    NumPendingTransactions = r.NumPendingTransactions,
                    NumPendingResourceManagerQueryRunnings = r.NumPendingResourceManagerQueryRunnings
                };
            }
        }
    }

    /// <summary>
    /// A snapshot of the smart card instrumentation, taken at construction: the readers in use,
    /// by session. Throws when the instrumentation section does not exist.
    /// </summary>
    internal class SmartCardSessions
    {
        private readonly List<SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES> _readers = new List<SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES>();

        public SmartCardSessions()
        {
            SmartCardSharedMemory sm = new SmartCardSharedMemory();
            try
            {
                foreach (SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES r in sm.GetData())
                {
                    if (r.bInUse == 1)
                    {
                        _readers.Add(r);
                    }
                }
            }
            finally
            {
                sm.Detach();
            }
        }

        /// <summary>
        /// The reader names of the session, in the order of the section; empty when none.
        /// </summary>
        public List<string> GetDevicesForSessionID(UInt32 sessionID)
        {
            List<string> devices = new List<string>();
            foreach (SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES r in _readers)
            {
                if (r.SessionId == sessionID)
                {
                    devices.Add(r.ReaderName);
                }
            }
            return devices;
        }

        /// <summary>
        /// The named reader of the session, or its first reader when readerName is null.
        /// </summary>
        public SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES? GetReader(UInt32 sessionID, string readerName)
        {
            foreach (SmartCardSharedMemory.CTXSCARD_READER_PROPERTIES r in _readers)
            {
                if (r.SessionId == sessionID && (readerName == null || r.ReaderName == readerName))
                {
                    return r;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The section Global\ObrotroSmartCardInstrumentation: a 12-byte header, then one 276-byte
    /// record per reader.
    /// </summary>
    internal class SmartCardSharedMemory : SharedMemory
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CTXSCARD_READER_PROPERTIES
        {
            public UInt32 bInUse;
            public UInt32 SequenceNumber;
            public UInt32 SessionId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string ReaderName;
            public Int32 UpdateSeqNumber;
            public UInt32 StateBitMask;
            public UInt32 AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] Atr;
            public Int32 NumExecutedSCardCalls;
            public Int32 NumPendingGetStatusChanges;
            public Int32 NumPendingTransactions;
            public Int32 NumPendingResourceManagerQueryRunnings;
        }

        public CTXSCARD_READER_PROPERTIES[] GetData()
        {
            Open(@"Global\ObrotroSmartCardInstrumentation");
            return ReadRecords<PERFDATA_HEADER, CTXSCARD_READER_PROPERTIES>(h => h.nEntries);
        }

        public void Detach()
        {
            Close();
        }
    }
}
