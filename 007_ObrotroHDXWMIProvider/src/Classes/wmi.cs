/*
 * Publishes media stream, network and printer readings as WMI classes through
 * System.Management.Instrumentation. Each area has three classes. A Base class holds a wrapped
 * data object and exposes probe properties over it. A Singleton subclass binds with no arguments,
 * using the inherited _sessionID. An _Enum subclass is keyed by session, and for media streams
 * also by process and stream, and its static enumerator yields one instance per session or stream.
 * Every constructor catches exceptions and stores the message in _lastError, so binding an
 * instance does not throw. When the wrapped object stays null, the probes fall back to 0, false or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Management.Instrumentation;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;
using Obrotro.HDX.WMI.Provider;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Shared probe surface for the media stream classes. Subclasses only have to fill
    /// _mediaStream, and every Component_, Registry_ and Policy_ property reads from it.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Mediastream_Base")]
    internal class Obrotro_VirtualChannel_Mediastream_Base : Obrotro_VirtualChannel_Ex
    {
        /// <summary>
        /// Set by the subclass constructors, and left null if MediaStream construction throws.
        /// Every probe checks for null first, so a failed bind reports 0, false or null rather than
        /// throwing. Those defaults cannot be told apart from a real zero value.
        /// </summary>
        protected MediaStream _mediaStream;

        // Component_ section

        [ManagementProbe]
        public virtual uint Component_StreamID
        {
            get
            {
                // Every Component_ probe checks both the stream and its StreamInfo, because
                // StreamInfo can be null even when the MediaStream object exists. Numeric probes
                // return 0, booleans return false, and strings and arrays return null.
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.StreamID;
            }
        }

        [ManagementProbe]
        public virtual uint Component_ProcessID
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.ProcessID;
            }
        }

        [ManagementProbe]
        public virtual uint Component_ContextID
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.ContextID;
            }
        }

        [ManagementProbe]
        public virtual bool Component_Connected
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return false;

                return _mediaStream.StreamInfo.Connected;
            }
        }

        [ManagementProbe]
        public virtual string Component_StreamState
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                // Enum-like and structured StreamInfo fields are exposed as their ToString text,
                // so WMI consumers receive a string rather than the underlying type.
                return _mediaStream.StreamInfo.StreamState.ToString();
            }
        }

        [ManagementProbe]
        public virtual string Component_StreamType
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.StreamType.ToString();
            }
        }

        [ManagementProbe]
        public virtual uint Component_TransformApplied
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.TransformApplied;
            }
        }

        [ManagementProbe]
        public virtual uint Component_TweaksApplied
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.TweaksApplied;
            }
        }

        [ManagementProbe]
        public virtual string Component_FlowControlVersion
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.FlowControlVersion.ToString();
            }
        }

        [ManagementProbe]
        public virtual uint Component_SamplesSent
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.SamplesSent;
            }
        }

        [ManagementProbe]
        public virtual uint Component_SamplesAckd
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.SamplesAckd;
            }
        }

        [ManagementProbe]
        public virtual uint Component_BytesSent
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.BytesSent;
            }
        }

        [ManagementProbe]
        public virtual string Component_OriginalMajorType
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.OriginalMajorType.ToString();
            }
        }

		[ManagementProbe]
		public virtual string Component_OriginalSubType
		{
			get
			{
				if (_mediaStream == null || _mediaStream.StreamInfo == null)
					return null;

				return _mediaStream.StreamInfo.OriginalSubType.ToString();
			}
		}

		[ManagementProbe]
		public virtual string Component_OriginalFormat
		{
			get
			{
				if (_mediaStream == null || _mediaStream.StreamInfo == null)
					return null;

				return _mediaStream.StreamInfo.OriginalFormat.ToString();
			}
		}

        [ManagementProbe]
        public virtual string Component_OriginalCompressionLevel
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.OriginalCompressionLevel.ToString();
            }
        }

        [ManagementProbe]
        public virtual bool Component_OriginalFixedSizeSamples
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return false;

                return _mediaStream.StreamInfo.OriginalFixedSizeSamples;
            }
        }

        [ManagementProbe]
        public virtual bool Component_OriginalTemporalCompression
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return false;

                return _mediaStream.StreamInfo.OriginalTemporalCompression;
            }
        }

        [ManagementProbe]
        public virtual uint Component_OriginalSampleByteCount
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.OriginalSampleByteCount;
            }
        }

        [ManagementProbe]
        public virtual uint Component_OriginalAllocCBuffers
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.OriginalAllocCBuffers;
            }
        }


        [ManagementProbe]
        public virtual uint Component_OriginalAllocBufSize
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.OriginalAllocBufSize;
            }
        }

        /// <summary>
        /// The length is reported as its own probe next to the raw block that follows.
        /// </summary>
        [ManagementProbe]
        public virtual uint Component_OriginalFormatBlockLength
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.OriginalFormatBlockLength;
            }
        }

        [ManagementProbe]
        public virtual byte[] Component_OriginalFormatBlock
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                // The byte array is handed to WMI exactly as StreamInfo exposes it, with no
                // conversion.
                return _mediaStream.StreamInfo.OriginalFormatBlock;
            }
        }

        /// <summary>
        /// The Transformed probes mirror the Original ones field for field, so the two media
        /// formats can be compared property by property.
        /// </summary>
        [ManagementProbe]
        public virtual string Component_TransformedMajorType
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.TransformedMajorType.ToString();
            }
        }

		[ManagementProbe]
		public virtual string Component_TransformedSubType
		{
			get
			{
				if (_mediaStream == null || _mediaStream.StreamInfo == null)
					return null;

				return _mediaStream.StreamInfo.TransformedSubType.ToString();
			}
		}

		[ManagementProbe]
		public virtual string Component_TransformedFormat
		{
			get
			{
				if (_mediaStream == null || _mediaStream.StreamInfo == null)
					return null;

				return _mediaStream.StreamInfo.TransformedFormat.ToString();
			}
		}

        [ManagementProbe]
        public virtual string Component_TransformedCompressionLevel
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.TransformedCompressionLevel.ToString();
            }
        }

        [ManagementProbe]
        public virtual bool Component_TransformedFixedSizeSamples
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return false;

                return _mediaStream.StreamInfo.TransformedFixedSizeSamples;
            }
        }

        [ManagementProbe]
        public virtual bool Component_TransformedTemporalCompression
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return false;

                return _mediaStream.StreamInfo.TransformedTemporalCompression;
            }
        }

        [ManagementProbe]
        public virtual uint Component_TransformedSampleByteCount
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.TransformedSampleByteCount;
            }
        }

        [ManagementProbe]
        public virtual uint Component_TransformedAllocCBuffers
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.TransformedAllocCBuffers;
            }
        }


        [ManagementProbe]
        public virtual uint Component_TransformedAllocBufSize
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.TransformedAllocBufSize;
            }
        }

        [ManagementProbe]
        public virtual uint Component_TransformedFormatBlockLength
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return 0;

                return _mediaStream.StreamInfo.TransformedFormatBlockLength;
            }
        }

        [ManagementProbe]
        public virtual byte[] Component_TransformedFormatBlock
        {
            get
            {
                if (_mediaStream == null || _mediaStream.StreamInfo == null)
                    return null;

                return _mediaStream.StreamInfo.TransformedFormatBlock;
            }
        }

        // Registry_ section

        [ManagementProbe]
        public float Registry_MinimumBandWidth
        {
            get
            {
                // This guard checks Registry rather than StreamInfo, so registry values are still
                // reported when stream information is missing, and the reverse.
                if (_mediaStream == null || _mediaStream.Registry == null)
                    return 0.0f;

                return _mediaStream.Registry.MinimumBandwidth;
            }
        }

        // Policy_ section

        [ManagementProbe]
        public int Policy_RAVEBufferSize
        {
            get
            {
                // Policy probes check only Policy, independently of StreamInfo and Registry.
                if (_mediaStream == null || _mediaStream.Policy == null)
                    return 0;

                return _mediaStream.Policy.RAVEBufferSize;
            }
        }

        [ManagementProbe]
        public int Policy_LimitBw
        {
            get
            {
                if (_mediaStream == null || _mediaStream.Policy == null)
                    return 0;

                return _mediaStream.Policy.LimitBw;
            }
        }

        [ManagementProbe]
        public int Policy_LimitBwPercent
        {
            get
            {
                if (_mediaStream == null || _mediaStream.Policy == null)
                    return 0;

                return _mediaStream.Policy.LimitBwPercent;
            }
        }
    }

    /// <summary>
    /// No-argument WMI binding. It uses whatever _sessionID the base class holds, because this
    /// constructor never assigns it.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Mediastream", Singleton = true)]
    internal class Obrotro_VirtualChannel_Mediastream : Obrotro_VirtualChannel_Mediastream_Base
    {
        [ManagementBind]
        public Obrotro_VirtualChannel_Mediastream()
        {
            try
            {
                // The chained assignment stores one object in both the inherited _vc and
                // _mediaStream, so base-class members that read _vc and the probes here see the
                // same instance. It passes null for the process and stream IDs and builds its own
                // fresh MediaStreamSessionStreams instead of the shared static one.
                _vc = _mediaStream = new MediaStream(_sessionID, null, null, new MediaStreamSessionStreams());

                // The log entry and error are copied once at bind time, so they reflect the state
                // right after construction, not the state when a probe is read.
                _logEntry = _mediaStream.LastEventLogEntry;
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                // On failure _vc and _mediaStream stay null, so the probes return defaults and the
                // exception message is what the error surfaces.
                _lastError = ex.Message;
            }
        }
    }

    /// <summary>
    /// One WMI instance per (session, process, stream) triple. The three values are exposed as
    /// keys, so WMI can bind a specific stream back through the three-argument constructor.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Mediastream_Enum")]
    internal class Obrotro_VirtualChannel_Mediastream_Enum : Obrotro_VirtualChannel_Mediastream_Base
    {
        /// <summary>
        /// Shared by every instance and replaced at the start of each enumeration. Constructors
        /// read whichever snapshot is current. A bind made before any enumeration sees null, and
        /// one made after a failed refresh also sees null.
        /// </summary>
        private static MediaStreamSessionStreams _sessions;

        private UInt32 _streamID;
        private UInt32 _processID;


        /// <summary>
        /// The keys are stored before the try block, so the key properties return the requested IDs
        /// even when MediaStream construction throws.
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Mediastream_Enum(UInt32 sessionID, UInt32 processID, UInt32 streamID)
        {
            _sessionID = sessionID;
            _processID = processID;
            _streamID = streamID;
            try
            {
                // Looks the stream up in the shared _sessions snapshot instead of building a new
                // one per instance. Enumerating many streams therefore reuses one snapshot.
                _vc = _mediaStream = new MediaStream(sessionID, processID, streamID, _sessions);

                _logEntry = _mediaStream.LastEventLogEntry;
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
            }
        }

        /// <summary>
        /// This is an iterator, so its body runs only as WMI walks the results. Each walk first
        /// rebuilds the shared snapshot, then yields instances.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            try
            {
                // If building the snapshot throws, the message goes to Trace and _sessions is set
                // to null. Every session then falls into the placeholder branch below.
                _sessions = new MediaStreamSessionStreams();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                _sessions = null;
            }

            Boolean foundSessions = false;
            // The session list is fetched separately from the stream snapshot. A session with no
            // entry in the snapshot still produces an instance.
            SessionInfo[] sessions = Session.Instance.GetSessions();

            if (sessions != null && sessions.Length > 0)
            {
                foundSessions = true;
                foreach (SessionInfo session in sessions)
                {
                    // Example: session 2 has two streams, (process 100, stream 1) and (process
                    // 100, stream 2), and session 3 has none. This yields (2,100,1), (2,100,2) and
                    // (3,0,0).
                    List<MediaStreamSessionStreamInfo> streams = (_sessions == null) ? null : _sessions.GetStreamsForSession(session.SessionID);
                    if (streams != null && streams.Count > 0)
                    {
                        foreach (MediaStreamSessionStreamInfo stream in streams)
                        {
                            yield return new Obrotro_VirtualChannel_Mediastream_Enum(session.SessionID, stream.ProcessID, stream.StreamID);
                        }
                    }
                    else
                    {
                        // A placeholder with process and stream 0 keeps one row per session, so a
                        // session with no active streams still appears in the results.
                        yield return new Obrotro_VirtualChannel_Mediastream_Enum(session.SessionID, 0, 0);
                    }
                }
            }
            // foundSessions is true exactly when the session list was non-null and non-empty. When
            // it is false, one instance for the current session is yielded with zero process and
            // stream IDs.
            if (!foundSessions)
            {
                yield return new Obrotro_VirtualChannel_Mediastream_Enum(Session.Instance.CurrentSessionId, 0, 0);
            }
        }

        /// <summary>
        /// Returns the stored key instead of any value from the base class, so the WMI key matches
        /// the constructor argument.
        /// </summary>
        [ManagementKey]
        public override UInt32 SessionID
        {
            get { return _sessionID; }
        }

        /// <summary>
        /// Overrides the StreamInfo-based probe with the stored key. The value stays stable for
        /// binding and is 0 for placeholder rows, even if StreamInfo reports something else.
        /// </summary>
        [ManagementKey]
        public override uint Component_ProcessID
        {
            get
            {
                return _processID;
            }
        }

        [ManagementKey]
        public override uint Component_StreamID
        {
            get
            {
                return _streamID;
            }
        }
    }

    /// <summary>
    /// Shared network probes. They derive from the provider base directly, not from a virtual
    /// channel class, and read everything from _network.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_Network_Base")]
    internal class Obrotro_Network_Base : Obrotro_Provider
    {
        /// <summary>
        /// Left null if the Network constructor throws. Each probe then returns false, 0 or null.
        /// </summary>
        protected Network _network;

        [ManagementProbe]
        public bool IsSessionReliabilityActive
        {
            get
            {
                // Reports false both when the network object is missing and when session
                // reliability is genuinely off.
                return (_network == null) ? false : _network.UsingSessionReliability;
            }
        }

        [ManagementProbe]
        public bool IsMultiStreamActive
        {
            get
            {
                return (_network == null) ? false : _network.UsingMultiStream;
            }
        }

        // Policy_ section

        [ManagementProbe]
        public string Policy_MultiStreamPort 
        { 
            get
            {
                // The multi-stream port comes back as text, and is null when either the network
                // object or its policy is missing.
                return (_network == null || _network.Policy == null) ? null : _network.Policy.MultiStreamPort;
            }
        }

        [ManagementProbe]
        public bool Policy_MultiStreamUser
        {
            get
            {
                return (_network == null || _network.Policy == null) ? false : _network.Policy.MultiStreamUser;
            }
        }

        [ManagementProbe]
        public bool Policy_MultiStreamMachine 
        {
            get
            {
                return (_network == null || _network.Policy == null) ? false : _network.Policy.MultiStreamMachine;
            }
        }

        [ManagementProbe]
        public bool Policy_AcceptSessionReliabilityConnections
        {
            get
            {
                return (_network == null || _network.Policy == null) ? false : _network.Policy.AcceptSessionReliabilityConnections;
            }
        }

        [ManagementProbe]
        public int Policy_SessionReliabilityPort
        {
            get
            {
                return (_network == null || _network.Policy == null) ? 0 : _network.Policy.SessionReliabilityPort;
            }
        }

        [ManagementProbe]
        public int Policy_SessionReliabilityTimeout
        {
            get
            {
                return (_network == null || _network.Policy == null) ? 0 : _network.Policy.SessionReliabilityTimeout;
            }
        }

        [ManagementProbe]
        public int Policy_ICAListenerPortNumber
        {
            get
            {
                return (_network == null || _network.Policy == null) ? 0 : _network.Policy.ICAListenerPortNumber;
            }
        }
    }

    /// <summary>
    /// Session-less binding for network data. It relies on the inherited _sessionID, which this
    /// constructor never sets.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_Network", Singleton = true)]
    internal class Obrotro_Network : Obrotro_Network_Base
    {
        [ManagementBind]
        public Obrotro_Network()
        {
            try
            {
                // Network is stored only in _network. No _vc is assigned here, because this
                // hierarchy is not a virtual channel.
                _network = new Network(_sessionID); 
                _lastError = _network.LastError;
            }
            catch (Exception ex)
            {
                // A failed construction leaves _network null and records the exception text as the
                // last error.
                _lastError = ex.Message;
            }
        }
    }

    /// <summary>
    /// One network instance per session, keyed by SessionID alone.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_Network_Enum")]
    internal class Obrotro_Network_Enum : Obrotro_Network_Base
    {
        [ManagementBind]
        public Obrotro_Network_Enum(UInt32 sessionID)
        {
            // The key is assigned before construction, so SessionID is valid even if Network
            // throws.
            _sessionID = sessionID;
            try
            {
                _network = new Network(sessionID);
                _lastError = _network.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
            }
        }

        /// <summary>
        /// Lazily yields one instance per session. If the session list is null or empty, it yields
        /// a single instance for the current session, so at least one row is always returned.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            SessionInfo[] sessions = Session.Instance.GetSessions();
            if (sessions != null && sessions.Length > 0)
            {
                foreach (SessionInfo session in sessions)
                {
                    yield return new Obrotro_Network_Enum(session.SessionID);
                }
            }
            else
            {
                yield return new Obrotro_Network_Enum(Session.Instance.CurrentSessionId);
            }
        }

        /// <summary>
        /// Exposes the stored constructor argument as the WMI key for binding.
        /// </summary>
        [ManagementKey]
        public override UInt32 SessionID
        {
            get { return _sessionID; }
        }
    }

    /// <summary>
    /// Printer probes over _printer. This hierarchy derives from Obrotro_VirtualChannel rather than
    /// the _Ex variant used for media streams.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Printer_Base")]
    internal class Obrotro_VirtualChannel_Printer_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Also assigned to the inherited _vc by subclasses, and stays null if Printer construction
        /// fails.
        /// </summary>
        protected Printer _printer;

        [ManagementProbe]
        public bool IsMappingAtLogon
        {
            get
            {
                // Returns false when the printer object is missing, which looks the same as
                // mapping not happening at logon.
                return (_printer == null) ? false : _printer.IsMappingAtLogon;
            }
        }

        // Policy_ section

        [ManagementProbe]
        public int Policy_LimitBw
        {
            get
            {
                // Each policy probe checks both the printer and its Policy, returning 0 or false
                // when either is null.
                return (_printer == null || _printer.Policy == null) ? 0 : _printer.Policy.LimitBw;
            }
        }

        [ManagementProbe]
        public bool Policy_AllowRedirection
        {
            get
            {
                return (_printer == null || _printer.Policy == null) ? false : _printer.Policy.AllowRedirection;
            }
        }

        [ManagementProbe]
        public int Policy_LimitBwPercent
        {
            get
            {
                return (_printer == null || _printer.Policy == null) ? 0 : _printer.Policy.LimitBwPercent;
            }
        }
    }

    /// <summary>
    /// No-argument binding for the printer channel, using the inherited _sessionID as it stands.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Printer", Singleton = true)]
    internal class Obrotro_VirtualChannel_Printer : Obrotro_VirtualChannel_Printer_Base
    {
        [ManagementBind]
        public Obrotro_VirtualChannel_Printer()
        {
            try
            {
                // The same Printer object goes to _vc and _printer, so base-class error reporting
                // and the printer probes share one instance.
                _vc = _printer = new Printer(_sessionID); 
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
            }
        }
    }

    /// <summary>
    /// One printer channel instance per session, keyed by SessionID.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Printer_Enum")]
    internal class Obrotro_VirtualChannel_Printer_Enum : Obrotro_VirtualChannel_Printer_Base
    {
        [ManagementBind]
        public Obrotro_VirtualChannel_Printer_Enum(UInt32 sessionID)
        {
            // Stored first so the key survives a Printer constructor failure.
            _sessionID = sessionID;
            try
            {
                _vc = _printer = new Printer(sessionID);
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
            }
        }

        /// <summary>
        /// Same rule as the network enumerator: one row per listed session, or one row for the
        /// current session when none are listed.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            SessionInfo[] sessions = Session.Instance.GetSessions();
            if (sessions != null && sessions.Length > 0)
            {
                foreach (SessionInfo session in sessions)
                {
                    yield return new Obrotro_VirtualChannel_Printer_Enum(session.SessionID);
                }
            }
            else
            {
                yield return new Obrotro_VirtualChannel_Printer_Enum(Session.Instance.CurrentSessionId);
            }
        }

        /// <summary>
        /// Returns the stored session number so WMI can rebind this exact instance.
        /// </summary>
        [ManagementKey]
        public override UInt32 SessionID
        {
            get { return _sessionID; }
        }
    }
}
