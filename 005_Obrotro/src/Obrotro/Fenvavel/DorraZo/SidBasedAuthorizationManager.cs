using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.Security.Principal;
using System.ServiceModel;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Admits a WCF caller only when its SID (the identity SID claim of the call's security
    /// context) is in the list of authorized SIDs. The list is fetched on every check, so a
    /// manager given a fetch delegate follows later changes of the list.
    /// </summary>
    public class SidBasedAuthorizationManager : ServiceAuthorizationManager
    {
        private readonly Func<List<SecurityIdentifier>> m_fetchAuthorizedSids;

        public SidBasedAuthorizationManager(List<SecurityIdentifier> authorizedSids)
            : this(() => authorizedSids)
        {
        }

        public SidBasedAuthorizationManager(Func<List<SecurityIdentifier>> fetchAuthorizedSids)
        {
            if (fetchAuthorizedSids == null)
                throw new ArgumentNullException("fetchAuthorizedSids");
            m_fetchAuthorizedSids = fetchAuthorizedSids;
        }

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            SecurityIdentifier callerSid = null;
            ServiceSecurityContext securityContext = operationContext == null ? null : operationContext.ServiceSecurityContext;
            if (securityContext != null && !securityContext.IsAnonymous)
            {
                foreach (ClaimSet claimSet in securityContext.AuthorizationContext.ClaimSets)
                {
                    foreach (Claim claim in claimSet.FindClaims(ClaimTypes.Sid, Rights.Identity))
                    {
                        callerSid = claim.Resource as SecurityIdentifier;
                        if (callerSid != null)
                            break;
                    }
                    if (callerSid != null)
                        break;
                }
            }
            return UserAllowed(callerSid);
        }

        // NOTE: this should only be used internally; external applications must use CheckAccessCore
        public bool UserAllowed(SecurityIdentifier userSid)
        {
            List<SecurityIdentifier> authorizedSids = m_fetchAuthorizedSids();
            bool allowed = userSid != null && authorizedSids != null && authorizedSids.Contains(userSid);
            Log.TraceMsg("SidBasedAuthorizationManager: caller {0} {1}", userSid, allowed ? "admitted" : "refused");
            return allowed;
        }
    }
}
