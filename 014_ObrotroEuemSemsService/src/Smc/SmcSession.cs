namespace Obrotro.Euem.Sems.Service.Smc
{
    using System;
    using Obrotro.Diagnostics;
    using Obrotro.Euem.Sems.Library;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// Class instance abstracting ICA protocol and client state
    /// </summary>
    public class SmcSession : ISmcSession, IDisposable
    {
        #region Member variables

        /// <summary>
        /// The API version
        /// </summary>
        private const uint smcversion = 2;
        /// <summary>
        /// Handle to session instance
        /// </summary>
        IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Number of Vcs open in session
        /// </summary>
        uint numVcs = 0;
        /// <summary>
        /// ServerVersion - Used for backwards compatibility for pre xa8 versions
        /// </summary>
        uint serverVersion = 0;

        /// <summary>
        /// Storage for session records
        /// </summary>
        CtxSmcSessionData latestMetricValues;

        /// <summary>
        /// Storage for session records
        /// </summary>
        IntPtr latestMetricValuesV2 = IntPtr.Zero;

        /// <summary>
        /// Storage for VC records
        /// </summary>
        IntPtr vcMemoryPtr = IntPtr.Zero;

        /// <summary>
        /// Storage for VC records
        /// </summary>
        IntPtr vcMemoryPtrV2 = IntPtr.Zero;

        /// <summary>
        /// Has session data been refreshed
        /// </summary>
        bool sessionDataValid = false;

        /// <summary>
        /// Connection time
        /// </summary>
        uint connectTime = 0;

        /// <summary>
        /// Trace object for logging.
        /// </summary>
        Trace trace;
        #endregion

        #region Constructors

        /// <summary>
        /// Basic SmcSession constructor
        /// </summary>
        /// <param name="trace">Trace object for logging</param>
        /// <exception cref="ArgumentNullException">If trace is null</exception>
        /// <exception cref="SecurityException">If the caller does not have permission for unmanaged code</exception>
        /// <exception cref="SmcException">If any underlying API call fails.</exception>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public SmcSession(Trace trace, uint serverVersion, uint id)
        {
            // The trace is checked before the native handle is opened, so a null argument leaves
            // no handle behind.
            if (trace == null)
            {
                throw new ArgumentNullException("trace");
            }
            this.trace = trace;
            this.serverVersion = serverVersion;

            // The handle is stored in the field as soon as it is returned. If a later step in this
            // constructor throws, only the finalizer's call to Dispose(false) closes it.
            SmcErrorCode result = (SmcErrorCode)NativeMethods.CtxSmcOpenSessionHandle(id, out handle);

            if (result != SmcErrorCode.ERROR_SUCCESS)
            {
                throw new SmcException("OpenSessionHandle", result);
            }

            latestMetricValues = new CtxSmcSessionData();
            // The version set here stays in place until updateMetrics runs. The single-connection
            // path then overwrites it with the V2 record's own version; the multi-stream path
            // leaves it as set here.
            latestMetricValues.VersionNumber = serverVersion;

            // The maximum potential number of VCs is 32.
            uint MAX_NUM_VC = SmcServer.MAX_VCS;
            // The buffer holds 32 name records back to back, and its byte size is passed to the
            // native call as its capacity.
            Int32 cbVCDataSize = (Int32)CtxSmcSessionVcName.SizeOf * (int)MAX_NUM_VC;
            // AllocHGlobal returns uninitialised memory, so every slot is written below before the
            // native call reads the buffer.
            IntPtr VCDataPtr = Marshal.AllocHGlobal(cbVCDataSize);

            try
            {
                int x;
                IntPtr constructorVcMemPtr = VCDataPtr;
                CtxSmcSessionVcName _constructorVcMemPtrWrite = new CtxSmcSessionVcName(serverVersion);

                // 
                // Stash the values away into the buffer in such a way that that the memory is not freed before we are ready.
                //
                for (x = 0; x < MAX_NUM_VC; x++)
                {
                    // fDeleteOld is false because the memory holds no earlier structure yet, so
                    // there is nothing to destroy.
                    Marshal.StructureToPtr(_constructorVcMemPtrWrite, constructorVcMemPtr, false);
                    // Each step moves forward by exactly one marshalled record size, so slot x
                    // starts at x * SizeOf bytes from the start of the buffer.
                    constructorVcMemPtr = (IntPtr)((long)constructorVcMemPtr + (int)CtxSmcSessionVcName.SizeOf);
                }

                // Call the API
                numVcs = MAX_NUM_VC;
                // numVcs goes in as the capacity (32) and comes back as the number of channels the
                // session has. That count sizes every per-channel buffer for the life of this
                // object.
                result = (SmcErrorCode)NativeMethods.CtxSmcGetSessionVirtualChannelNames(handle, (uint)cbVCDataSize, VCDataPtr, ref numVcs);

                if (result != SmcErrorCode.ERROR_SUCCESS)
                {
                    throw new SmcException("GetSessionVirtualChannelNames", result);
                }

                this.trace.TraceMsg("SmcSession constructor, num VCs = {0}", numVcs);
            }
            finally
            {
                // Only the channel count is kept; the names themselves are not read, so the buffer
                // is freed on both the success and the failure path.
                Marshal.FreeHGlobal(VCDataPtr);
            }
        }
        #endregion
        /// <summary>
        /// Get a block of memory to stash metric values
        /// </summary>
        /// <exception cref="SecurityException">If the caller does not have permission for unmanaged code</exception>
        IntPtr VcMemoryPtr
        {
            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            get
            {
                // The block is allocated on first use and then kept until Dispose, which frees it
                // and resets the field to zero.
                if (vcMemoryPtr == IntPtr.Zero)
                {
                    // The size is based on numVcs as it stood when the block was first allocated.
                    // Refresh rejects any result with a different count, so the size never has to
                    // grow.
                    vcMemoryPtr = Marshal.AllocHGlobal((int)(CtxSmcSessionVcData.SizeOf * numVcs));
                    CtxSmcSessionVcData _vcMemoryPtrWrite = new CtxSmcSessionVcData(serverVersion);
                    IntPtr initVcMemoryPtr = vcMemoryPtr;

                    for (int i = 0; i < numVcs; ++i)
                    {
                        // fDeleteOld is false because freshly allocated memory holds no valid
                        // structure to destroy.
                        Marshal.StructureToPtr(_vcMemoryPtrWrite, initVcMemoryPtr, false);
                        initVcMemoryPtr = (IntPtr)((long)initVcMemoryPtr + (int)CtxSmcSessionVcData.SizeOf);
                    }
                    trace.TraceMsg("SmcSession obtained VC mem ptr {0}", vcMemoryPtr);
                }
                return vcMemoryPtr;
            }
        }

        /// <summary>
        /// Get a block of memory to stash metric values
        /// </summary>
        /// <exception cref="SecurityException">If the caller does not have permission for unmanaged code</exception>
        IntPtr LatestMetricValuesV2
        {
            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            get
            {
                // The block is allocated on first use and reused by every Refresh. It always holds
                // four records, one per possible connection.
                if (latestMetricValuesV2 == IntPtr.Zero)
                {
                    // The size of four records here must stay equal to the cbData passed in
                    // Refresh and to the four-step loops that read it back.
                    latestMetricValuesV2 = Marshal.AllocHGlobal((int)(CtxSmcSessionDataV2.SizeOf * 4));   // Allocate space for four CtxSmcSessionDataV2s, used by multi-stream ICA
                    CtxSmcSessionDataV2 _vcMemoryPtrWrite = new CtxSmcSessionDataV2(smcversion);
                    // The constructor already sets VersionNumber to smcversion (2), so this
                    // assignment leaves the value unchanged.
                    _vcMemoryPtrWrite.VersionNumber = smcversion;
                    IntPtr initVcMemoryPtr = latestMetricValuesV2;

                    for (int i = 0; i < 4; ++i)
                    {
                        // Each record is pre-stamped with version 2 before the native call sees
                        // the block.
                        Marshal.StructureToPtr(_vcMemoryPtrWrite, initVcMemoryPtr, false);
                        initVcMemoryPtr = (IntPtr)((long)initVcMemoryPtr + (int)CtxSmcSessionDataV2.SizeOf);
                    }
                    trace.TraceMsg("SmcSession obtained metric mem ptr {0}", latestMetricValuesV2);
                }
                return latestMetricValuesV2;
            }
        }

        /// <summary>
        /// Get a block of memory to stash metric values
        /// </summary>
        /// <exception cref="SecurityException">If the caller does not have permission for unmanaged code</exception>
        IntPtr VcMemoryPtrV2
        {
            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            get
            {
                // The block is allocated on first use and shared by Refresh, which fills it, and
                // updateMetrics, which walks it.
                if (vcMemoryPtrV2 == IntPtr.Zero)
                {
                    // The byte count here must match the cbVCData that Refresh passes for this
                    // buffer.
                    vcMemoryPtrV2 = Marshal.AllocHGlobal((int)(CtxSmcSessionVcDataV2.SizeOf * numVcs));
                    CtxSmcSessionVcDataV2 _vcMemoryPtrWrite = new CtxSmcSessionVcDataV2(smcversion);
                    IntPtr initVcMemoryPtr = vcMemoryPtrV2;

                    for (int i = 0; i < numVcs; ++i)
                    {
                        Marshal.StructureToPtr(_vcMemoryPtrWrite, initVcMemoryPtr, false);
                        initVcMemoryPtr = (IntPtr)((long)initVcMemoryPtr + (int)CtxSmcSessionVcDataV2.SizeOf);
                    }
                    trace.TraceMsg("SmcSession obtained VC mem ptr {0}", vcMemoryPtrV2);
                }
                return vcMemoryPtrV2;
            }
        }
        /// <summary>
        /// Refresh the last retrieved metric values if they are invalid
        /// </summary> 
        CtxSmcSessionData LatestMetricValues
        {
            get
            {
                // Only Dispose(true) clears sessionDataValid. After the first Refresh, these
                // properties return the cached values until Refresh is called again.
                if (!sessionDataValid)
                {
                    Refresh();
                }
                return latestMetricValues;
            }
        }
        #region properties
        /// <summary>
        /// Latency of the session
        /// </summary>
        public int Latency
        {
            get
            {
                // The unsigned millisecond value is cast to int for the public property.
                return (int)LatestMetricValues.LastClientLatency;
            }
        }

        /// <summary>
        /// Bandwidth consumed sending data to the client
        /// </summary>
        public uint ThroughputSent
        {
            get
            {
                return LatestMetricValues.BandwidthSentBitsPerSecond;
            }
        }

        /// <summary>
        /// Bandwidth consumed receiving data from the client
        /// </summary>
        public uint ThroughputReceived
        {
            get
            {
                return LatestMetricValues.BandwidthReceivedBitsPerSecond;
            }
        }

        /// <summary>
        /// Bandwidth consumed by data sent to the client by screen and voice channels
        /// </summary>
        public uint OutputBandwidth
        {
            get
            {
                return LatestMetricValues.OutputSpeedInBitsPerSecond;
            }
        }

        /// <summary>
        /// Bandwidth consumed by data sent from the client by all virtual channels
        /// </summary>
        public uint InputBandwidth
        {
            get
            {
                return LatestMetricValues.InputSpeedInBitsPerSecond;
            }
        }

        /// <summary>
        /// Time at which the session was started
        /// </summary>
        /// <exception cref="SmcException">If the underlying API fails.</exception>
        public uint ConnectTime
        {
            get
            {
                // The native call is made on every read; the connectTime field only holds the last
                // result.
                SmcErrorCode result = (SmcErrorCode)NativeMethods.CtxSmcGetSessionStartupData(handle, ref connectTime);

                if (result != SmcErrorCode.ERROR_SUCCESS)
                {
                    throw new SmcException("CtxSmcGetSessionStartupData", result);
                }
                trace.TraceMsg("SmcSession got session startup data, connect time {0}", connectTime);
                return connectTime;
            }
        }

        /// <summary>
        /// Returns a Boolean indicating whether multi-stream state is running. 
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public bool IsMultiStreamActive()
        {
            // The count comes from the four records filled by the latest Refresh. Before any
            // Refresh they hold the zeroed records written at allocation, so the count is 0.
            uint actInst_connections = 0;
            IntPtr LatestMetricValuesV2_ = LatestMetricValuesV2;
            for (int i = 0; i < 4; ++i)
            {
                CtxSmcSessionDataV2 memValue2 = new CtxSmcSessionDataV2(smcversion);
                memValue2 = (CtxSmcSessionDataV2)Marshal.PtrToStructure(LatestMetricValuesV2_, typeof(CtxSmcSessionDataV2));

                if (memValue2.IsConnectionActive != 0)
                    actInst_connections++;

                LatestMetricValuesV2_ = (IntPtr)((long)LatestMetricValuesV2_ + (int)CtxSmcSessionDataV2.SizeOf);
            }
            // Multi-stream means at least two active connections. Zero or one active connection
            // counts as single-stream.
            if (actInst_connections > 1)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the index of the primary connection among the session's connections.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public int GetPrimaryConnection()
        {
            // The first record flagged as primary wins, scanning from index 0 to 3.
            IntPtr LatestMetricValuesV2_ = LatestMetricValuesV2;
            for (int i = 0; i < 4; ++i)
            {
                CtxSmcSessionDataV2 _latestMetricValuesV2 = new CtxSmcSessionDataV2(smcversion);
                _latestMetricValuesV2 = (CtxSmcSessionDataV2)Marshal.PtrToStructure(LatestMetricValuesV2_, typeof(CtxSmcSessionDataV2));

                if (_latestMetricValuesV2.IsPrimaryStream != 0)
                    return i;

                LatestMetricValuesV2_ = (IntPtr)((long)LatestMetricValuesV2_ + (int)CtxSmcSessionDataV2.SizeOf);
            }
            // If no record carries the primary flag, index 1 is returned. The caller then reads
            // the second record.
            return 1;
        }

        /// <summary>
        /// Updates the cached session metrics from the most recently retrieved connection data,
        /// combining the values of all connections when multi-stream is active.
        /// </summary>
        public void updateMetrics()
        {
            // With at most one active connection, the primary record's values are copied as they
            // are, with no summing or averaging.
            if (IsMultiStreamActive() == false)
            {
                IntPtr LatestMetricValuesV2_ = LatestMetricValuesV2;
                int pos = GetPrimaryConnection();
                // The pointer is offset by pos whole records. For example, pos 1 reads the record
                // that starts one SizeOf past the block start.
                LatestMetricValuesV2_ = (IntPtr)((long)LatestMetricValuesV2_ + CtxSmcSessionDataV2.SizeOf * pos);
                CtxSmcSessionDataV2 _latestMetricValuesV2 = new CtxSmcSessionDataV2(smcversion);
                _latestMetricValuesV2 = (CtxSmcSessionDataV2)Marshal.PtrToStructure(LatestMetricValuesV2_, typeof(CtxSmcSessionDataV2));

                latestMetricValues.VersionNumber = _latestMetricValuesV2.VersionNumber;
                latestMetricValues.BandwidthSentBitsPerSecond = _latestMetricValuesV2.BandwidthSentBitsPerSecond;
                latestMetricValues.BytesSentPreCompression = _latestMetricValuesV2.BytesSentPreCompression;
                latestMetricValues.BytesSentPostCompression = _latestMetricValuesV2.BytesSentPostCompression;
                latestMetricValues.BandwidthReceivedBitsPerSecond = _latestMetricValuesV2.BandwidthReceivedBitsPerSecond;
                latestMetricValues.BytesReceivedPreExpansion = _latestMetricValuesV2.BytesReceivedPreExpansion;
                latestMetricValues.BytesReceivedPostExpansion = _latestMetricValuesV2.BytesReceivedPostExpansion;
                latestMetricValues.CompressionNumeratorSent = _latestMetricValuesV2.CompressionNumeratorSent;
                latestMetricValues.CompressionDenominatorSent = _latestMetricValuesV2.CompressionDenominatorSent;
                latestMetricValues.CompressionNumeratorReceived = _latestMetricValuesV2.CompressionNumeratorReceived;
                latestMetricValues.CompressionDenominatorReceived = _latestMetricValuesV2.CompressionDenominatorReceived;
                latestMetricValues.LastClientLatency = _latestMetricValuesV2.LastClientLatency;
                latestMetricValues.AverageClientLatency = _latestMetricValuesV2.AverageClientLatency;
                latestMetricValues.RoundTripDeviation = _latestMetricValuesV2.RoundTripDeviation;
                latestMetricValues.LastUpdateTime = _latestMetricValuesV2.LastUpdateTime;
                latestMetricValues.SessionBandwidthLimitKBitsPerSecond = _latestMetricValuesV2.SessionBandwidthLimitKBitsPerSecond;
                latestMetricValues.OutputSpeedInBitsPerSecond = _latestMetricValuesV2.OutputSpeedInBitsPerSecond;
                latestMetricValues.InputSpeedInBitsPerSecond = _latestMetricValuesV2.InputSpeedInBitsPerSecond;
            }
            else
            {
                // Iterate through the four possible connections

                IntPtr LatestMetricValuesV2_ = LatestMetricValuesV2;
                int actInst_connections = 0;

                // Every field is cleared first because the loop below adds into the cached
                // structure, which still holds the previous refresh's values.
                latestMetricValues.BandwidthSentBitsPerSecond = 0;
                latestMetricValues.BytesSentPreCompression = 0;
                latestMetricValues.BytesSentPostCompression = 0;
                latestMetricValues.BandwidthReceivedBitsPerSecond = 0;
                latestMetricValues.BytesReceivedPreExpansion = 0;
                latestMetricValues.BytesReceivedPostExpansion = 0;
                latestMetricValues.CompressionNumeratorSent = 0;
                latestMetricValues.CompressionDenominatorSent = 0;
                latestMetricValues.CompressionNumeratorReceived = 0;
                latestMetricValues.CompressionDenominatorReceived = 0;
                latestMetricValues.LastClientLatency = 0;
                latestMetricValues.AverageClientLatency = 0;
                latestMetricValues.RoundTripDeviation = 0;
                latestMetricValues.LastUpdateTime = 0;
                latestMetricValues.SessionBandwidthLimitKBitsPerSecond = 0;
                latestMetricValues.OutputSpeedInBitsPerSecond = 0;
                latestMetricValues.InputSpeedInBitsPerSecond = 0;
                
                // All four records are summed, inactive ones included. Refresh zeroes every record
                // before each native call, so a record the call leaves untouched adds nothing.
                for (int i = 0; i < 4; ++i)
                {
                    CtxSmcSessionDataV2 _latestMetricValuesV2 = new CtxSmcSessionDataV2(smcversion);
                    _latestMetricValuesV2 = (CtxSmcSessionDataV2)Marshal.PtrToStructure(LatestMetricValuesV2_, typeof(CtxSmcSessionDataV2));

                    // The active count is only the divisor for the averages below; it does not
                    // decide which records are summed.
                    if (_latestMetricValuesV2.IsConnectionActive != 0)
                        actInst_connections++;

                    // The pointer is advanced before the fields are summed. This is safe because
                    // the current record was already copied into the local structure.
                    LatestMetricValuesV2_ = (IntPtr)((long)LatestMetricValuesV2_ + (int)CtxSmcSessionDataV2.SizeOf);

                    latestMetricValues.BandwidthSentBitsPerSecond += _latestMetricValuesV2.BandwidthSentBitsPerSecond;
                    // Byte counters and compression numerators and denominators are summed but
                    // never divided, so they end up as totals across connections.
                    latestMetricValues.BytesSentPreCompression += _latestMetricValuesV2.BytesSentPreCompression;
                    latestMetricValues.BytesSentPostCompression += _latestMetricValuesV2.BytesSentPostCompression;
                    latestMetricValues.BandwidthReceivedBitsPerSecond += _latestMetricValuesV2.BandwidthReceivedBitsPerSecond;
                    latestMetricValues.BytesReceivedPreExpansion += _latestMetricValuesV2.BytesReceivedPreExpansion;
                    latestMetricValues.BytesReceivedPostExpansion += _latestMetricValuesV2.BytesReceivedPostExpansion;
                    latestMetricValues.CompressionNumeratorSent += _latestMetricValuesV2.CompressionNumeratorSent;
                    latestMetricValues.CompressionDenominatorSent += _latestMetricValuesV2.CompressionDenominatorSent;
                    latestMetricValues.CompressionNumeratorReceived += _latestMetricValuesV2.CompressionNumeratorReceived;
                    latestMetricValues.CompressionDenominatorReceived += _latestMetricValuesV2.CompressionDenominatorReceived;
                    // Latency, deviation and rate fields are summed here and divided by the active
                    // count below.
                    latestMetricValues.LastClientLatency += _latestMetricValuesV2.LastClientLatency;
                    latestMetricValues.AverageClientLatency += _latestMetricValuesV2.AverageClientLatency;
                    latestMetricValues.RoundTripDeviation += _latestMetricValuesV2.RoundTripDeviation;

                    // The newest heartbeat tick across connections is kept rather than a sum,
                    // since adding tick counts gives no meaningful time.
                    if (_latestMetricValuesV2.LastUpdateTime > latestMetricValues.LastUpdateTime)
                        latestMetricValues.LastUpdateTime = _latestMetricValuesV2.LastUpdateTime;

                    latestMetricValues.SessionBandwidthLimitKBitsPerSecond += _latestMetricValuesV2.SessionBandwidthLimitKBitsPerSecond;
                    latestMetricValues.OutputSpeedInBitsPerSecond += _latestMetricValuesV2.OutputSpeedInBitsPerSecond;
                    latestMetricValues.InputSpeedInBitsPerSecond += _latestMetricValuesV2.InputSpeedInBitsPerSecond;
                }

                // Normalize - turn final values into averages

                if (actInst_connections > 0)
                {
                    // Example: two active connections with latencies of 40 ms and 60 ms add up to
                    // 100, and 100 / 2 gives 50 ms. Integer division drops any remainder.
                    latestMetricValues.LastClientLatency /= (uint)actInst_connections;
                    latestMetricValues.AverageClientLatency /= (uint)actInst_connections;
                    latestMetricValues.RoundTripDeviation /= (uint)actInst_connections;

                    // Bandwidths become per-connection averages, not the combined bandwidth of the
                    // session.
                    latestMetricValues.BandwidthReceivedBitsPerSecond /= (uint)actInst_connections;
                    latestMetricValues.BandwidthSentBitsPerSecond /= (uint)actInst_connections;
                   
                    latestMetricValues.SessionBandwidthLimitKBitsPerSecond /= (uint)actInst_connections;
                    latestMetricValues.OutputSpeedInBitsPerSecond /= (uint)actInst_connections;
                    latestMetricValues.InputSpeedInBitsPerSecond /= (uint)actInst_connections;
                }
            }

            // Walk the per-channel records
            CtxSmcSessionVcData _vcData = new CtxSmcSessionVcData(serverVersion);
            IntPtr vcDataPtr = VcMemoryPtr;
            CtxSmcSessionVcDataV2 _vcDataV2 = new CtxSmcSessionVcDataV2(smcversion);
            IntPtr vcDataPtrV2 = VcMemoryPtrV2;

            // Both per-channel buffers are stepped together, one record each per channel, for
            // numVcs records.
            for (int i = 0; i < numVcs; ++i)
            {
                _vcData = (CtxSmcSessionVcData)Marshal.PtrToStructure(vcDataPtr, typeof(CtxSmcSessionVcData));
                _vcDataV2 = (CtxSmcSessionVcDataV2)Marshal.PtrToStructure(vcDataPtrV2, typeof(CtxSmcSessionVcDataV2));
                vcDataPtr = (IntPtr)((long)vcDataPtr + (int)CtxSmcSessionVcData.SizeOf);
                vcDataPtrV2 = (IntPtr)((long)vcDataPtrV2 + (int)CtxSmcSessionVcDataV2.SizeOf);
            }
        }

        /// <summary>
        /// Refreshes the metrics cached by the object
        /// </summary>
        /// <exception cref="SmcException">If the underlying API call fails</exception>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public void Refresh()
        {
            // Refresh zeroes both buffers, asks the native API to fill them, checks the channel
            // count, and then rebuilds the cached metrics.
            trace.TraceMsg("SmcSession starting refresh");

            // Zero out buffers before using them.
            CtxSmcSessionVcDataV2 _vcMemoryPtrWriteV2 = new CtxSmcSessionVcDataV2(smcversion);
            // Reading the property allocates the block if it does not exist yet, so the zeroing
            // below always has memory to write to.
            IntPtr _initVcMemoryPtr = VcMemoryPtrV2;
            int x;

            for (x = 0; x < numVcs; ++x)
            {
                // fDeleteOld is true here because the memory already holds a structure written
                // when the block was allocated.
                Marshal.StructureToPtr(_vcMemoryPtrWriteV2, _initVcMemoryPtr, true);
                _initVcMemoryPtr = (IntPtr)((long)_initVcMemoryPtr + (int)CtxSmcSessionVcDataV2.SizeOf);
            }

            // numberVCs is passed by reference as the capacity, and the call overwrites it with
            // the count it actually returned.
            uint numberVCs = numVcs;

            CtxSmcSessionDataV2 _latestMetricValuesV2 = new CtxSmcSessionDataV2(smcversion);
            _initVcMemoryPtr = LatestMetricValuesV2;

            for (x = 0; x < 4; x++)
            {
                // Zeroing all four records means a connection the call does not report reads as
                // inactive, with no stale values from the previous refresh.
                Marshal.StructureToPtr(_latestMetricValuesV2, _initVcMemoryPtr, true);
                _initVcMemoryPtr = (IntPtr)((long)_initVcMemoryPtr + (int)CtxSmcSessionDataV2.SizeOf);
            }
            // Both byte sizes are computed from the same record counts used to allocate the two
            // blocks, so the native side never writes beyond either buffer.
            SmcErrorCode result = (SmcErrorCode)NativeMethods.CtxSmcGetSessionDataV2(handle,
                                                              CtxSmcSessionDataV2.SizeOf * 4,
                                                              LatestMetricValuesV2,
                                                              CtxSmcSessionVcDataV2.SizeOf * numVcs,
                                                              VcMemoryPtrV2,
                                                              ref numberVCs);

            if (result != SmcErrorCode.ERROR_SUCCESS)
            {
                throw new SmcException("GetSessionDataV2", result);
            }
            trace.TraceMsg("SmcSession got session data");

            // A change in channel count since construction is reported as a failure, because the
            // per-channel buffers are sized for the original count. The exception carries
            // ERROR_SUCCESS since the native call itself succeeded.
            if (numberVCs != numVcs)
            {
                throw new SmcException("GetSessionData returns different VC count", SmcErrorCode.ERROR_SUCCESS);
            }
            // The flag is set before updateMetrics runs. If updateMetrics throws, the properties
            // still treat the cache as current and do not refresh again.
            sessionDataValid = true;
            updateMetrics();
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Dispose the object, releasing native memory blocks in the process
        /// </summary>
        /// <param name="disposing">To differentiate between Dispose and destructor</param>
        /// <exception cref="SecurityException">If the caller does not have permission for unmanaged code</exception>
        /// <exception cref="SmcException">If the CtxSmcCloseSessionHandle() API call fails</exception>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            // Only the validity flag depends on disposing. Native memory and the handle are
            // released on both the Dispose and the finalizer path.
            if (disposing)
            {
                // Free managed resources
                sessionDataValid = false;
            }

            // Each block is freed only when allocated and then reset to zero, so a second Dispose
            // call does not free the same memory twice.
            if (IntPtr.Zero != vcMemoryPtr)
            {
                Marshal.FreeHGlobal(vcMemoryPtr);
                vcMemoryPtr = IntPtr.Zero;
            }

            if (IntPtr.Zero != vcMemoryPtrV2)
            {
                Marshal.FreeHGlobal(vcMemoryPtrV2);
                vcMemoryPtrV2 = IntPtr.Zero;
            }

            if (IntPtr.Zero != latestMetricValuesV2)
            {
                Marshal.FreeHGlobal(latestMetricValuesV2);
                latestMetricValuesV2 = IntPtr.Zero;
            }

            // The handle is closed after the buffers are freed, so a failed close still leaves no
            // native memory held.
            if (IntPtr.Zero != handle)
            {
                SmcErrorCode result = (SmcErrorCode)NativeMethods.CtxSmcCloseSessionHandle(handle);
                if (result != SmcErrorCode.ERROR_SUCCESS && disposing)
                {
                    // When Dispose's close fails, handle keeps its value, so a later Dispose or
                    // the finalizer tries to close it again. The finalizer does not throw: an
                    // exception on the finalizer thread would end the process.
                    throw new SmcException("CloseSessionHandle", result);
                }

                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Dispose the object, releasing the session handle and native memory blocks.
        /// </summary>
        /// <exception cref="SecurityException">If the caller does not have permission for unmanaged code</exception>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed only after Dispose(true) returns. If closing the handle
            // throws, the finalizer remains registered.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor enforcing use of Dispose(). Frees any native memory blocks.
        /// </summary>
        ~SmcSession()
        {
            // The finalizer passes false, so it skips the managed-state step but still frees
            // memory and closes the handle.
            Dispose(false);
        }
        #endregion

        #region Internal structures

        /// <summary>
        /// V2 Session data structure, one per connection
        /// </summary>
        private struct CtxSmcSessionDataV2
        {
            //
            // The current structure version.
            //
            public uint VersionNumber;

            //
            // ica level. see RFICAVER.H
            //
            public uint QosLevel;

            //
            // The current bandwidth, in bits per second, sent to the client.
            //
            public uint BandwidthSentBitsPerSecond;

            //
            // Total number of bytes sent to the client before compression is
            // applied.
            //
            public uint BytesSentPreCompression;

            //
            // Total number of bytes sent to the client after compression is
            // applied.
            //
            public uint BytesSentPostCompression;

            //
            // The current bandwidth, in bits per second, received from the client.
            //
            public uint BandwidthReceivedBitsPerSecond;

            //
            // Total number of bytes received from the client before expansion
            // is applied.
            //
            public uint BytesReceivedPreExpansion;

            //
            // Total number of bytes received from the client after expansion
            // is applied.
            //
            public uint BytesReceivedPostExpansion;

            //
            // Compression ratio, sent to client.
            //

            public uint CompressionNumeratorSent;

            //
            // Compression ratio, sent to client.
            //

            public uint CompressionDenominatorSent;

            //
            // Compression ratio, received from client.
            //

            public uint CompressionNumeratorReceived;

            //
            // Compression ratio, received from client.
            //

            public uint CompressionDenominatorReceived;

            //
            // Time of most recent roundtrip, in milliseconds.
            //

            public uint LastClientLatency;

            //
            // Average roundtrips to date, in milliseconds.
            //

            public uint AverageClientLatency;

            //
            // The latest roundtrip deviation from the average, in milliseconds
            // 
            public uint RoundTripDeviation;
            //
            // Tick count of most recent client heartbeat, from GetTickCount.
            //

            public uint LastUpdateTime;

            //
            // The bandwidth limit for the entire session, in Kbits per second
            //
            public uint SessionBandwidthLimitKBitsPerSecond;

            //
            // The sum of the output bandwidth for all monitored virtual channels, in kbits/sec.
            //

            public uint OutputSpeedInBitsPerSecond;

            //
            // The sum of the input bandwidth for all monitored virtual channels, in kbits/sec.
            //

            public uint InputSpeedInBitsPerSecond;
            
            //
            // Test if the connection is active.
            //

            public uint IsConnectionActive;

            //
            // Test if the connection is the primary.
            //

            public uint IsPrimaryStream;

            /// <summary>
            /// dllVersion is not used; VersionNumber is always set to smcversion.
            /// </summary>
            internal CtxSmcSessionDataV2(uint dllVersion)
            {
                VersionNumber = smcversion;
                QosLevel = 0;
                BandwidthSentBitsPerSecond = 0;
                BytesSentPreCompression = 0;
                BytesSentPostCompression = 0;
                BandwidthReceivedBitsPerSecond = 0;
                BytesReceivedPreExpansion = 0;
                BytesReceivedPostExpansion = 0;
                CompressionNumeratorSent = 0;
                CompressionDenominatorSent = 0;
                CompressionNumeratorReceived = 0;
                CompressionDenominatorReceived = 0;
                LastClientLatency = 0;
                AverageClientLatency = 0;
                RoundTripDeviation = 0;          
                LastUpdateTime = 0;
                SessionBandwidthLimitKBitsPerSecond = 0;
                OutputSpeedInBitsPerSecond = 0;
                InputSpeedInBitsPerSecond = 0;
                IsConnectionActive = 0;
                IsPrimaryStream = 0;
            }

            public static uint SizeOf
            {
                // Marshal.SizeOf gives the unmanaged size, which is the stride used for every
                // pointer step over a block of these records.
                [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
                get
                { return (uint)Marshal.SizeOf(typeof(CtxSmcSessionDataV2)); }
            }
        }

        /// <summary>
        /// Session data structure
        /// </summary>
        private struct CtxSmcSessionData
        {
            //
            // The current structure version.
            //
            public uint VersionNumber;

            //
            // The current bandwidth, in bits per second, sent to the client.
            //
            public uint BandwidthSentBitsPerSecond;

            //
            // Total number of bytes sent to the client before compression is
            // applied.
            //
            public uint BytesSentPreCompression;

            //
            // Total number of bytes sent to the client after compression is
            // applied.
            //
            public uint BytesSentPostCompression;

            //
            // The current bandwidth, in bits per second, received from the client.
            //
            public uint BandwidthReceivedBitsPerSecond;

            //
            // Total number of bytes received from the client before expansion
            // is applied.
            //
            public uint BytesReceivedPreExpansion;

            //
            // Total number of bytes received from the client after expansion
            // is applied.
            //
            public uint BytesReceivedPostExpansion;

            //
            // Compression ratio, sent to client.
            //

            public uint CompressionNumeratorSent;

            //
            // Compression ratio, sent to client.
            //

            public uint CompressionDenominatorSent;

            //
            // Compression ratio, received from client.
            //

            public uint CompressionNumeratorReceived;

            //
            // Compression ratio, received from client.
            //

            public uint CompressionDenominatorReceived;

            //
            // Time of most recent roundtrip, in milliseconds.
            //

            public uint LastClientLatency;

            //
            // Average roundtrips to date, in milliseconds.
            //

            public uint AverageClientLatency;

            //
            // The latest roundtrip deviation from the average, in milliseconds
            // 
            public uint RoundTripDeviation;
            //
            // Tick count of most recent client heartbeat, from GetTickCount.
            //

            public uint LastUpdateTime;

            //
            // The bandwidth limit for the entire session, in Kbits per second
            //
            public uint SessionBandwidthLimitKBitsPerSecond;

            //
            // The sum of the output bandwidth for all monitored virtual channels, in kbits/sec.
            //

            public uint OutputSpeedInBitsPerSecond;

            //
            // The sum of the input bandwidth for all monitored virtual channels, in kbits/sec.
            //

            public uint InputSpeedInBitsPerSecond;

            public static uint SizeOf
            {
                // This is the unmanaged size of the single-connection layout, which has no
                // connection or primary flags.
                [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
                get
                { return (uint)Marshal.SizeOf(typeof(CtxSmcSessionData)); }
            }
        }

        /// <summary>
        /// Virtual channel per session data structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CtxSmcSessionVcData
        {
            //
            // The current structure version
            //

            public uint VersionNumber;

            //
            // The index of this particular virtual channel.
            //
            public uint idVC;


            //
            // The bits before application of the compression algorithm.
            //
            public uint PreReducerBitsPerSecond;

            //
            // The bandwidth after the compression algorithm is applied, but before
            // Framing, Encription and Wdtcp headers are added.
            //
            public uint BandwidthSentPostCompressionEstimate;


            //
            // The total number of bytes transfered over the virtual channel
            //
            public uint BytesSentTotal;

            //
            // The bits after application of the expansion algorithm.
            //
            public uint PostExpanderBitsPerSecond;

            //
            // The expanded bandwidth before the expansion algorithm is applied and 
            // only the encription and framing bytes are removed.
            //
            public uint BandwidthReceivedPreExpansionEstimate;

            //
            // The total number of bytes transfered over the virtual channel
            //
            public uint BytesReceivedTotal;

            internal CtxSmcSessionVcData(uint dllVersion)
            {
                // The per-channel record is stamped with the server version passed in, unlike the
                // V2 session record, which always uses smcversion.
                VersionNumber = dllVersion;
                idVC = 0;

                PreReducerBitsPerSecond = 0;
                PostExpanderBitsPerSecond = 0;
                BandwidthSentPostCompressionEstimate = 0;
                BandwidthReceivedPreExpansionEstimate = 0;

                BytesSentTotal = 0;
                BytesReceivedTotal = 0;
            }

            public static uint SizeOf
            {
                [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
                get
                { return (uint)Marshal.SizeOf(typeof(CtxSmcSessionVcData)); }
            }
        }



        /// <summary>
        /// Virtual channel per session data structure, version 2
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CtxSmcSessionVcDataV2
        {
            //
            // The current structure version.
            //

            public uint VersionNumber;

            //
            // The index of this particular virtual channel.
            //

            public uint idVC;

            //
            // The symbolic name of the virtual channel.
            //
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string rgwchName;

            //
            // The ICA QOS level supported by this virtual channel.
            //

            public uint QosLevel;

            //
            // The bits before application of the compression algorithm.
            //

            public uint PreReducerBitsPerSecond;

            //
            // The bandwidth sent over the VC after application of the compression algorithm, 
            // but before Framing, Encryption and Wdtcp header bytes are added.
            //

            public uint BandwidthSentPostCompressionEstimate;

            //
            // The total number of bytes transfered over the virtual channel
            //

            public uint BytesSentTotal;

            //
            // The bits after application of the expansion algorithm.
            //

            public uint PostExpanderBitsPerSecond;

            //
            // The expanded bandwidth before the expansion algorithm is applied and 
            // only the Encryption and Framing header bytes are removed.
            //

            public uint BandwidthReceivedPreExpansionEstimate;

            //
            // The total number of bytes received over the virtual channel
            //

            public uint BytesReceivedTotal;

            //
            // Lowest bandwidth limit found in the VC stack, in Kbits per seocond
            //

            public uint BandwidthLimitKBitsPerSecond;

            internal CtxSmcSessionVcDataV2(uint dllVersion)
            {
                // Callers in this file always pass smcversion here.
                VersionNumber = dllVersion;
                idVC = 0;
                PreReducerBitsPerSecond = 0;
                PostExpanderBitsPerSecond = 0;
                BandwidthSentPostCompressionEstimate = 0;
                BandwidthReceivedPreExpansionEstimate = 0;
                BytesSentTotal = 0;
                BytesReceivedTotal = 0;
                // The name is marshalled inline as a fixed block of 8 UTF-16 characters, so an
                // empty string writes a zero-filled field.
                rgwchName = "";
                // Every zeroed channel record starts with the reliable QoS level instead of 0.
                QosLevel = (uint)Constants.QosLevel.QosLevelReliable;
                BandwidthLimitKBitsPerSecond = 0;
            }

            public static uint SizeOf
            {
                [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
                get
                { return (uint)Marshal.SizeOf(typeof(CtxSmcSessionVcDataV2)); }
            }

        }

        /// <summary>
        /// Virtual channel name data structure 
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CtxSmcSessionVcName
        {
            //
            // The current structure version.
            //
            public uint VersionNumber;

            //
            // The index of this particular virtual channel.
            //
            public uint idVC;

            //
            // The symbolic name of the virtual channel.
            //
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string rgwchName;

            internal CtxSmcSessionVcName(uint dllVersion)
            {
                // The name record carries the server version passed to the constructor.
                VersionNumber = dllVersion;
                idVC = 0;
                rgwchName = "";
            }
            public static uint SizeOf
            {
                [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
                get
                { return (uint)Marshal.SizeOf(typeof(CtxSmcSessionVcName)); }
            }
        }


        #endregion

        #region P/Invokes

        /// <summary>
        /// Native methods from the underlying SMC API
        /// Clients will need to validate permissions before actually using the class instance
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Wrapper around the CtxSmcOpenSessionHandle API call
            /// </summary>
            /// <param name="sessionId">Machine identifier of the session</param>
            /// <param name="phSession">Handle returned by the call</param>
            /// <returns>CtxSmcErrorCode signifying success or failure</returns>
            [DllImport(@"ctxsmcapi.dll", EntryPoint = "CtxSmcOpenSessionHandle")]
            public static extern int CtxSmcOpenSessionHandle(uint sessionId, out IntPtr phSession);

            /// <summary>
            /// Wrapper around the CtxSmcCloseSessionHandle API call
            /// </summary>
            /// <param name="hSession">Session handle</param>
            /// <returns>CtxSmcErrorCode signifying success or failure</returns>
            [DllImport(@"ctxsmcapi.dll", EntryPoint = "CtxSmcCloseSessionHandle")]
            public static extern int CtxSmcCloseSessionHandle(IntPtr hSession);

            /// <summary>
            /// Wrapper around the CtxSmcGetSessionVirtualChannelNames API call
            /// </summary>
            /// <param name="hSession">Session handle</param>
            /// <param name="cbSessionVCNames">Size of the buffer memory pointed to by pSessionVCNames</param>
            /// <param name="pSessionVCNames">IntPtr to the buffer</param>
            /// <param name="pcSessionVCNames">Number of VCs, output</param>
            /// <returns>CtxSmcErrorCode signifying success or failure</returns>
            [DllImport(@"ctxsmcapi.dll", EntryPoint = "CtxSmcGetSessionVirtualChannelNames")]
            public static extern int CtxSmcGetSessionVirtualChannelNames(IntPtr hSession,
                                                                            uint cbSessionVCNames,
                                                                            IntPtr pSessionVCNames,
                                                                            ref uint pcSessionVCNames);

            /// <summary>
            /// Wrapper around the CtxSmcGetSessionData API call
            /// </summary>
            /// <param name="hSession">Session handle</param>
            /// <param name="cbData">Size of the memory pointed to by pData</param>
            /// <param name="pData">Session data returned</param>
            /// <param name="cbSessionVCData">Size of the memory pointed to by pSessionVCData</param>
            /// <param name="pSessionVCData">VC data returned</param>
            /// <param name="pcVCs">Number of VCs as parameter, number of valid entries on completion</param>
            /// <returns>CtxSmcErrorCode signifying success or failure</returns>
            [DllImport(@"ctxsmcapi.dll", EntryPoint = "CtxSmcGetSessionData")]
            public static extern int CtxSmcGetSessionData(IntPtr hSession,
                                                            uint cbData,
                                                            ref CtxSmcSessionData pData,
                                                            uint cbSessionVCData,
                                                            IntPtr pSessionVCData,
                                                            ref uint pcVCs);

            /// <summary>
            /// Wrapper around the CtxSmcGetSessionDataV2 API call
            /// </summary>
            /// <param name="hSession">Session handle</param>
            /// <param name="cbData">Size of the memory pointed to by pData</param>
            /// <param name="pData">Session data returned</param>
            /// <param name="cbVCData">Size of the memory pointed to by pVCData</param>
            /// <param name="pVCData">VC data returned</param>
            /// <param name="pcVC">Number of VCs as parameter, number of valid entries on completion</param>
            /// <returns>CtxSmcErrorCode signifying success or failure</returns>
            [DllImport(@"ctxsmcapi.dll", EntryPoint = "CtxSmcGetSessionDataV2")]
            public static extern int CtxSmcGetSessionDataV2(IntPtr hSession,
                                                            uint cbData,
                                                            IntPtr pData,
                                                            uint cbVCData,
                                                            IntPtr pVCData,
                                                            ref uint pcVC);
            /// <summary>
            /// Wrapper around the CtxSmcGetSessionStartupData API call
            /// </summary>
            /// <param name="hSession">Open session handle</param>
            /// <param name="ConnectTime">Session startup time, output</param>
            /// <returns>Call result</returns>
            [DllImport(@"ctxsmcapi.dll", EntryPoint = "CtxSmcGetSessionStartupData")]
            public static extern int CtxSmcGetSessionStartupData(IntPtr hSession,
                                                            ref uint ConnectTime);
        }
        #endregion
    }
}
