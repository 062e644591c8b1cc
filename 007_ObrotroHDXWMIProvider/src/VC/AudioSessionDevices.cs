/*
 * Collects per-session audio status into AudioSessionInfo objects, each with a list of
 * AudioSessionDeviceInfo entries, from one of two sources picked when AudioSessionDevices is
 * constructed. For sessions of type xd, AudioSharedMemory maps a named shared-memory section and
 * reads a header followed by a run of fixed-layout session records, and only the in-use records
 * are kept. Otherwise the code walks an audio status registry key whose subkeys are sessions and
 * whose own subkeys are devices. GetSession and GetDevicesForSession then look up the loaded list
 * by session ID without changing it. Each load clears the list first, so the latest load replaces
 * whatever an earlier one found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Microsoft.Win32;
using Obrotro.HDX.WMI.Provider.Utilities;
// ReSharper disable InconsistentNaming

namespace Obrotro.HDX.WMI.Provider.VC
{
    internal class AudioSessionDevices
    {
        #region VC Specific

        // key names used by XA code
        public const string AUDIO_STATUS_X64 = "SOFTWARE\\Wow6432Node\\Obrotro\\Audio\\status"; // on 32 bit machine this key doesn't exist
        /// <summary>
        /// TryToOpenKey tries the Wow6432Node path first when ProcessHelper.Is64Bit() is true and
        /// the plain path first otherwise, falling back to the other if the first is absent.
        /// </summary>
        public const string AUDIO_STATUS_X86 = "SOFTWARE\\Obrotro\\Audio\\status"; // on 64 bit machine this key doesn't exist

        #endregion VC Specific

        #region Data

        /// <summary>
        /// The only store of results. Both Load methods clear it before filling it, and both lookup
        /// methods only read it.
        /// </summary>
        private readonly List<AudioSessionInfo> _sessions = new List<AudioSessionInfo>();

        #endregion Data

        /// <summary>
        /// The session type is checked once here; calling the other Load method later switches the
        /// source and discards the current list.
        /// </summary>
        public AudioSessionDevices()
        {
            if (Session.Instance.CurrentSessionType == SessionType.xd)
                LoadSessionsXD();
            else LoadSessionsXA();
        }

        /// <summary>
        /// Rebuilds the list from the registry. Each subkey name of the status key becomes one
        /// session, through LoadSessionXA.
        /// </summary>
        public void LoadSessionsXA()
        {
            _sessions.Clear();
            // Null when neither status path exists, which leaves the list empty.
            var statusKey = TryToOpenKey();
            if (statusKey == null)
                return;

            try
            {
                var keyNames = statusKey.GetSubKeyNames();
                if (keyNames != null && keyNames.Length > 0)
                {
                    foreach (var keyName in keyNames)
                        LoadSessionXA(statusKey, keyName);
                }
            }
            finally
            {
                // Closed in finally so the key handle is released even when a value fails to parse
                // further down and the exception leaves this method.
                statusKey.Close();
            }
        }

        /// <summary>
        /// Reads one session subkey and its device subkeys into a new AudioSessionInfo, and appends
        /// it to _sessions only when every read succeeded.
        /// </summary>
        private void LoadSessionXA(RegistryKey statusKey, string sessionKeyName)
        {
            if (statusKey == null)
                return;

            // Open the subkey by name.
            var sessionKey = statusKey.OpenSubKey(sessionKeyName);
            // A subkey that was listed but can no longer be opened is skipped, so the session
            // count can be lower than the number of names enumerated.
            if (sessionKey == null)
                return; // key was deleted, going to have to trust the rest of the logic to properly handle this
            try
            {
                AudioSessionInfo session = new AudioSessionInfo();
                // The session ID comes from the subkey name, not from a value inside the key.
                SetUpSessionProperties(sessionKeyName, sessionKey, session);

                // need to get the subkeys
                var deviceKeyNames = sessionKey.GetSubKeyNames();
                if (deviceKeyNames != null && deviceKeyNames.Length > 0)
                {
                    foreach (var deviceKeyName in deviceKeyNames)
                    {
                        var device = new AudioSessionDeviceInfo();
                        var deviceKey = sessionKey.OpenSubKey(deviceKeyName);
                        // If a device subkey cannot be opened, the device is still added below
                        // with all fields at their defaults, for example DeviceID 0.
                        if (deviceKey != null)
                        {
                            try
                            {
                                SetUpDeviceProperties(deviceKeyName, deviceKey, device);
                            }
                            finally
                            {
                                deviceKey.Close();
                            }
                        }

                        session.Devices.Add(device);
                    }
                }

                 // Reached only if no device threw. Otherwise the exception passes through the
                 // finally blocks and this session is not added.
                 _sessions.Add(session);
            }
            finally
            {
                sessionKey.Close();
            }
        }

        /// <summary>
        /// Registry values are read through RegistryHelper; what it returns for a missing value
        /// depends on that helper.
        /// </summary>
        private void SetUpSessionProperties(string sessionKeyName, RegistryKey sessionKey, AudioSessionInfo session)
        {
            if (sessionKey == null)
                return;
            // For example, a subkey named "Session 3" gives SessionID 3.
            session.SessionID = ParseID(sessionKeyName);
            session.Session_AudioDisabled = RegistryHelper.GetBooleanValue(sessionKey, "Audio Disabled");
            session.Session_AudioInputDisabled = RegistryHelper.GetBooleanValue(sessionKey, "Audio Input Disabled");
            session.Session_CodecsDisabled = RegistryHelper.GetBooleanValue(sessionKey, "Codecs Disabled");
            session.Session_MaxSupportedFormat = RegistryHelper.GetStringValue(sessionKey, "Max Supported Format");
        }

        /// <summary>
        /// Copies the device's registry values into device and decodes the "Wire Format" text into
        /// the driver and wire format structures.
        /// </summary>
        private void SetUpDeviceProperties(string deviceKeyName, RegistryKey deviceKey, AudioSessionDeviceInfo device)
        {
            if (deviceKey == null)
                return;

            // The int is cast to uint unchecked, so for example -1 becomes 4294967295.
            device.DeviceID = (uint)RegistryHelper.GetIntValue(deviceKey, "Device ID");
            device.ApplicationFormat = RegistryHelper.GetStringValue(deviceKey, "Application Format");
            device.Name = RegistryHelper.GetStringValue(deviceKey, "Device Name");
            device.Roles = RegistryHelper.GetIntValue(deviceKey, "Device Roles");
            device.State = RegistryHelper.GetIntValue(deviceKey, "Device State");
            device.Type = RegistryHelper.GetIntValue(deviceKey, "Device Type");
            device.MaxPacketSize = RegistryHelper.GetIntValue(deviceKey, "Max Packet Size");
            device.MaxPackets = RegistryHelper.GetIntValue(deviceKey, "Max Packets");
            device.Opened = RegistryHelper.GetBooleanValue(deviceKey, "Opened");

           // The text is a comma-separated list of name=value pairs, for example "nChannels=2,
           // nSamplesPerSec=44100".
           var wireFormatText = RegistryHelper.GetStringValue(deviceKey, "Wire Format"); 
          
           WindowsMM.WAVEFORMATEXTENSIBLE DriverFormat = new WindowsMM.WAVEFORMATEXTENSIBLE();
           vdcam.FORMAT_ID WireFormat = new vdcam.FORMAT_ID(); 
           // Null or empty text gives no pairs, so both formats stay at their zero-initialised
           // defaults.
           var wireFormats = string.IsNullOrEmpty(wireFormatText) ? new string[0] : wireFormatText.Split(',');
           foreach (var pair in wireFormats)
           {
               // Splitting on '=' and trimming turns " nChannels=2" into the name "nChannels" and
               // the value "2".
               string[] wirepair = pair.Split('=');
               var wireValue = wirepair[1].Trim();
               var wireName = wirepair[0].Trim();
               // Names that match no case are ignored, so unknown fields leave the structures
               // unchanged.
               switch (wireName)
               {
                   case "wFormatTag":
                       // ushort.Parse throws for non-numeric text or values above 65535. The
                       // exception propagates out after the device key is closed.
                       DriverFormat.Format.wFormatTag = ushort.Parse(wireValue);
                       break;
                   case "nChannels":
                       DriverFormat.Format.nChannels = ushort.Parse(wireValue);
                       break;
                   case "wBitsPerSample":
                       DriverFormat.Format.wBitsPerSample = ushort.Parse(wireValue);
                       break;
                   case "nSamplesPerSec":
                       DriverFormat.Format.nSamplesPerSec = uint.Parse(wireValue);
                       break;
                   case "nBlockAlign":
                       DriverFormat.Format.nBlockAlign = ushort.Parse(wireValue);
                       break;
                   case "nAvgBytesPerSec":
                       DriverFormat.Format.nAvgBytesPerSec = uint.Parse(wireValue);
                       break;
                   case "CAM Format":
                       WireFormat.iFormat = ushort.Parse(wireValue);
                       break;
                   case "CAM Subformat":
                       {
                           // The value is split at 'x' and the part after it is read as hex, for
                           // example "0x10" gives 16. A value with no 'x', or with more than one,
                           // leaves wSubFormat at 0.
                           var bits = wireValue.Split('x');
                           if (bits != null && bits.Length == 2)
                           {
                               WireFormat.wSubFormat = ushort.Parse(bits[1], System.Globalization.NumberStyles.HexNumber);
                           }
                       }
                       break;
               }
           }
           // Both structures are assigned only after all the pairs are parsed, so a parse failure
           // leaves the device's formats unset.
           device.DriverFormat = DriverFormat;
           device.WireFormat = WireFormat;
        }
        

        /// <summary>
        /// Takes the text after the last space and parses it as a uint. It returns 0 when there is
        /// no space, for example "Session", and when parsing fails, for example "Session abc".
        /// </summary>
        private uint ParseID(string sessionName)
        {
            uint result = 0;
            var pos = sessionName.LastIndexOf(" ");
            if (pos > -1)
            {
                var id = sessionName.Substring(pos + 1).Trim();
                try
                {
                    result = uint.Parse(id);
                }
                catch (Exception ex)
                {
                    // A parse failure is only traced, never rethrown, so a bad name yields session
                    // ID 0 instead of stopping the load.
                    Trace.WriteLine(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the opened status key from HKEY_LOCAL_MACHINE, or null if neither path exists.
        /// The caller owns the key and must close it.
        /// </summary>
        private RegistryKey TryToOpenKey()
        {
            RegistryKey statusKey = null;
            string keyName = ProcessHelper.Is64Bit() ? AUDIO_STATUS_X64 : AUDIO_STATUS_X86;
            statusKey = Registry.LocalMachine.OpenSubKey(keyName);
            if (statusKey == null)
            {
                // try it the other way around
                keyName = ProcessHelper.Is64Bit() ? AUDIO_STATUS_X86 : AUDIO_STATUS_X64;
                // This fallback covers the case where the key sits under the other path than the
                // bitness check expects.
                statusKey = Registry.LocalMachine.OpenSubKey(keyName);
            }
            return statusKey;
        }

        /// <summary>
        /// Rebuilds the list from shared memory and keeps only the records whose InUse flag is set.
        /// </summary>
        public void LoadSessionsXD()
        {
            _sessions.Clear();
            var sharedmem = new AudioSharedMemory();
            try
            {
                // If the mapping cannot be opened, Attach returns without throwing. Any exception
                // from GetData is swallowed below, so the list stays empty.
                sharedmem.Attach();
                var data = sharedmem.GetData();
                if (data != null && data.Length > 0)
                {
                    foreach (var elem in data)
                    {
                        // Records with bInUse other than 1 are dropped here. For xd sessions, each
                        // record kept has already had its SessionID replaced by the current
                        // session ID in GetData.
                        if(elem.InUse)
                            _sessions.Add(elem);
                    }
                }
            }
            catch (Exception)
            {
                // problem reading the file
            }
            finally
            {
                // Detach runs whether the read worked or not, so the mapping and view are never
                // left open after a load.
                sharedmem.Detach();
            }
            
        }

        /// <summary>
        /// Sets Session to the first loaded session with sessionID. Device gets the first non-null
        /// device of that session, or the first one whose DeviceID equals deviceID when deviceID is
        /// given. When nothing matches, the ref arguments keep the values the caller passed in.
        /// </summary>
        public void GetSession(uint sessionID, uint? deviceID, ref AudioSessionInfo Session, ref AudioSessionDeviceInfo Device)
        {
            foreach (var session in _sessions)
            {
                if (session != null && session.SessionID == sessionID)
                {
                    Session = session;
                    foreach (var device in session.Devices)
                    {
                        if (device != null)
                        {
                            // A null deviceID matches any device. In the shared-memory path render
                            // devices come before capture devices, so with no ID the first render
                            // device is returned if there is one.
                            if (deviceID.HasValue && (device.DeviceID != deviceID))
                                continue;
                            Device = device;
                            break;
                        }
                    }
                    // The search stops at the first matching session even when no matching device
                    // was found in it.
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the device IDs of every session with sessionID, or an empty list when none
        /// match.
        /// </summary>
        public List<uint> GetDevicesForSession(uint sessionID)
        {
            List<uint> devices = new List<uint>();
            foreach (var session in _sessions)
            {
                // Unlike GetSession this does not stop at the first match, so sessions sharing an
                // ID all contribute their devices.
                if (session != null && session.SessionID == sessionID)
                {
                    foreach (var device in session.Devices)
                    {
                        if (device != null )
                            devices.Add(device.DeviceID);
                    }
                }
            }
            return devices;
        }

    }

    /// <summary>
    /// Filled either from the registry, where only SessionID, the Session_ values and Devices are
    /// set, or from shared memory, where everything except the Session_ values and the driver
    /// device counts is set.
    /// </summary>
    internal class AudioSessionInfo
    {
        public uint SessionID { get; set; }
        public bool InUse { get; set; } // _pvData->Audio[n].bInUse
        public uint SequenceNumber { get; set; } // _pvData->Audio[n].SequenceNumber

        // Policy-related fields
        public bool CaptureEnabled { get; set; } // Audio[n].CaptureEnabled
        /// <summary>
        /// The shared-memory path sets the bool policy fields to true for any non-zero value, and
        /// copies the uint ones unchanged.
        /// </summary>
        public bool ServerPolicyClientAudioDisabled { get; set; }
        public bool ServerPolicyStateClientMicrophoneOn { get; set; }
        public bool ServerPolicyValueClientMicrophoneOn { get; set; }
        public uint ServerPolicyStateClientAudioQuality { get; set; }
        public uint ServerPolicyValueClientAudioQuality { get; set; }
        public uint ServerPolicyValueAudioBandwidthLimit { get; set; }
        public uint ServerPolicyStateClientPlugNPlay { get; set; }
        public uint ServerPolicyValueClientPlugNPlay { get; set; } // ServerPolicyValueClientPlugNplay

        // Status-related fields
        public uint BytesSent { get; set; } // Audio[n].BytesSent
        public uint BytesReceived { get; set; } // Audio[n].BytesReceived
        public uint PreCompressedBytesSent { get; set; } // PreCompressedBytesSend
        public uint PostCompressedBytesSent { get; set; } // PostCompressedBytesSend
        public uint PreExpansionBytesReceived { get; set; } // PreExpansionBytesReceived
        public uint PostExpansionBytesReceived { get; set; } // PostExpansionBytesReceived
        public uint ClientResetReceivedNone { get; set; } // ClientResetReceivedNone
        public uint ClientResetsReceivedRender { get; set; } // ClientResetsReceivedRender
        public uint ClientResetsReceivedCapture { get; set; } // ClientResetsReceivedCapture
        public uint ClientRecordDeviceOpenFailureCount { get; set; } // ClientRecordDeviceOpenFailureCount
        public bool NetworkReaderThreadRunning { get; set; } // NetworkReaderThreadRunning
        public bool NetworkWriterThreadRunning { get; set; } // NetworkWriterThreadRunning
        public bool InvalidBufferedCommandFound { get; set; } // InvalidBufferedCommandFound

        public bool DefaultDeviceSetSuccessfully { get; set; } // DefaultDeviceSetSuccessfully
        public bool RenderEndpointFormatSetSuccessfully { get; set; } // RenderEndpointFormatSetSuccessfully
        public bool CaptureEndpointFormatSetSuccessfully { get; set; } // CaptureEndpointFormatSetSuccessfully

        public uint ClientCaps { get; set; } // ClientCaps

        // Rtp-related fields
        public AudioSharedMemory.RTPAUDIO_PROPERTIES RtpAudioInfo { get; set; }

        // Devices with formats, that have been instantiated
        public List<AudioSessionDeviceInfo> Devices = new List<AudioSessionDeviceInfo>();

        public byte DriverRenderDevices { get; set; }
        public byte DriverCaptureDevices { get; set; }

        // Per session values from Registry
        public bool Session_AudioDisabled { get; set; }
        public bool Session_AudioInputDisabled { get; set; }
        public bool Session_CodecsDisabled { get; set; }
        /// <summary>
        /// Set only by the registry path; records from shared memory leave these false and null.
        /// </summary>
        public string Session_MaxSupportedFormat { get; set; }

    }

    /// <summary>
    /// ApplicationFormat, MaxPacketSize, MaxPackets and Opened are set only by the registry path.
    /// The shared-memory path fills the ID, name, roles, state, type and both formats.
    /// </summary>
    internal class AudioSessionDeviceInfo
    {
        public uint DeviceID { get; set; } // Device ID
        public string ApplicationFormat { get; set; } // Application Format - Format send WIRELINE to the client by the session device
        public string Name { get; set; } // DeviceName
        public int Roles { get; set; } // Device Roles
        public int State { get; set; } // Device State
        public int Type { get; set; } // Device Type
        public int MaxPacketSize { get; set; } // Max Packet Size
        public int MaxPackets { get; set; } // Max Packets
        public bool Opened { get; set; } // Opened

        // Wireline and driver formats
        public vdcam.FORMAT_ID WireFormat;
        /// <summary>
        /// Set from the parsed "Wire Format" text in the registry path, or copied from the
        /// shared-memory device record.
        /// </summary>
        public WindowsMM.WAVEFORMATEXTENSIBLE DriverFormat { get; set; }

        // Get current bitrate from format
        public uint BitRate
        {
            // Computed through vdcam from WireFormat on each read, so it changes whenever
            // WireFormat is replaced.
            get { return vdcam.GetBitRate(WireFormat); }
        }

        // Get code from format
        public string Codec
        {
            // Also derived from WireFormat through vdcam on each read; nothing stores it.
            get { return vdcam.GetCodec(WireFormat); }
        }
    
    }

    /// <summary>
    /// Wraps a read-only view of a named file mapping. Attach opens and maps it, GetData decodes
    /// it, and Detach releases it, in that order.
    /// </summary>
    internal class AudioSharedMemory
    {
        // We have to match these
        private const uint MAX_RENDER_DEVICES = 8;
        private const uint MAX_CAPTURE_DEVICES = 8;
        private const int DEVICE_NAME_LENGTH = 255;


        [DllImport("coredll.dll", SetLastError = true)]
        static extern int GetLastError();
        
        /// <summary>
        /// Handle returned by OpenFileMapping, or zero while not attached. Attach does nothing when
        /// it is already non-zero.
        /// </summary>
        private IntPtr hHandle;
        /// <summary>
        /// Start of the mapped view that GetData reads from, or zero while no view is mapped.
        /// </summary>
        private IntPtr pBuffer;

        #region Structures

        /// <summary>
        /// Pack = 1 keeps the layout at exactly three uints, 12 bytes, which is also the offset
        /// where the first session record starts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXAUDIO_PERFDATA_HEADER
        {
            /// <summary>
            /// Number of session records that follow the header; GetData reads exactly this many.
            /// </summary>
            public uint nEntries;
            public uint nInUseEntries;
            public uint nMode;

        };

        /// <summary>
        /// One device slot inside a session record. Six bytes and a ushort take 8 bytes before the
        /// name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, CharSet=CharSet.Unicode)]
        [ComVisible(false)]
        public struct CTXAUDIO_DEVICE 
        {
            public byte DeviceID;
            public byte Reserved1;
            public byte DeviceType;
            public byte DeviceState;
            public byte DefaultRoles;
            public byte Reserved2;
            public ushort Reserved3;
            /// <summary>
            /// With CharSet.Unicode, this is 256 UTF-16 characters stored inline, 512 bytes, so
            /// every slot has the same fixed size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DeviceName;
            public vdcam.FORMAT_ID WireFormat;
            public WindowsMM.WAVEFORMATEXTENSIBLE DriverFormat;
        };

        /// <summary>
        /// Field order and sizes set every byte offset in the record, and GetData steps from one
        /// record to the next by Marshal.SizeOf of this struct. Reordering, adding or resizing a
        /// field shifts all later reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXAUDIO_SESSION_PROPERTIES
        {
            /// <summary>
            /// GetData treats only the exact value 1 as in use.
            /// </summary>
            public uint bInUse;
            public uint SequenceNumber;
            public uint SessionId;
            public uint bPipeServerThreadRunning;
            public uint bCaptureEnabled;
            public uint ServerPolicyClientAudioDisabled;
            public uint ServerPolicyStateClientMicrophoneOn;
            public uint ServerPolicyValueClientMicrophoneOn;
            public uint ServerPolicyStateClientAudioQuality;
            public uint ServerPolicyValueClientAudioQuality;
            public uint ServerPolicyValueAudioBandwidthLimit;
            public uint ServerPolicyStateClientPlugNPlay;
            public uint ServerPolicyValueClientPlugNPlay;
            public uint BytesSent;
            public uint BytesReceived;
            public uint PreCompressedBytesSent;
            public uint PostCompressedBytesSent;
            public uint PreExpansionBytesReceived;
            public uint PostExpansionBytesReceived;
            public uint ClientResetReceivedNone;
            public uint ClientResetsReceivedRender;
            public uint ClientResetsReceivedCapture;
            public uint ClientRecordDeviceOpenFailureCount;
            public uint bNetworkReaderThreadRunning;
            public uint bNetworkWriterThreadRunning;
            public uint bInvalidBufferedCommandFound;
            public uint bDefaultDeviceSetSuccessfully;
            public uint bRenderEndpointFormatSetSuccessfully;
            public uint bCaptureEndpointFormatSetSuccessfully;
            public uint ClientCaps;
            public RTPAUDIO_PROPERTIES RtpAudioInfo;
            /// <summary>
            /// These counts say how many of the eight render and eight capture slots below hold
            /// devices.
            /// </summary>
            public byte DriverRenderDevices;
            public byte DriverCaptureDevices;
            public ushort Reserved;
            /// <summary>
            /// Each slot is a separate field, so GetData picks slots by index with an if-else chain
            /// instead of an array.
            /// </summary>
            public CTXAUDIO_DEVICE RenderDeviceFormat0;
            public CTXAUDIO_DEVICE RenderDeviceFormat1;
            public CTXAUDIO_DEVICE RenderDeviceFormat2;
            public CTXAUDIO_DEVICE RenderDeviceFormat3;
            public CTXAUDIO_DEVICE RenderDeviceFormat4;
            public CTXAUDIO_DEVICE RenderDeviceFormat5;
            public CTXAUDIO_DEVICE RenderDeviceFormat6;
            public CTXAUDIO_DEVICE RenderDeviceFormat7;
            public CTXAUDIO_DEVICE CaptureDeviceFormat0;
            public CTXAUDIO_DEVICE CaptureDeviceFormat1;
            public CTXAUDIO_DEVICE CaptureDeviceFormat2;
            public CTXAUDIO_DEVICE CaptureDeviceFormat3;
            public CTXAUDIO_DEVICE CaptureDeviceFormat4;
            public CTXAUDIO_DEVICE CaptureDeviceFormat5;
            public CTXAUDIO_DEVICE CaptureDeviceFormat6;
            public CTXAUDIO_DEVICE CaptureDeviceFormat7;
        } ;

        /// <summary>
        /// Eight packed uints, 32 bytes, copied into AudioSessionInfo.RtpAudioInfo as a whole.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        [ComVisible(false)]
        public struct RTPAUDIO_PROPERTIES
        {
            public uint bRTPEnabled;
            public uint bHandShakeSuccess;
            public uint bRTPInUse;
            public uint bRTPClientCaps;
            public uint bServerPolicyValueRTPEnabled;
            public uint ServerPolicyPortLowest;
            public uint ServerPolicyPortHighest;
            public uint ServerPortUsedUDP;
        }
        #endregion Structures

        /// <summary>
        /// Holds the header from the most recent GetData call; its type also tells PtrToStructure
        /// and SizeOf which layout to use.
        /// </summary>
        CTXAUDIO_PERFDATA_HEADER m_pvData = new CTXAUDIO_PERFDATA_HEADER();

        /// <summary>
        /// Opens the mapping by its Global-namespace name for reading and maps a view of it. When
        /// the mapping does not exist, hHandle and pBuffer stay zero and no exception is thrown.
        /// </summary>
        public void Attach()
        {        
            // get a reference to the shared memory
            string MMF_FILE_NAME = "Global\\" + @"SpectrumPerfData";
            // A size of 0 makes MapViewOfFile map from offset 0 to the end of the mapping.
            uint MMF_MEM_SIZE = 0;  // all the way to EOF

            if (IntPtr.Zero != hHandle)
                return;

            hHandle = Kernel32.OpenFileMapping((uint)Kernel32.FileMapAccess.FileMapRead, false, MMF_FILE_NAME);

            if(IntPtr.Zero == hHandle)
            {
                System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return;
            }

            // Offsets 0, 0 start the view at the beginning, where the header lies.
            pBuffer = Kernel32.MapViewOfFile(hHandle, Kernel32.FileMapAccess.FileMapRead, 0, 0, MMF_MEM_SIZE);
        }

        /// <summary>
        /// Closes the handle and unmaps the view independently, so it can be called after a partial
        /// or failed Attach, and more than once.
        /// </summary>
        public void Detach()
        {   
            if (IntPtr.Zero != hHandle)
            {
                Kernel32.CloseHandle(hHandle);
                hHandle = IntPtr.Zero;
            }
            // The mapped view is unmapped as well as the handle being closed.
            if (IntPtr.Zero != pBuffer)
                Kernel32.UnmapViewOfFile(pBuffer);
            // Both fields are reset to zero, so a later Attach starts over.
            pBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Reads the header at pBuffer, then decodes nEntries session records laid end to end after
        /// it into AudioSessionInfo objects, including records that are not in use.
        /// </summary>
        public AudioSessionInfo[] GetData()
        {
            List<AudioSessionInfo> sessions = new List<AudioSessionInfo>();

            m_pvData = (CTXAUDIO_PERFDATA_HEADER)System.Runtime.InteropServices.Marshal.PtrToStructure(pBuffer, m_pvData.GetType());

            // The address is handled as a 64-bit integer so it can be advanced by byte counts.
            // With the 12-byte header, the first record is at pBuffer + 12.
            long intPtr = ((pBuffer).ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(m_pvData));

            for (int i = 0; i < m_pvData.nEntries; ++i) 
            {
                CTXAUDIO_SESSION_PROPERTIES pvAudioData = new CTXAUDIO_SESSION_PROPERTIES();

                pvAudioData = (CTXAUDIO_SESSION_PROPERTIES)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)(intPtr), pvAudioData.GetType());
                // The next record begins right after this one, at pBuffer + 12 + SizeOf(record)
                // for the second record, and so on.
                intPtr += System.Runtime.InteropServices.Marshal.SizeOf(pvAudioData);

                AudioSessionInfo session = new AudioSessionInfo();

                // For xd sessions every in-use record is given the current session ID, so a lookup
                // by that ID finds the first such record.
                if(pvAudioData.bInUse == 1 && Session.Instance.CurrentSessionType == SessionType.xd)
                {
                    pvAudioData.SessionId = Session.Instance.CurrentSessionId;
                }

                session.SessionID = pvAudioData.SessionId;
                // bInUse must be exactly 1; for example, 2 gives false here, and LoadSessionsXD
                // then drops the record.
                session.InUse = pvAudioData.bInUse == 1;
                session.SequenceNumber = pvAudioData.SequenceNumber;
                session.CaptureEnabled = pvAudioData.bCaptureEnabled != 0;
                session.ServerPolicyClientAudioDisabled = pvAudioData.ServerPolicyClientAudioDisabled != 0;
                session.ServerPolicyStateClientMicrophoneOn =  pvAudioData.ServerPolicyStateClientMicrophoneOn != 0;
                session.ServerPolicyValueClientMicrophoneOn = pvAudioData.ServerPolicyValueClientMicrophoneOn != 0;
                session.ServerPolicyStateClientAudioQuality = pvAudioData.ServerPolicyStateClientAudioQuality;
                session.ServerPolicyValueClientAudioQuality = pvAudioData.ServerPolicyValueClientAudioQuality;
                session.ServerPolicyValueAudioBandwidthLimit = pvAudioData.ServerPolicyValueAudioBandwidthLimit;
                session.ServerPolicyStateClientPlugNPlay = pvAudioData.ServerPolicyStateClientPlugNPlay;
                session.ServerPolicyValueClientPlugNPlay = pvAudioData.ServerPolicyValueClientPlugNPlay;
                session.BytesSent = pvAudioData.BytesSent;
                session.BytesReceived = pvAudioData.BytesReceived;
                session.PreCompressedBytesSent = pvAudioData.PreCompressedBytesSent;
                session.PostCompressedBytesSent = pvAudioData.PostCompressedBytesSent;
                session.PreExpansionBytesReceived = pvAudioData.PreExpansionBytesReceived;
                session.PostExpansionBytesReceived = pvAudioData.PostExpansionBytesReceived;
                session.ClientResetReceivedNone = pvAudioData.ClientResetReceivedNone;
                session.ClientResetsReceivedRender = pvAudioData.ClientResetsReceivedRender;
                session.ClientResetsReceivedCapture = pvAudioData.ClientResetsReceivedCapture;
                session.ClientRecordDeviceOpenFailureCount = pvAudioData.ClientRecordDeviceOpenFailureCount;
                session.NetworkReaderThreadRunning = pvAudioData.bNetworkReaderThreadRunning != 0;
                session.NetworkWriterThreadRunning = pvAudioData.bNetworkWriterThreadRunning != 0;
                session.InvalidBufferedCommandFound = pvAudioData.bInvalidBufferedCommandFound != 0;
                session.DefaultDeviceSetSuccessfully = pvAudioData.bDefaultDeviceSetSuccessfully != 0;
                session.RenderEndpointFormatSetSuccessfully = pvAudioData.bRenderEndpointFormatSetSuccessfully != 0;
                session.CaptureEndpointFormatSetSuccessfully = pvAudioData.bCaptureEndpointFormatSetSuccessfully != 0;
                session.ClientCaps = pvAudioData.ClientCaps;
                session.RtpAudioInfo = pvAudioData.RtpAudioInfo;

                // mark which devices are used
                
                // RenderDevice
                for (int j = 0; j < pvAudioData.DriverRenderDevices; ++j)
                {
                    AudioSessionDeviceInfo pvDeviceData = new AudioSessionDeviceInfo();
                    CTXAUDIO_DEVICE device;
                    // Index 8 and above has no slot, so a count of 10 still yields only eight
                    // render devices.
                    if (j==0)
                        device = pvAudioData.RenderDeviceFormat0;
                    else if (j==1)
                        device = pvAudioData.RenderDeviceFormat1;
                    else if (j==2)
                        device = pvAudioData.RenderDeviceFormat2;
                    else if (j==3)
                        device = pvAudioData.RenderDeviceFormat3;
                     else if (j==4)
                        device = pvAudioData.RenderDeviceFormat4;
                      else if (j==5)
                        device = pvAudioData.RenderDeviceFormat5;
                       else if (j==6)
                        device = pvAudioData.RenderDeviceFormat6;
                    else if(j==7)
                        device = pvAudioData.RenderDeviceFormat7;
                    else // looped through all drivers we have at this point
                        break;

                    // The byte-sized ID, roles, state and type are widened into the uint and int
                    // properties without changing their values.
                    pvDeviceData.DeviceID = device.DeviceID;
                    pvDeviceData.WireFormat = device.WireFormat;
                    pvDeviceData.DriverFormat = device.DriverFormat;
                    pvDeviceData.Name = device.DeviceName;
                    pvDeviceData.Roles = device.DefaultRoles;
                    pvDeviceData.State = device.DeviceState;
                    pvDeviceData.Type = device.DeviceType;

                    // Add devicedata to sessiondata
                    session.Devices.Add(pvDeviceData);
                }

                // Capture Devices
                for (int k = 0; k < pvAudioData.DriverCaptureDevices; ++k)
                {
                    AudioSessionDeviceInfo pvDeviceData = new AudioSessionDeviceInfo();
                    CTXAUDIO_DEVICE device;
                    // Capture slots follow the same rule as render slots, and their devices are
                    // appended after all the render devices.
                    if (k==0)
                        device = pvAudioData.CaptureDeviceFormat0;
                    else if (k==1)
                        device = pvAudioData.CaptureDeviceFormat1;
                    else if (k==2)
                        device = pvAudioData.CaptureDeviceFormat2;
                    else if (k==3)
                        device = pvAudioData.CaptureDeviceFormat3;
                    else if (k==4)
                        device = pvAudioData.CaptureDeviceFormat4;
                    else if (k==5)
                        device = pvAudioData.CaptureDeviceFormat5;
                    else if (k==6)
                        device = pvAudioData.CaptureDeviceFormat6;
                    else if (k==7)
                        device = pvAudioData.CaptureDeviceFormat7;
                    else // looped though all devices we have at this point
                        break;

                    pvDeviceData.DeviceID = device.DeviceID;
                    pvDeviceData.WireFormat = device.WireFormat;
                    pvDeviceData.DriverFormat = device.DriverFormat;
                    pvDeviceData.Name = device.DeviceName;
                    pvDeviceData.Roles = device.DefaultRoles;
                    pvDeviceData.State = device.DeviceState;
                    pvDeviceData.Type = device.DeviceType;

                    // Add devicedata to sessiondata
                    session.Devices.Add(pvDeviceData);
                }

                // Add sessiondata to array
                sessions.Add(session);
            }
            // Returned in record order, with each session's devices listed render devices first.
            return sessions.ToArray();
        }
 
    }

}
