/*
 * Describes the multimedia redirection channel of one session by combining its last event log
 * entry, channel initialization, policy values, a registry bandwidth setting and one stream from a
 * shared-memory snapshot. MediaStreamSessionStreams reads the instrumentation section once through
 * MediaStreamSharedMemory, copies each in-use record into a MediaStreamSessionStreamInfo and
 * detaches. MediaStream instances then pick their stream from that list by session, process and
 * stream id. Each loading step in the MediaStream constructor has its own catch, so a failure only
 * sets LastError and the later steps still run. Active reports the chosen stream's state and falls
 * back to the base channel when no stream matched.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obrotro.ICA;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// The raw StreamState is cast directly, so 0 maps to Stopped, 1 to Paused and 2 to Running,
    /// while other numbers become unnamed enum values.
    /// </summary>
    internal enum MediaStreamState
    {
        Stopped,
        Paused,
        Running
    }

    /// <summary>
    /// The raw StreamType is cast the same way: 0 is Unknown, 1 is Audio and 2 is Video.
    /// </summary>
    internal enum MediaStreamType
    {
        Unknown,
        Audio,
        Video
    }

    /// <summary>
    /// One media stream of a session: its counters and its media format before (Original) and
    /// after (Transformed) the server-side transform.
    /// </summary>
    internal class MediaStreamSessionStreamInfo
    {
        public uint SessionID { get; set; }
        public uint ProcessID { get; set; }
        public uint StreamID { get; set; }
        public uint ContextID { get; set; }
        public bool Connected { get; set; }
        public MediaStreamState StreamState { get; set; }
        public MediaStreamType StreamType { get; set; }
        public uint TransformApplied { get; set; }
        public uint TweaksApplied { get; set; }
        public uint FlowControlVersion { get; set; }
        /// <summary>
        /// SamplesSent, SamplesAckd and BytesSent are the counter values at the moment the snapshot
        /// was taken, not live values.
        /// </summary>
        public uint SamplesSent { get; set; }
        public uint SamplesAckd { get; set; }
        public uint BytesSent { get; set; }

        public Guid OriginalMajorType { get; set; }
        public Guid OriginalSubType { get; set; }
        public Guid OriginalFormat { get; set; }
        public uint OriginalCompressionLevel { get; set; }
        public bool OriginalFixedSizeSamples { get; set; }
        public bool OriginalTemporalCompression { get; set; }
        public uint OriginalSampleByteCount { get; set; }
        public uint OriginalAllocCBuffers { get; set; }
        public uint OriginalAllocBufSize { get; set; }
        public uint OriginalFormatBlockLength { get; set; }
        /// <summary>
        /// This holds only the used bytes of the 128-byte block. When OriginalFormatBlockLength
        /// exceeds 128, the array's length is smaller than that field.
        /// </summary>
        public byte[] OriginalFormatBlock { get; set; }

        public Guid TransformedMajorType { get; set; }
        public Guid TransformedSubType { get; set; }
        public Guid TransformedFormat { get; set; }
        public uint TransformedCompressionLevel { get; set; }
        public bool TransformedFixedSizeSamples { get; set; }
        public bool TransformedTemporalCompression { get; set; }
        public uint TransformedSampleByteCount { get; set; }
        public uint TransformedAllocCBuffers { get; set; }
        public uint TransformedAllocBufSize { get; set; }
        public uint TransformedFormatBlockLength { get; set; }
        public byte[] TransformedFormatBlock { get; set; }
    }

    /// <summary>
    /// The media stream (multimedia redirection) channel of one session: one stream, its policies
    /// and the minimum bandwidth setting.
    /// </summary>
    internal class MediaStream : VirtualChannel
    {
        /// <summary>
        /// The path is opened under HKLM.
        /// </summary>
        internal const string SettingsKey = @"SOFTWARE\Obrotro\HdxMediaStream";

        internal class _Registry
        {
            /// <summary>
            /// Stays 0 when the key or the value is absent.
            /// </summary>
            public float MinimumBandwidth { get; private set; }

            public void Load()
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SettingsKey, false))
                {
                    object value = (key == null) ? null : key.GetValue("MinimumBandwidth");
                    if (value != null)
                    {
                        // Invariant culture lets both DWORD values and text such as "1.5" convert
                        // the same way on any locale. Text that does not parse throws, and the
                        // MediaStream constructor catches it.
                        MinimumBandwidth = Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        internal class _Policy
        {
            public bool Enabled { get; private set; }
            public int RAVEBufferSize { get; private set; }
            public int LimitBw { get; private set; }
            public int LimitBwPercent { get; private set; }

            public void Load(UInt32 sessionID)
            {
                MultimediaPoliciesAccessors mm = new MultimediaPoliciesAccessors((int)sessionID);
                VCPoliciesAccessors vc = new VCPoliciesAccessors((int)sessionID);
                // Enabled also becomes the channel's enabled flag in the MediaStream constructor.
                Enabled = mm.EnableRAVE;
                RAVEBufferSize = mm.RAVEBufferSize;
                LimitBw = vc.LimitRAVEBw;
                LimitBwPercent = vc.LimitRAVEBwPercent;
            }
        }

        /// <summary>
        /// A field named Registry hides the Microsoft.Win32.Registry class inside MediaStream, so
        /// _Registry.Load has to spell out the full namespace.
        /// </summary>
        public _Registry Registry = new _Registry();
        public _Policy Policy = new _Policy();

        /// <summary>
        /// Null when the snapshot has no such stream.
        /// </summary>
        public MediaStreamSessionStreamInfo StreamInfo { get; private set; }

        /// <summary>
        /// Starts as an empty entry and is replaced only when a lookup returns non-null, so it is
        /// never null after construction.
        /// </summary>
        public ObrotroEventLogEntry LastEventLogEntry { get; private set; }

        /// <summary>
        /// The stream (processID, streamID) of the session from the snapshot, or the session's
        /// first stream when the ids are null.
        /// </summary>
        public MediaStream(UInt32 sessionID, UInt32? processID, UInt32? streamID, MediaStreamSessionStreams sessions)
        {
            // The default is set first so that a failed or empty log lookup still leaves an entry.
            LastEventLogEntry = new ObrotroEventLogEntry();
            try
            {
                if (Environment.OSVersion.Version > new Version(6, 0))
                {
                    // Newer systems read the named admin channel, and older ones read the
                    // Application log by source name.
                    LastEventLogEntry = ObrotroEventLog.GetLastEvent("Obrotro-Multimedia-MediaStream/Admin", "Obrotro-Multimedia-MediaStream") ?? LastEventLogEntry;
                }
                else
                {
                    LastEventLogEntry = ObrotroEventLog.GetLastEventLogLegacy("Application", "Obrotro HDX MediaStream") ?? LastEventLogEntry;
                }
            }
            catch (Exception e) { LastError = "Failed to GetLastEventLogEntry: " + e.Message; }

            // The channel name is padded with spaces to seven characters, like the other channel
            // names. If Init fails, the error is recorded and the remaining steps still run.
            try { Init("HDX MediaStream", "CTXMM  ", null, sessionID); } catch (Exception e) { LastError = e.Message; }
            // _enabled is set only after Policy.Load succeeds; on failure it keeps its earlier
            // value.
            try { Policy.Load(sessionID); _enabled = Policy.Enabled; }
            catch (Exception e) { LastError = "Failed to load media stream policy data: " + e.Message; }
            try { Registry.Load(); }
            catch (Exception e) { LastError = "Failed to load media stream settings: " + e.Message; }

            // Without a snapshot StreamInfo stays null, so Active falls back to the base class.
            if (sessions == null)
            {
                LastError = "No media stream data";
                return;
            }
            foreach (MediaStreamSessionStreamInfo stream in sessions.GetStreamsForSession(sessionID))
            {
                // A null id matches any value, so with both ids null the first stream of the
                // session wins. For example, processID 1200 with a null streamID picks the first
                // stream owned by process 1200.
                if ((!processID.HasValue || stream.ProcessID == processID) && (!streamID.HasValue || stream.StreamID == streamID))
                {
                    StreamInfo = stream;
                    break;
                }
            }
        }

        public override VirtualChannelActivity? Active
        {
            get
            {
                if (StreamInfo == null)
                    return base.Active;
                // Only Running counts as active; Paused, Stopped and unnamed states all report
                // Inactive.
                return StreamInfo.StreamState == MediaStreamState.Running ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
            }
        }
    }

    /// <summary>
    /// A snapshot of the media stream instrumentation, taken at construction: the streams in use.
    /// Throws when the instrumentation section does not exist.
    /// </summary>
    internal class MediaStreamSessionStreams
    {
        /// <summary>
        /// Filled once in the constructor and never changed afterwards.
        /// </summary>
        private readonly List<MediaStreamSessionStreamInfo> _streams = new List<MediaStreamSessionStreamInfo>();

        public MediaStreamSessionStreams()
        {
            MediaStreamSharedMemory sm = new MediaStreamSharedMemory();
            try
            {
                // GetData opens the section and returns its records. Detach in the finally block
                // closes the section even when reading or copying throws.
                foreach (MediaStreamSharedMemory.CTXMM_STREAM_PROPERTIES s in sm.GetData())
                {
                    // Only records whose bInUse is exactly 1 are kept; any other value skips the
                    // record.
                    if (s.bInUse != 1)
                    {
                        continue;
                    }
                    // Each record is copied field by field: 0/nonzero flags become bools, and the
                    // format blocks are trimmed by Block().
                    MediaStreamSessionStreamInfo info = new MediaStreamSessionStreamInfo
                    {
                        SessionID = s.SessionId,
                        ProcessID = s.ProcessId,
                        StreamID = s.StreamId,
                        ContextID = s.ContextId,
                        Connected = s.bConnected != 0,
                        StreamState = (MediaStreamState)s.StreamState,
                        StreamType = (MediaStreamType)s.StreamType,
                        TransformApplied = s.TransformApplied,
                        TweaksApplied = s.TweaksApplied,
                        FlowControlVersion = s.FlowControlVersion,
                        SamplesSent = s.SamplesSent,
                        SamplesAckd = s.SamplesAckd,
                        BytesSent = s.BytesSent,

                        OriginalMajorType = s.Original.MajorType,
                        OriginalSubType = s.Original.SubType,
                        OriginalFormat = s.Original.FormatType,
                        OriginalCompressionLevel = s.Original.CompressionLevel,
                        OriginalFixedSizeSamples = s.Original.bFixedSizeSamples != 0,
                        OriginalTemporalCompression = s.Original.bTemporalCompression != 0,
                        OriginalSampleByteCount = s.Original.SampleByteCount,
                        OriginalAllocCBuffers = s.Original.AllocCBuffers,
                        OriginalAllocBufSize = s.Original.AllocBufSize,
                        OriginalFormatBlockLength = s.Original.FormatBlockLength,
                        OriginalFormatBlock = s.Original.Block(),

                        TransformedMajorType = s.Transformed.MajorType,
                        TransformedSubType = s.Transformed.SubType,
                        TransformedFormat = s.Transformed.FormatType,
                        TransformedCompressionLevel = s.Transformed.CompressionLevel,
                        TransformedFixedSizeSamples = s.Transformed.bFixedSizeSamples != 0,
                        TransformedTemporalCompression = s.Transformed.bTemporalCompression != 0,
                        TransformedSampleByteCount = s.Transformed.SampleByteCount,
                        TransformedAllocCBuffers = s.Transformed.AllocCBuffers,
                        TransformedAllocBufSize = s.Transformed.AllocBufSize,
                        TransformedFormatBlockLength = s.Transformed.FormatBlockLength,
                        TransformedFormatBlock = s.Transformed.Block()
                    };
                    _streams.Add(info);
                }
            }
            finally
            {
                sm.Detach();
            }
        }

        /// <summary>
        /// The streams of the session in the order of the section; empty when none.
        /// </summary>
        public List<MediaStreamSessionStreamInfo> GetStreamsForSession(UInt32 sessionID)
        {
            // FindAll returns a new list, so adding or removing items there does not change the
            // snapshot.
            return _streams.FindAll(s => s.SessionID == sessionID);
        }
    }

    /// <summary>
    /// The section Global\ObrotroMediaStreamInstrumentation: a 12-byte header, then one 468-byte
    /// record per stream (fifteen 4-byte fields, then the two 204-byte formats).
    /// </summary>
    internal class MediaStreamSharedMemory : SharedMemory
    {
        /// <summary>
        /// Sequential layout with Pack = 1 makes this struct 204 bytes: three 16-byte GUIDs, seven
        /// 4-byte fields and the 128-byte block. The field order and sizes must stay as they are to
        /// match the section.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CTXMM_MEDIA_FORMAT
        {
            public Guid MajorType;
            public Guid SubType;
            public Guid FormatType;
            public UInt32 CompressionLevel;
            public UInt32 bFixedSizeSamples;
            public UInt32 bTemporalCompression;
            public UInt32 SampleByteCount;
            public UInt32 AllocCBuffers;
            public UInt32 AllocBufSize;
            public UInt32 FormatBlockLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] FormatBlock;

            /// <summary>
            /// The used part of the format block.
            /// </summary>
            public byte[] Block()
            {
                // The length is FormatBlockLength capped at 128: a length of 22 gives the first 22
                // bytes, and a length of 500 gives all 128.
                byte[] block = new byte[Math.Min(FormatBlockLength, (uint)FormatBlock.Length)];
                Array.Copy(FormatBlock, block, block.Length);
                return block;
            }
        }

        /// <summary>
        /// Fifteen 4-byte fields (60 bytes) plus two 204-byte formats give the 468-byte record, so
        /// any field added, removed or reordered shifts every following record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CTXMM_STREAM_PROPERTIES
        {
            /// <summary>
            /// The value 1 marks a live slot; see the filter in MediaStreamSessionStreams.
            /// </summary>
            public UInt32 bInUse;
            public UInt32 SequenceNumber;
            public UInt32 SessionId;
            public UInt32 ProcessId;
            public UInt32 StreamId;
            public UInt32 ContextId;
            public UInt32 bConnected;
            public UInt32 StreamState;
            public UInt32 StreamType;
            public UInt32 TransformApplied;
            public UInt32 TweaksApplied;
            public UInt32 FlowControlVersion;
            public UInt32 SamplesSent;
            public UInt32 SamplesAckd;
            public UInt32 BytesSent;
            public CTXMM_MEDIA_FORMAT Original;
            public CTXMM_MEDIA_FORMAT Transformed;
        }

        public CTXMM_STREAM_PROPERTIES[] GetData()
        {
            Open(@"Global\ObrotroMediaStreamInstrumentation");
            // The lambda supplies the record count from the header's nEntries field.
            return ReadRecords<PERFDATA_HEADER, CTXMM_STREAM_PROPERTIES>(h => h.nEntries);
        }

        /// <summary>
        /// MediaStreamSessionStreams calls this in its finally block after GetData.
        /// </summary>
        public void Detach()
        {
            Close();
        }
    }
}
