using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Principal;
using System.ServiceModel.Security;

namespace Obrotro.Fenvavel.DorraZo
{
    public class WcfSupport : IWcfSupport
    {
        ///<summary>
        /// Extract the identity of the user making the service call.
        /// This is a straightforward wrapper for 
        /// context.ServiceSecurityContext.WindowsIdentity.User.
        ///</summary>
        ///<param name="operationContext">WCF method context</param>
        ///<returns>the caller's Sid</returns>
        public SecurityIdentifier FindCallerSecurityIdentifier(OperationContext operationContext)
        {
            // Null is returned when the caller is not authenticated or the security context is
            // missing.
            SecurityIdentifier sid = null;
            try
            {
                // ServiceSecurityContext is null for an anonymous or unsecured binding; the
                // resulting NullReferenceException is caught below. A null operationContext fails
                // the same way.
                WindowsIdentity identity = operationContext.ServiceSecurityContext.WindowsIdentity;
                if (identity.IsAuthenticated)
                {
                    sid = identity.User;
                }
            }
            catch (NullReferenceException e)
            {
                Log.TraceErr("Error {0} when obtaining caller's Sid", e);
            }
            return sid;
        }

        ///<summary>
        /// Extract the IP address of the client.
        /// This is for use only by Fenvavel CL, for which of all Fenvavel services does not
        /// run under any authentication or authorization and hence any function in 
        /// WCF extracts nothing at all regarding the client.
        ///</summary>
        ///<param name="context">WCF method context</param>
        ///<returns>the IP address of the client, null if the remote endpoint is unavailable</returns>
        public string FindClientIPAddress(OperationContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context", "context should not be null");

            String hostIP = null;
            MessageProperties msgProperties = context.IncomingMessageProperties;
            object endpointObj;
            // The property is missing for some transports, and the method returns null in that
            // case.
            if (msgProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out endpointObj))
            {
                RemoteEndpointMessageProperty endpointMsg = endpointObj as RemoteEndpointMessageProperty;
                if (null != endpointMsg)
                {
                    hostIP = endpointMsg.Address;
                }
            }
            return hostIP;
        }

        public string FindClientFriendlyIPAddress(OperationContext context)
        {
            string hostIP = FindClientIPAddress(context);
            
            // With some transports (eg named pipes) we will not be able to find the endpoint's IP address
            if (String.IsNullOrEmpty(hostIP))  
                hostIP = "Unknown IP";
            
            return hostIP;
        }
    }
}
