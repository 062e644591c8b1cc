using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Obrotro.Portica.Utils;
using Obrotro.Portica.EventLogger;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Per-module session state that releases a session's resources when the session closes.
    /// </summary>
    class CSModuleState
    {
        private bool m_DisconnectOnLocalAppClose;
        private PicaSessionConfigController m_controller = Single<PicaSessionConfigController>.instance;

        /// <summary>
        /// Virtual Channel stops/shutdown
        /// Call this function to stop Client component
        /// </summary>
        public int OnSessionClosed(uint sessionId)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            m_controller.DestroySession(sessionId);

            ftrace.Exit();
            // The returned error code is ignored.
            Marshal.GetLastWin32Error();

            // Because in CPS we don't have a WTClient, so WTClientClose function will never be called. Afte the session is closed, ComOnlyServer will deallocate MTA thread for each thread thus many other components are impacted (e.g. GPO, IOServer, VCServer will all fail during the second logon).
            Single<SessionManager>.instance.DeregisterCOMThread();

            // Always returns success.
            return (int)ICAError.SUCCESS;
        }

        public bool DisconnectOnLocalAppClose { get { return m_DisconnectOnLocalAppClose;} }
    }
}
