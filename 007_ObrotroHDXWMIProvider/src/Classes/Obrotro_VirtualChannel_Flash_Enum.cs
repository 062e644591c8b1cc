using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Diagnostics;
using Obrotro.HDX.WMI.Provider.VC;
using System.Collections;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Flash virtual channel monitoring class
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Flash_Enum")]
    class Obrotro_VirtualChannel_Flash_Enum : Obrotro_VirtualChannel_Flash_Base
    {
        #region Constructors and Lifetime Management

        /// <summary>
        /// Constructor
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Flash_Enum(uint sessionID)
        {
            // The key is set before the try so a failed bind still reports which session it
            // belongs to.
            _sessionID = sessionID;
            try
            {
                // Reuses the static list filled by the last enumeration; this is null when that
                // list failed to build or no enumeration has run yet.
                _vc = _flash = new VC.Flash(_sessionID, _sessions);
                _logEntry = _flash.LastEventLogEntry;
                _lastError = _vc.LastError;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
            }
        }
        #endregion

        /// <summary>
        /// Get the sessions once. For some reason if we don't do this while enumerating, we get another session cleanup chunk of wait time.
        /// </summary>
        private static VC.FlashSessions _sessions = null;

        #region Public functions

        /// <summary>
        /// Find the IDs for all instances of this class
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            try
            {
                // The list is rebuilt at the start of every enumeration and shared by every
                // instance yielded in it, so the session lookup runs once per enumeration rather
                // than once per session.
                _sessions = new FlashSessions();
            }
            catch (Exception e)
            {
                // A failure here is only traced; enumeration carries on with a null list rather
                // than aborting.
                Trace.WriteLine(e.Message);
                _sessions = null;
            }

            // Get all sessions
            SessionInfo[] sessions = Session.Instance.GetSessions();
            // With no session list, one instance is still reported, for the current session.
            if ((sessions != null) && (sessions.Length > 0))
            {
                foreach (SessionInfo session in sessions)
               {
                    yield return new Obrotro_VirtualChannel_Flash_Enum(session.SessionID);
                }
            }
            else
            {
                // just return the current session
                yield return new Obrotro_VirtualChannel_Flash_Enum(Session.Instance.CurrentSessionId);
            }
        }


        #endregion

        #region Probes

        /// <summary>
        /// Which instance - used as key field for this class
        /// </summary>
        [ManagementKey]
        public override uint SessionID
        {
            get { return _sessionID; }
        }

        #endregion
    }
}
