/*
 * Publishes one WMI instance per session, keyed by session ID. EnumerateIds walks the session list
 * and constructs an instance for each. The bound constructor attaches a VC.D3D object for that
 * session only when the session type is xd and the OS major version is 6 or higher. Everything
 * beyond the enumeration and the key is inherited from Obrotro_VirtualChannel_D3D_Base.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Management.Instrumentation;
using System.ServiceProcess;
using Obrotro.HDX.WMI.Provider.VC;
using System.Collections;

#pragma warning disable 618

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// D3D virtual channel monitoring class, one instance per session
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_D3D_Enum")]
    class Obrotro_VirtualChannel_D3D_Enum : Obrotro_VirtualChannel_D3D_Base
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_D3D_Enum(uint sessionID)
        {
            // Stored before the try so the key stays correct even if the support check or the
            // VC.D3D construction throws.
            _sessionID = sessionID;
            try
            {
                // Both conditions must hold; for example, a session of type xd on an OS with major
                // version 5 is still marked unsupported.
                _supported = ( (Session.Instance.CurrentSessionType == SessionType.xd)
                                 && (Environment.OSVersion.Version.Major >= 6));
                if (!_supported)
                {
                    _lastError = "This class is not supported in this product";
                }
                else
                {
                    // One VC.D3D object fills both the shared _vc reference and the typed _d3d
                    // reference.
                    _vc = _d3d = new VC.D3D(sessionID);
                    _logEntry = _d3d.LastEventLogEntry;
                    _lastError = _vc.LastError;
                }
            }
            catch (Exception e)
            {
                _lastError = e.Message;
            }
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Find the IDs for all instances of this class
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            // Get all sessions
            SessionInfo[] sessions = Session.Instance.GetSessions();
            // A null or empty session list falls back to a single instance for the current
            // session, so the enumeration is never empty unless it throws.
            if ((sessions != null) && (sessions.Length > 0))
            {
                foreach (SessionInfo session in sessions)
                {
                    // Because this is an iterator, each instance and its VC.D3D lookup are built
                    // lazily, only as WMI pulls the next item.
                    yield return new Obrotro_VirtualChannel_D3D_Enum(session.SessionID);
                }
            }
            else
            {
                // just return the current session
                yield return new Obrotro_VirtualChannel_D3D_Enum(Session.Instance.CurrentSessionId);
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
            // Returns the constructor argument unchanged; WMI uses it to tell apart the instances
            // that EnumerateIds produced.
            get { return _sessionID; }
        }


        #endregion
    }
}
