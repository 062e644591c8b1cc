using obrotro.fenvavel.protocolstack;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// This class is used to store information about a successful NotifyIcaActive
    /// call to PolicyManager.
    /// </summary>
    public class StartListeningResults
    {
        ///<summary>
        /// The FQDN field.
        ///</summary>
        private string FqdnField;
        ///<summary>
        /// The IP Address field.
        ///</summary>
        private obrotro.fenvavel.protocolstack.ProtocolIPPortDetails[] IPDetailsField;
        ///<summary>
        /// The token field.
        ///</summary>
        private string TokenField;
        ///<summary>
        /// The SessionId field.
        ///</summary>
        private string SessionIdField;

        /// <summary>
        /// Creates a startlistening result object that contains the FQDN, IPAddress and TwoWayAuthToken.
        /// PolicyManager GetProperty uses the FQDN and the IPAddress to complete the policymanager capability
        /// request needed to set the PICA Session Params.
        /// </summary>
        /// <param name="fqdn">The FQDN.</param>
        /// <param name="token">The token that represents the information sent to PolicyManager.</param>
        /// <param name="iPDetails">The IP Address details.</param>
        /// <param name="sessionId">The unique identifier of the session.</param>
        public StartListeningResults(string fqdn, string token, obrotro.fenvavel.protocolstack.ProtocolIPPortDetails[] iPDetails, string sessionId)
        {
            this.FqdnField = fqdn;
            this.TokenField = token;
            this.IPDetailsField = iPDetails;
            this.SessionIdField = sessionId;
        }
        ///<summary>
        /// Gets or sets the FQDN.
        ///</summary>
        public string Fqdn
        {
            get
            {
                return FqdnField;
            }
            set
            {
                FqdnField = value;
            }
        }
        ///<summary>
        /// Gets or sets the IPAddress.
        ///</summary>
        public obrotro.fenvavel.protocolstack.ProtocolIPPortDetails[] IPDetails
        {
            get
            {
                return IPDetailsField;
            }
            set
            {
                IPDetailsField = value;
            }
        }
        ///<summary>
        /// Gets or sets the token.
        ///</summary>
        public string Token
        {
            get
            {
                return TokenField;
            }
            set
            {
                TokenField = value;
            }
        }

        ///<summary>
        /// Gets or sets the SessionId.
        ///</summary>
        public string SessionId
        {
            get
            {
                return SessionIdField;
            }
            set
            {
                SessionIdField = value;
            }
        }
    }
}
