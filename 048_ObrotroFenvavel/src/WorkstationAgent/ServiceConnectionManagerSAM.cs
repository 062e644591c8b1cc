/*
 * Wraps another ServiceAuthorizationManager, supplied through SamServiceConnectionManager, and
 * forwards each WCF access check to it.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System.IO.Pipes;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.ServiceModel;

    using Obrotro.Fenvavel.DorraZo;

    
    using obrotro.fenvavel.protocolstack;

    class ServiceConnectionManagerSAM : ServiceAuthorizationManager
    {
        private ServiceAuthorizationManager m_ServiceAuthorizationManager;

        public ServiceAuthorizationManager SamServiceConnectionManager
        {
            get { return m_ServiceAuthorizationManager; }
            
            set { m_ServiceAuthorizationManager = value; }
        }

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            // Access is denied by default: until a wrapped manager is set, every call returns
            // false.
            bool accessGranted = false;

            if (m_ServiceAuthorizationManager != null)
            {
                // The wrapped manager's CheckAccess result for the same operation context is
                // returned unchanged.
                accessGranted = m_ServiceAuthorizationManager.CheckAccess(operationContext);
            }

            return accessGranted;
        }
    }
}
