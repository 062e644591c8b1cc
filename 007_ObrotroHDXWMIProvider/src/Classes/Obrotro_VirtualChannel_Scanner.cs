/*
 * Exposes scanner virtual-channel policy values through WMI in two shapes that share one base
 * class: a singleton for the inherited session ID, and an enumerable class with one instance per
 * session. Each constructor creates a Scanner for its session and copies the scanner's LastError,
 * or the exception message if construction throws. Enumeration walks
 * Session.Instance.GetSessions() and falls back to a single instance for CurrentSessionId when the
 * list is null or empty.
 */
using System;
using System.Collections.Generic;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_Scanner_Base")]
    class Obrotro_VirtualChannel_Scanner_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Null when Scanner construction threw; the probes then report null or false.
        /// </summary>
        protected Scanner _scanner;

        [System.Management.Instrumentation.ManagementProbe]
        public string Policy_TWAINCompressionLevel
        {
            get
            {
                // Policy is checked separately, so a scanner without policy data still yields
                // defaults rather than an exception.
                if (_scanner == null || _scanner.Policy == null)
                {
                    return null;
                }
                return _scanner.Policy.TWAINCompressionLevel;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public bool Policy_TWAINRedirectionEnable
        {
            get
            {
                if (_scanner == null || _scanner.Policy == null)
                {
                    return false;
                }
                return _scanner.Policy.TWAINRedirectionEnable;
            }
        }
    }

    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_Scanner", Singleton = true)]
    class Obrotro_VirtualChannel_Scanner : Obrotro_VirtualChannel_Scanner_Base
    {
        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_VirtualChannel_Scanner()
        {
            try
            {
                // The chained assignment stores one Scanner object in both the inherited _vc and
                // _scanner, so both fields refer to the same object.
                _vc = _scanner = new Scanner(_sessionID);
                _lastError = _vc.LastError;
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
        }
    }

    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_Scanner_Enum")]
    class Obrotro_VirtualChannel_Scanner_Enum : Obrotro_VirtualChannel_Scanner_Base
    {
        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_VirtualChannel_Scanner_Enum(uint sessionID)
        {
            // Set before the try so the key still answers if Scanner construction throws.
            _sessionID = sessionID;
            try
            {
                _vc = _scanner = new Scanner(sessionID);
                _lastError = _vc.LastError;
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
            SessionInfo[] sessions = Session.Instance.GetSessions();
            if (sessions != null && sessions.Length > 0)
            {
                foreach (SessionInfo session in sessions)
                {
                    yield return new Obrotro_VirtualChannel_Scanner_Enum(session.SessionID);
                }
            }
            else
            {
                // There are no sessions - assume the current session we are querying is a console 
                // session - this would be the case for XA
                yield return new Obrotro_VirtualChannel_Scanner_Enum(Session.Instance.CurrentSessionId);
            }
        }


        /// <summary>
        /// Overridden to mark SessionID as the key of the enumerable class; the singleton exposes
        /// no key.
        /// </summary>
        [System.Management.Instrumentation.ManagementKey]
        public override uint SessionID
        {
            get
            {
                return _sessionID;
            }
        }
    }
}
