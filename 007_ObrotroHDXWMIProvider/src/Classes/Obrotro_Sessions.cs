/*
 * Publishes one WMI instance per session, keyed by session ID, with station, state, client and
 * encryption details taken from cached SessionInfo records. EnumerateIds fetches the session list
 * from Session.Instance, rebuilds the static _sessions dictionary and then constructs one instance
 * per session. Each constructor looks up its own record in that dictionary. The dictionary is only
 * filled during enumeration, so an instance bound before any enumeration, or for an ID missing
 * from the latest list, has no record; every probe then returns null or 0.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_Sessions")]
    class Obrotro_Sessions : Obrotro_Provider
    {
        /// <summary>
        /// Shared by every instance and rebuilt on each enumeration; the constructor reads it, so
        /// its contents decide whether a bound instance has data.
        /// </summary>
        static Dictionary<uint, SessionInfo> _sessions = new Dictionary<uint, SessionInfo>();
        SessionInfo _session;

        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_Sessions(uint sessionID)
        {
            _sessionID = sessionID;
            try
            {
                // TryGetValue leaves _session null when the ID is absent, which is the case the
                // null checks in each probe handle.
                _sessions.TryGetValue(sessionID, out _session);
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
        }

        /// <summary>
        /// This is an enumerator that is necessary for creating the instance
        /// </summary>
        /// <returns></returns>
        [System.Management.Instrumentation.ManagementEnumerator]
        static public System.Collections.IEnumerable EnumerateIds()
        {
            // As an iterator, none of this body runs until the caller starts enumerating, so the
            // rebuild happens on the first MoveNext, before any instance is yielded.
            SessionInfo[] sessions = Session.Instance.GetSessions();

            // rebuild the session count and all the ICA sessions
            _sessions.Clear();
            if (sessions != null)
            {
                foreach (SessionInfo session in sessions)
                {
                    // Indexer assignment rather than Add, so a repeated SessionID overwrites the
                    // earlier record instead of throwing.
                    _sessions[session.SessionID] = session;
                }
            }

            // Example: with a null or empty list the dictionary stays empty and the fallback
            // instance gets CurrentSessionId. Its lookup finds nothing, so the string probes
            // return null and the int probes return 0.
            if (sessions != null && sessions.Length > 0)
            {
                foreach (SessionInfo session in sessions)
                {
                    yield return new Obrotro_Sessions(session.SessionID);
                }
            }
            else
            {
                // There are no sessions - assume the current session we are querying is a console 
                // session - this would be the case for XA
                yield return new Obrotro_Sessions(Session.Instance.CurrentSessionId);
            }
        }

        /// <summary>
        /// ManagementKey makes this the value WMI uses to identify an instance and to hand back to
        /// the bind constructor.
        /// </summary>
        [System.Management.Instrumentation.ManagementKey]
        public override uint SessionID
        {
            get
            {
                return _sessionID;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String StationName
        {
            get
            {
                if (_session == null)
                {
                    return null;
                }
                return _session.StationName;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int State
        {
            get
            {
                if (_session == null)
                {
                    return 0;
                }
                return (int)_session.State;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String ClientName
        {
            get
            {
                if (_session == null)
                {
                    return null;
                }
                return _session.ClientName;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String ClientIP
        {
            get
            {
                if (_session == null)
                {
                    return null;
                }
                return _session.ClientIP;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int ProductID
        {
            get
            {
                if (_session == null)
                {
                    return 0;
                }
                return _session.ProductID;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int EncryptionLevel
        {
            get
            {
                if (_session == null)
                {
                    return 0;
                }
                return _session.EncryptionLevel;
            }
        }
    }
}
