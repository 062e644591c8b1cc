/*
 * Gathers the state of the Flash virtual channel for one session and exposes it as properties. The
 * constructor runs a fixed chain of steps: it reads the last Flash event-log entry, opens the V2
 * channel or else the V1 channel, loads the policy, and then reads browser and player versions and
 * per-session counters from a FlashSessions snapshot. Each step has its own try/catch, so a
 * failure only writes to LastError and the later steps still run. _VCFound records which channel
 * version opened, and that value is the channel key for every FlashSessions lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.ICA;
using System.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Flash virtual channel
    /// </summary>
    internal class Flash : VirtualChannel
    {
        #region internal variable

        /// <summary>
        /// Version
        /// </summary>
        private Int32 _flashVersion = 0;

        /// <summary>
        /// session id
        /// </summary>
        private UInt32 _sessionID = 0U;

        /// <summary>
        /// flash sessions
        /// </summary>
        private FlashSessions _sessions = null;

        /// <summary>
        /// which version of flash virtual channel is used in the session
        /// </summary>
        private UInt32 _VCFound = 0U;

        #endregion

        #region private properties
        private ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();

        #endregion

        public Flash._Policy Policy = new Flash._Policy();

        #region constructor

        /// <summary>
        /// sessions may be null. In that case every counter below is set to zero instead of being
        /// looked up.
        /// </summary>
        public Flash(UInt32 sessionID, FlashSessions sessions)
        {
            _sessions = sessions;
            _sessionID = sessionID;
            try
            {
                // from event log
                this.GetLastEventLogEntry();
            }
            catch (Exception e)
            {
                this.LastError = "Getting the Last EventLog failed: " + e.Message;
            }

            // _VCFound becomes 2 only if Init returns without throwing. If Init throws, the value
            // stays 0 and the V1 attempt below decides the value.
            try // first load the V2 channel, if it's present then we're done
            {
                this.Init("HDX MediaStream for Flash Data", "CTXFLS2", "CtxFlashSvc", sessionID);
                _VCFound = 2;  // used in communication with the flash cfg reader
            }
            catch (Exception e)
            {
                this.LastError = "Flash V2 VC initialization failed: " + e.Message;
            }

            try // V1, only if V2 channel is not present
            {
                // V1 is tried only when Present is still false after the V2 attempt. If neither
                // Init succeeds, _VCFound stays 0, and lookups use channel 0.
                if (!this.Present)
                {
                    this.Init("HDX MediaStream for Flash Data", "CTXFLSH", "CtxFlashSvc", sessionID);
                    _VCFound = 1;  // used in communication with the flash cfg reader
                }
            }
            catch (Exception e)
            {
                this.LastError = "Flash V1 VC initialization failed: " + e.Message;
            }

            // load policy data
            try
            {
                this.Policy.Load(sessionID);
                // _enabled mirrors the policy switch. It is set only if Load completes, so a
                // policy failure leaves _enabled at its earlier value.
                _enabled = this.Policy.Enabled;
            }
            catch (Exception e)
            {
                this.LastError = e.Message;
            }

            // get stats
            try
            {
                this.GetIEVersion();
                this.GetFlashPlayerVersion();

                // These counters are read once here, at construction. Later reads of the
                // properties return this snapshot, except Active on xa sessions, which queries
                // _sessions again.
                this.NumSubChannels = (sessions != null) ? sessions.GetNumSubChannels(sessionID, _VCFound) : 0;
                this.HDXFlashVersion = (sessions != null) ? sessions.GetHDXFlashVersion(sessionID, _VCFound) : 0;
                this.ScriptingCallsBrowserToFlashPlayer = (sessions != null) ? sessions.GetScriptingCallsBrowserToFlashPlayer(sessionID, _VCFound) : 0;
                this.ScriptingCallsFlashPlayerToBrowser = (sessions != null) ? sessions.GetScriptingCallsFlashPlayerToBrowser(sessionID, _VCFound) : 0;
                this.SscfFetches = (sessions != null) ? sessions.GetSscfFetches(sessionID, _VCFound) : 0;
                this.SscfBytes = (sessions != null) ? sessions.GetSscfBytes(sessionID, _VCFound) : 0L;
            }
            catch (Exception e)
            {
                this.LastError = "Fail to intialize Flash configuration reader module: " + e.Message;
            }

        }
        #endregion

        #region private methods
        private void GetIEVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Internet Explorer")
                    )
                {
                    // This throws if the key or value is missing. The catch records the error and
                    // leaves IEVersion null.
                    this.IEVersion = (string)key.GetValue("Version");
                }
            }
            catch (Exception e)
            {
                this.LastError = "Failed to get IE version: "+e.Message;
            }
        }

        private void GetFlashPlayerVersion()
        {
            // The property starts as an empty string, so it stays empty rather than null when the
            // registry key or the file cannot be read.
            this.FlashVersion = string.Empty;

            try
            {
                // first we get the path of flash player from the registry
                string regKey = @"Typelib\{D27CDB6B-AE6D-11CF-96B8-444553540000}\1.0\0\win32";
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(
                    regKey)
                )
                {
                    // GetValue(null) reads the key's default value. That value is the path of the
                    // registered type library file, whose ProductVersion is then reported.
                    string flashPlayerPath = (string)key.GetValue(null);

                    // then we get the version info
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(flashPlayerPath);
                    this.FlashVersion = info.ProductVersion;
                }
            }
            catch (Exception e)
            {
                this.LastError = "Failed to get Flash player version: " + e.Message;
            }

        }

        /// <summary>
        /// Get the last log from event log file
        /// </summary>
        private void GetLastEventLogEntry()
        {
            try
            {
                OperatingSystem os = Environment.OSVersion;
                // A version above 6.0 reads the Admin channel. Exactly 5.0 with "Service Pack 3"
                // reads the Application log. Anything else uses the legacy reader with a different
                // source name.
                if (os.Version > new System.Version(6, 0)) // Win7 
                {
                    _logEntry = ObrotroEventLog.GetLastEvent("Obrotro-Multimedia-Flash/Admin",
                        "Obrotro-Multimedia-Flash");
                }
                else if (os.Version == new System.Version(5, 0) && os.ServicePack == "Service Pack 3")	// for XP32
                {
                    _logEntry = ObrotroEventLog.GetLastEvent("Application",
                        "Obrotro-Multimedia-Flash");
                }
                else // XP64
                {
                    _logEntry = ObrotroEventLog.GetLastEventLogLegacy("Application",
                        "Obrotro HDX MediaStream for Flash");
                }

                // A null result is replaced with an empty entry, so LastEventLogEntry returns a
                // non-null object whenever this method completes.
                if (_logEntry == null)
                {
                    _logEntry = new ObrotroEventLogEntry();
                }
            }
            catch (Exception e)
            {
                this.LastError = "Failed to GetLastEventLogEntry: "+e.Message;
            }
        }
        #endregion

        #region public methods
        public int NumSubChannels
        {
            get;
            private set;
        }
        public UInt32 HDXFlashVersion
        {
            get;
            private set;
        }
        public UInt32 ScriptingCallsBrowserToFlashPlayer
        {
            get;
            private set;
        }
        public UInt32 ScriptingCallsFlashPlayerToBrowser
        {
            get;
            private set;
        }
        public UInt32 SscfFetches
        {
            get;
            private set;
        }
        public UInt64 SscfBytes
        {
            get;
            private set;
        }

        /// <summary>
        /// The answer depends on the session type. xd uses the NumSubChannels value cached by the
        /// constructor, xa looks the value up again in _sessions, and any other session type gets
        /// null.
        /// </summary>
        public override VirtualChannelActivity? Active
        {
            get
            {
                VirtualChannelActivity? curActive = null;

                if (Session.Instance.CurrentSessionType == SessionType.xd)
                {
                    curActive = (this.NumSubChannels > 0) ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
                }
                else if (Session.Instance.CurrentSessionType == SessionType.xa)
                {
                    // Here a null _sessions or a missing key both give 0, which reports Inactive.
                    int numSubChannel = (_sessions != null) ? _sessions.GetNumSubChannels(_sessionID, _VCFound) : 0;
                    curActive = (numSubChannel > 0) ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
                }

                return curActive;
            }
        }

        public string FlashVersion
        {
            get;
            private set;
        }

        public string IEVersion
        {
            get;
            private set;
        }

        public ObrotroEventLogEntry LastEventLogEntry
        {
            get
            {
                return _logEntry;
            }
        }

        /// <summary>
        /// The value is read under SyncRoot, so it never tears against a writer holding the same
        /// lock. In the code shown, _flashVersion keeps its initial 0.
        /// </summary>
        public Int32 FlashPlayerVersion 
        {
            get 
            {
                Int32 value;
                lock(this.SyncRoot)
	            {
                    value = _flashVersion;
	            }
                return value;
            }
        }
        #endregion

        /// <summary>
        /// Holds the Flash policy values read from MultimediaPoliciesAccessors for one session. The
        /// list properties return new arrays from ToArray, so callers cannot change the internal
        /// lists.
        /// </summary>
        internal class _Policy
        {
            #region private data members

            private List<string> _perURLBlacklist = new List<string>();
            private List<string> _serverSideContentFetchingURLs = new List<string>();
            private List<string> _UrlColorList = new List<string>();
            private List<string> _UrlCompatibilityList = new List<string>();

            #endregion
            #region public interface

            public bool Enabled
            {
                get;
                private set;
            }
            public int LatencyThreshold
            {
                get;
                private set;
            }
            public bool EnableLogging
            {
                get;
                private set;
            }
            public string[] PerURLBlacklist
            {
                get
                {
                    return _perURLBlacklist.ToArray();
                }
            }
            public string[] ServerSideContentFetchingURLs
            {
                get
                {
                    return _serverSideContentFetchingURLs.ToArray();
                }
            }
            /// <summary>
            /// This is true as soon as the whitelist has at least one entry. An empty whitelist
            /// means no server-side content fetching is configured.
            /// </summary>
            public bool ServerSideContentFetchingConfigured
            {
                get
                {
                    return (_serverSideContentFetchingURLs.Count > 0);
                }
            }
            public bool IntelligentFallback
            {
                get;
                private set;
            }
            public string[] UrlColorList
            {
                get
                {
                    return _UrlColorList.ToArray();
                }
            }
            public string[] UrlCompatibilityList
            {
                get
                {
                    return _UrlCompatibilityList.ToArray();
                }
            }
            public string DefaultBehavior
            {
                get;
                private set;
            }
            #endregion

            #region public methods
            public void Load(UInt32 sessionID)
            {
                // The session id is cast from UInt32 to int. Ids above int.MaxValue would become
                // negative.
                MultimediaPoliciesAccessors accessors = new MultimediaPoliciesAccessors((int)sessionID);

                this.LatencyThreshold = accessors.HDXFlashLatencyThreshold;
                this.Enabled = accessors.HDXFlashEnable;
                this.EnableLogging = accessors.HDXFlashEnableLogging;
                
                // ssfc whitelist
                _serverSideContentFetchingURLs.Clear();
                // Each list is cleared before it is refilled, so calling Load again replaces the
                // earlier contents instead of appending duplicates.
                foreach (var item in accessors.HDXFlashServerSideContentFetchingWhitelist)
                {
                    _serverSideContentFetchingURLs.Add(item);
                }

                this.IntelligentFallback = accessors.HDXFlashIntelligentFallback;

                // blue red list
                _UrlColorList.Clear();
                foreach (var item in accessors.HDXFlashUrlColorList)
                {
                    _UrlColorList.Add(item);
                }

                // compatibility list
                _UrlCompatibilityList.Clear();
                foreach (var item in accessors.HDXFlashUrlCompatibilityList)
                {
                    _UrlCompatibilityList.Add(item);
                }

                // The default behavior is kept as the enum's name string, not as its numeric
                // value.
                this.DefaultBehavior = accessors.HDXFlashDefaultBehavior.ToString();
            }
            #endregion
        }
    }

}
