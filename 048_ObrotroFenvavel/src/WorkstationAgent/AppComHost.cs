namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using Obrotro.Fenvavel.DorraZo;

    /// <summary>
    /// Registers the AppCom server (AppComImpl) with COM, so that the AppCom clients in the user
    /// sessions reach this agent; Dispose revokes the registration.
    /// </summary>
    public sealed class AppComHost : IDisposable
    {
        private readonly AppComImpl m_appCom;
        private ComClassFactory m_classFactory;

        public AppComHost(IWorkerStateCache cache)
        {
            m_appCom = new AppComImpl(cache);
            m_classFactory = new ComClassFactory(m_appCom);
            Log.TraceMsg("AppComHost: AppCom server {0} registered", typeof(AppComImpl).GUID);
        }

        public void Dispose()
        {
            if (m_classFactory != null)
            {
                m_classFactory.Dispose();
                m_classFactory = null;
                Log.TraceMsg("AppComHost: AppCom server revoked");
            }
        }
    }
}
