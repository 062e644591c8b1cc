/*
 * Builds a lookup of Flash per-session counters from one read of the Flash instrumentation shared
 * memory. The constructor attaches FlashSharedMemory, copies every in-use entry into a
 * FlashSessionInfo keyed by session id and channel number, then detaches. After that, the getters
 * only read this in-memory dictionary. Each getter returns zero when its key is absent, so callers
 * never need to check for existence first.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.HDX.WMI.Provider.VC
{
    internal class FlashSessions
    {
        public FlashSessions()
        {
            this.LoadSessionsData();            
        }

        /// <summary>
        /// Getters build the same composite key as the loader. A lookup hits only when both the
        /// session id and the channel value match an entry stored by LoadSessionsData.
        /// </summary>
        public int GetNumSubChannels(UInt32 sessionID, UInt32 channel)
        {
            int retValue = 0;
            FlashSessionInfo session = null;
            key k = new key(sessionID, channel);

            // A missing key or a null stored value both fall through to the default of 0.
            if (_sessions.TryGetValue(k, out session) && session != null)
            {
                retValue = session.NumSubChannels;
            }

            return retValue;
        }

        public UInt32 GetHDXFlashVersion(UInt32 sessionID, UInt32 channel)
        {
            UInt32 value = 0;
            FlashSessionInfo session = null;
            key k = new key(sessionID, channel);

            if (_sessions.TryGetValue(k, out session) && session != null)
            {
                value = session.HDXFlashVersion;
            }

            return value;
        }

        public UInt32 GetScriptingCallsBrowserToFlashPlayer(UInt32 sessionID, UInt32 channel)
        {
            UInt32 value = 0;
            FlashSessionInfo session = null;
            key k = new key(sessionID, channel);

            if (_sessions.TryGetValue(k, out session) && session != null)
            {
                value = session.ScriptingCallsBrowserToFlashPlayer;
            }

            return value;
        }

        public UInt32 GetScriptingCallsFlashPlayerToBrowser(UInt32 sessionID, UInt32 channel)
        {
            UInt32 value = 0;
            FlashSessionInfo session = null;
            key k = new key(sessionID, channel);

            if (_sessions.TryGetValue(k, out session) && session != null)
            {
                value = session.ScriptingCallsFlashPlayerToBrowser;
            }

            return value;
        }

        public UInt32 GetSscfFetches(UInt32 sessionID, UInt32 channel)
        {
            UInt32 value = 0;
            FlashSessionInfo session = null;
            key k = new key(sessionID, channel);

            if (_sessions.TryGetValue(k, out session) && session != null)
            {
                value = session.SscfFetches;
            }

            return value;
        }

        public UInt64 GetSscfBytes(UInt32 sessionID, UInt32 channel)
        {
            UInt64 value = 0;
            FlashSessionInfo session = null;
            key k = new key(sessionID, channel);

            if (_sessions.TryGetValue(k, out session) && session != null)
            {
                value = session.SscfBytes;
            }

            return value;
        }
        /// <summary>
        /// Each read returns a new list, so callers can change it without touching the dictionary.
        /// An empty dictionary gives an empty list, never null.
        /// </summary>
        public List<FlashSessionInfo> Items
        {
            get
            {
                List<FlashSessionInfo> _list = new List<FlashSessionInfo>();
                if (_sessions.Count > 0)
                {
                    _list.AddRange(_sessions.Values);
                }
                return _list;
            }
        }

        #region private methods
        private void LoadSessionsData()
        {
            // Clearing first means a reload starts from an empty map instead of merging with stale
            // sessions.
            _sessions.Clear();

            // instrumentation
            FlashSharedMemory sm = new FlashSharedMemory();
            try
            {
                // The Attach shown returns silently when the mapping is absent. Exceptions from
                // GetData propagate to the constructor's caller, but finally still detaches.
                sm.Attach();
                sm.GetData();

                FlashSharedMemory.CTXFLASH_SESSION_PROPERTIES[] p = sm.SessionProperties;
                if (p != null && p.Length > 0)
                {
                    FlashSessionInfo session;
                    key k;
                    // Entries whose bInUse is not exactly 1 are skipped.
                    foreach (var item in p)
                    {
                        // just if this is a valid entry, in use
                        if (item.bInUse == 1)
                        {
                            session = null;
                            // The stored key uses the entry's hdxFlashVersion as its channel part.
                            // Getters only find the entry if they pass that same value as the
                            // channel.
                            k = new key(item.SessionId, item.hdxFlashVersion);

                            // get existing or add new session
                            if (!_sessions.TryGetValue(k, out session) || session == null)
                            {
                                // When two in-use entries share a session id and version, only the
                                // first is kept. A later duplicate finds the existing key and is
                                // ignored.
                                session = new FlashSessionInfo()
                                {
                                    SessionID = item.SessionId,
                                    NumSubChannels = item.numSubChannels,
                                    HDXFlashVersion = item.hdxFlashVersion,
                                    ScriptingCallsBrowserToFlashPlayer = item.scriptingCallsBrowserToFlashPlayer,
                                    ScriptingCallsFlashPlayerToBrowser = item.scriptingCallsFlashPlayerToBrowser,
                                    SscfFetches = item.sscfFetches,
                                    SscfBytes = item.sscfBytes
                                };
                                _sessions[k] = session;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Detaching in finally releases the view and the handle even when reading throws.
                sm.Detach();
            }

        }
        #endregion

        #region private data members
        private Dictionary<key, FlashSessionInfo> _sessions = new Dictionary<key, FlashSessionInfo>();

        /// <summary>
        /// This is a value type with two fields, so equal session and channel pairs compare equal
        /// by the default struct equality. That is what lets the dictionary match keys built
        /// separately.
        /// </summary>
        private struct key
        {
            private UInt32 _sessionID;
            private UInt32 _channel;
            public key(UInt32 sessionid, UInt32 channel)
            {
                _sessionID = sessionid;
                _channel = channel;
            }
        }

        #endregion

    }

    /// <summary>
    /// This is a managed copy of one shared-memory entry. It is not linked to the mapping after
    /// LoadSessionsData returns.
    /// </summary>
    internal class FlashSessionInfo
    {
        public UInt32 SessionID { get; set; }
        public int NumSubChannels { get; set; }
        public UInt32 HDXFlashVersion { get; set; }
        public UInt32 ScriptingCallsBrowserToFlashPlayer { get; set; }
        public UInt32 ScriptingCallsFlashPlayerToBrowser { get; set; }
        public UInt32 SscfFetches { get; set; }
        public UInt64 SscfBytes { get; set; }
    }
}
