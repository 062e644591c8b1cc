using System;
using System.DirectoryServices;
using System.Linq;
using System.ServiceModel;
using System.Security.Principal;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Custom AuthorizationManager.
    /// Checks if the connecting user is a member of a user role.
    /// </summary>
    public class DirectoryGroupAuthorizationManager : ServiceAuthorizationManager
    {
        /// <summary>
        /// The group's SID is read once here, so later changes to the directory entry do not affect
        /// which group is checked. A missing objectSid value makes the index throw, so the entry
        /// must have been loaded with that property.
        /// </summary>
        internal DirectoryGroupAuthorizationManager(DirectoryEntry trustGroup, 
            NotifyUnauthorizedUser unauthorizedUserHandler)
        {
            if (trustGroup == null)
                throw new ArgumentNullException("trustGroup");

            // Only an entry whose objectClass list contains "group" is accepted; membership is
            // then tested by SID, which only makes sense for a group.
            if (!trustGroup.Properties["objectClass"].Contains(ADSupportConstants.ObjectClassGroup))
                throw new ArgumentException("Must be a group", "trustGroup");

            byte[] sidBytes = trustGroup.Properties[ADSupportConstants.SidProperty][0] as byte[];
            m_trustSid = new SecurityIdentifier(sidBytes, 0);
            m_groupName = trustGroup.Name;
            m_unauthorizedUserHandler = unauthorizedUserHandler;
            m_wcfSupport = new WcfSupport();

            Log.TraceMsg("Creating authorization manager for group {0} (" + m_trustSid + ")", trustGroup.Path);
        }

        /// <summary>
        /// Check if a user is in the trust group
        /// </summary>
        /// <param name="operationContext">Operation Context</param>
        /// <returns>true if the user is in the trust group; otherwise, false</returns>
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            try
            {
                Log.TraceEntryExit("CheckAccessCore: entered for group {0} (" + m_trustSid + ")", m_groupName);

                // first check if we have a TCP connection and capture the client IP
                string clientIP = m_wcfSupport.FindClientFriendlyIPAddress(operationContext);

                // if we don't have a security context, then we do't have a client identity, so there is not much we can do besides deny 
                // access; we can still notify the client IP address, though
                ServiceSecurityContext securityContext = operationContext.ServiceSecurityContext;
                // Without a security context there is no client identity, so access is always
                // denied here; the handler still receives the client IP so the refusal can be
                // reported.
                if (securityContext == null)
                {
                    Log.TraceMsg("no security context in CheckAccessCore!");
                    CallUnauthorizedUserHandler(null, null, clientIP);
                    return false;
                }

                // check authorization
                bool allowed = UserAllowed(securityContext.WindowsIdentity);

                // notify unauthorized credentials
                string userSid = securityContext.WindowsIdentity.User.Value;

                // The handler is called only on refusal, never for allowed callers.
                if (!allowed)
                {
                    // When the user SID is null, the name is withheld as well, so the handler
                    // never receives a name without a matching SID.
                    if (userSid != null)
                        CallUnauthorizedUserHandler(userSid, securityContext.WindowsIdentity.Name, clientIP);
                    else
                        CallUnauthorizedUserHandler(null, null, clientIP);
                }

                return allowed;
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Connection authorization check failed: " + ex);
                // The exception is logged and then rethrown, so a failing check surfaces to WCF
                // rather than silently allowing or denying the call.
                throw;
            }
            finally
            {
                Log.TraceEntryExit("CheckAccessCore: exited");
            }
        }

        // checks if a user is authorized based on the WindwosIdentity token
        // NOTE: this should only be used internally; external applications must use CheckAccessCore
        public bool UserAllowed(WindowsIdentity identity)
        {
            bool allowed = false;
            // A null identity is always refused.
            if (identity != null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // IsInRole with a SID checks the group SIDs in the caller's token, so nested and
                // cross-domain memberships already present in the token count as well.
                allowed = principal.IsInRole(m_trustSid);
                Log.TraceEntryExit("UserAllowed: exit, connection" + (allowed == false ? " not" : "") + " allowed for user {0} ({1})", identity.Name, identity.Owner);
            }

            return allowed;
        }

        private void CallUnauthorizedUserHandler(string userSid, string userName, string machineIP)
        {
            try
            {
                // The handler is optional; a null handler means refusals are only traced.
                if (m_unauthorizedUserHandler != null)
                {
                    m_unauthorizedUserHandler(userSid, userName, machineIP);
                }
            }
            catch (Exception ex)
            {
                // Errors from the handler are swallowed so that a failing notification cannot
                // change the outcome of the authorization check.
                Log.TraceErr("CallUnauthorizedUserHandler: error {0}", ex);
            }
        }

        const string UnidentifiedUser = "UnidentifiedUser";

        string m_groupName;
        readonly SecurityIdentifier m_trustSid;
        NotifyUnauthorizedUser m_unauthorizedUserHandler;
        IWcfSupport m_wcfSupport;
    }
}
