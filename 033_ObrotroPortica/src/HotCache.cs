/*
 * Keeps the service's stack, print and SDK states, logon and smart-card flags, session ids and a
 * set of audio, display and multimedia settings in one HOTCACHE_DATA structure. After every change
 * it rewrites the whole structure into the named shared memory mapping. Every setter and Update
 * method changes the structure under m_lock and then calls Publish, so the mapping holds a copy
 * taken at one moment. Three enum states are also kept in typed fields, which their getters
 * return. If the mapping cannot be created, or after Dispose, values are still stored and read in
 * process, but nothing is written to shared memory.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Properties;
using Obrotro.Portica.Sdk;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// The service state and session settings that other components of the machine read without
    /// asking the service: kept here and mirrored, on every change, into the shared memory
    /// mapping Global\PorticaHotCache (layout HOTCACHE_DATA).
    /// </summary>
    internal class HotCache : IDisposable
    {
        /// <summary>
        /// The Global\ prefix puts the mapping in the machine-wide kernel namespace, so processes
        /// in every session open the same object.
        /// </summary>
        private const string MappingName = @"Global\PorticaHotCache";

        /// <summary>
        /// Sequential layout makes the mapping's bytes follow the field order, with SequenceId at
        /// offset 0 and one 4-byte value per field; changing the order or a type moves every later
        /// value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HOTCACHE_DATA
        {
            public uint SequenceId;
            public uint StackState;
            public uint PrintSessionState;
            public uint ResultantSdkState;
            public uint SessionLoggedOn;
            public uint IsSmartCard;
            public int SessionId;
            public uint IsIcaSessionRunning;
            public int IcaSessionId;
            public uint ClientAudioQuality;
            public uint ClientAudioQualityPolicy;
            public uint PolicyDisableClientAudioMapping;
            public uint PolicyTurnOnClientAudioMicrophone;
            public uint PolicyTurnOffWallpaper;
            public uint PolicyTurnOffMenuWindowAnimation;
            public uint PolicyDoNotShowWindowContentsWhileDragging;
            public uint SpeedScreenMultimediaEnabled;
            public uint SpeedScreenMultimediaShadowDisable;
            public uint SpeedScreenMultimediaUseDefaultBufferSize;
            public uint SpeedScreenMultimediaUserBufferSize;
        }

        /// <summary>
        /// Guards m_data, the three typed state fields and the view, so a Publish never copies a
        /// half-updated structure and never runs during Dispose.
        /// </summary>
        private readonly object m_lock = new object();
        private HOTCACHE_DATA m_data;
        /// <summary>
        /// These typed copies are what the getters return; m_data holds the same values as uint for
        /// the mapping.
        /// </summary>
        private StackManager.StackState m_state;
        private PrintManager.SessionState m_printState;
        private IcaStackStateEnum m_resultant;
        private MemoryMappedFile m_mapping;
        private MemoryMappedViewAccessor m_view;

        public HotCache()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Set before the first Publish, so the mapping starts by showing no ICA session rather
            // than session 0.
            m_data.IcaSessionId = -1;
            try
            {
                // CreateOrOpen joins an existing mapping of that name if there is one. The size is
                // Marshal.SizeOf of the structure: twenty 4-byte fields, 80 bytes.
                m_mapping = MemoryMappedFile.CreateOrOpen(MappingName, Marshal.SizeOf(typeof(HOTCACHE_DATA)));
                m_view = m_mapping.CreateViewAccessor();
                // The first Publish overwrites whatever the mapping held with this instance's
                // starting values.
                Publish();
            }
            catch (Exception e)
            {
                // Without the mapping the values are still kept for the service itself.
                trace.Log(FunctionTraceLevel.Error, "{0}: {1}", Resources.HotCache_CreateFileMappingException, e.Message);
                // Dispose leaves m_view null, so later Publish calls skip the write while the
                // properties keep working in process.
                Dispose();
            }
            trace.Exit();
        }

        public StackManager.StackState State
        {
            get { lock (m_lock) return m_state; }
            // The enum and its uint form are stored in one locked step, so the getter and the
            // mapping never disagree.
            set { lock (m_lock) { m_state = value; m_data.StackState = (uint)value; Publish(); } }
        }

        public PrintManager.SessionState PrintSessionState
        {
            get { lock (m_lock) return m_printState; }
            set { lock (m_lock) { m_printState = value; m_data.PrintSessionState = (uint)value; Publish(); } }
        }

        public IcaStackStateEnum ResultantSdkState
        {
            get { lock (m_lock) return m_resultant; }
            set { lock (m_lock) { m_resultant = value; m_data.ResultantSdkState = (uint)value; Publish(); } }
        }

        public bool SessionLoggedOn
        {
            get { lock (m_lock) return m_data.SessionLoggedOn != 0; }
            // Booleans are stored as 1 or 0 because the mapping holds only 32-bit integers; the
            // getter treats any non-zero value as true.
            set { lock (m_lock) { m_data.SessionLoggedOn = value ? 1u : 0u; Publish(); } }
        }

        public bool IsSmartCard
        {
            get { lock (m_lock) return m_data.IsSmartCard != 0; }
            set { lock (m_lock) { m_data.IsSmartCard = value ? 1u : 0u; Publish(); } }
        }

        public int SessionId
        {
            get { lock (m_lock) return m_data.SessionId; }
            set { lock (m_lock) { m_data.SessionId = value; Publish(); } }
        }

        /// <summary>
        /// Records whether an ICA session runs and in which session (-1 for none).
        /// </summary>
        public void SetIsIcaSessionRunning(bool running, long sessionId)
        {
            lock (m_lock)
            {
                m_data.IsIcaSessionRunning = running ? 1u : 0u;
                // The long is cast to int without a check; values within int range, including -1
                // for no session, pass unchanged.
                m_data.IcaSessionId = (int)sessionId;
                Publish();
            }
        }

        public bool GetIsIcaSessionRunning()
        {
            lock (m_lock) return m_data.IsIcaSessionRunning != 0;
        }

        public int GetIcaSessionId()
        {
            lock (m_lock) return m_data.IcaSessionId;
        }

        public void SetSequenceId(uint sequenceId)
        {
            // SequenceId is the first field of the mapping and goes out with the whole structure
            // on this Publish.
            lock (m_lock) { m_data.SequenceId = sequenceId; Publish(); }
        }

        // The Update methods copy one setting of the current configuration into the cache; a
        // setting that is not configured leaves the cached value as it is.
        public void UpdateClientAudioQuality() { Number("Policies/ClientAudioQuality/Quality", ref m_data.ClientAudioQuality); }
        public void UpdateClientAudioQualityPolicy() { Policy("Policies/ClientAudioQuality/Policy", ref m_data.ClientAudioQualityPolicy); }
        public void UpdatePolicyDisableClientAudioMapping() { Policy("Policies/DisableClientAudioMapping/Policy", ref m_data.PolicyDisableClientAudioMapping); }
        public void UpdatePolicyTurnOnClientAudioMicrophone() { Policy("Policies/ClientAudioMicrophone/Policy", ref m_data.PolicyTurnOnClientAudioMicrophone); }
        public void UpdatePolicyTurnOffWallpaper() { Policy("Policies/TurnOffWallpaper/Policy", ref m_data.PolicyTurnOffWallpaper); }
        public void UpdatePolicyTurnOffMenuWindowAnimation() { Policy("Policies/TurnOffMenuWindowAnimation/Policy", ref m_data.PolicyTurnOffMenuWindowAnimation); }
        public void UpdatePolicyDoNotShowWindowContentsWhileDragging() { Policy("Policies/DoNotShowWindowContentsWhileDragging/Policy", ref m_data.PolicyDoNotShowWindowContentsWhileDragging); }
        public void UpdateSpeedScreenMultimediaEnabled() { Bool("System/SpeedScreenMultimedia/Enabled", ref m_data.SpeedScreenMultimediaEnabled); }
        public void UpdateSpeedScreenMultimediaShadowDisable() { Bool("System/SpeedScreenMultimedia/DisabledDuringShadowing", ref m_data.SpeedScreenMultimediaShadowDisable); }
        public void UpdateSpeedScreenMultimediaUseDefaultBufferSize() { Bool("System/SpeedScreenMultimedia/UseDefaultBufferSize", ref m_data.SpeedScreenMultimediaUseDefaultBufferSize); }
        public void UpdateSpeedScreenMultimediaUserBufferSize() { Number("System/SpeedScreenMultimedia/UserBufferSize", ref m_data.SpeedScreenMultimediaUserBufferSize); }

        /// <summary>
        /// The setting is read through the ConfigurationManager singleton before the lock is taken,
        /// so the lock is not held during the configuration call. The ref argument is a field of
        /// m_data, so the assignment writes straight into the structure that Publish copies. Only a
        /// Success status changes it.
        /// </summary>
        private void Number(string name, ref uint field)
        {
            uint value = 0;
            if (Single<ConfigurationManager>.instance.GetNumberValue(name, ref value) == Status.Success)
            {
                lock (m_lock) { field = value; Publish(); }
            }
        }

        private void Bool(string name, ref uint field)
        {
            // The starting false is discarded unless the call returns Success, in which case the
            // value read replaces it.
            bool value = false;
            if (Single<ConfigurationManager>.instance.GetBoolValue(name, ref value) == Status.Success)
            {
                lock (m_lock) { field = value ? 1u : 0u; Publish(); }
            }
        }

        private void Policy(string name, ref uint field)
        {
            // unknown is only a starting value; the field is touched only when the call returns
            // Success.
            PolicyState value = PolicyState.unknown;
            if (Single<ConfigurationManager>.instance.GetPolicyState(name, ref value) == Status.Success)
            {
                // The policy state is stored by its numeric enum value.
                lock (m_lock) { field = (uint)value; Publish(); }
            }
        }

        /// <summary>
        /// Copies the values into the shared mapping; called with m_lock held.
        /// </summary>
        private void Publish()
        {
            if (m_view != null)
            {
                // The whole structure is written at offset 0 on every change, not just the field
                // that changed.
                m_view.Write(0, ref m_data);
            }
        }

        public void Dispose()
        {
            // Taking the lock waits for any Publish in progress before the view is closed.
            lock (m_lock)
            {
                if (m_view != null) m_view.Dispose();
                if (m_mapping != null) m_mapping.Dispose();
                // Nulling both fields makes a second Dispose do nothing and stops Publish from
                // touching a closed view.
                m_view = null;
                m_mapping = null;
            }
        }
    }
}
