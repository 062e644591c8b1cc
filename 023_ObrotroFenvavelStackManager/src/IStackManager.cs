using System.ServiceModel;
using System.Net.Security;

namespace Obrotro.Fenvavel.StackManager
{
    /// <summary>
    /// Service side interface for the StackManager
    /// It has two methods to return policy configuration information
    /// </summary>
    [ServiceContract(Namespace = Constants.PROTOCOL_NAMESPACE,
        SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface IStackManager
    {
        #region Operations

        /// <summary>
        /// Returns the deployment's policy configuration information for a specific stack
        /// This policy configuration information is the stored protocol settings in the policy repository that will be 
        /// subsequently applied to a user session on a desktop VM.
        /// </summary>
        /// <param name="protocolStack">
        /// The stack type that is requesting the protocol settings
        /// e.g. for stack type of 'HDX\\TCP' the following jScript (WSH) is used to run this method
        /// var stackmgr = new ActiveXObject('ObrotroStackManager.Management');
        /// var settings = stackmgr.GetPolicyConfiguration('HDX\\TCP', session.Id).toString();
        /// </param>
        /// <returns>
        /// Returns a string containing the entirety of the policy settings as xml
        /// </returns>
        string GetPolicyConfiguration(string protocolStack, string session);

        /// <summary>
        /// Returns true if a license is required for the given session
        /// </summary>
        /// <returns>True is license is mandatory for the current client request, otherwise it is not enforced by the C2 Web Service</returns>
        bool LicenseRequest(string protocolStack, string session);

        /// <summary>
        /// This is an operation that enables the protocol stacks, HDX and RDP, to provide enough information about the session
        /// for which a ticket will be validated for the session which's session id will be returned if the session is valid.
        /// The id in the ProtocolSession is the key in deciding which session this ticket is associated with.
        /// 
        /// </summary>
        /// <param name="protocolStack">The stack type that is requesting the validation of the ticket</param>
        /// <param name="protocolSession">The session to be validated</param>
        /// <param name="token">The token to be returned to the vda with information that makes sense to the protocol stack</param>
        /// <param name="callersClientDetails">The details that the protocol stack already knows.  The C2 Web Service can use these to validate the session</param>
        /// <returns>ValidationResult - a value indicating the result of the Validation</returns>
        [OperationContract, FaultContract(typeof(StackManagerFault))]
        ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails);

        /// <summary>
        /// This operation requests that the session be authorized to authenticate.  The protocol stacks, HDX and RDP, supply enough information
        /// for the caller to determine if the session should be authorized.  The protocol stack can optionally supply the ProtocolSession.Id of the
        /// session.  This is the primary way to keep track of each session.
        /// </summary>
        /// <param name="protocolStack">The stack type that is requesting the validation of the ticket</param>
        /// <param name="session">The session to be validated</param>
        /// <param name="token">The token to be returned to the vda with information that makes sense to the protocol stack</param>
        /// <param name="callersClientDetails">The details that the protocol stack already knows</param>
        /// <returns>True if the user is allowed, otherwise false</returns>
        [OperationContract, FaultContract(typeof(StackManagerFault))]
        bool AllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails);

        /// <summary>
        /// This operation is used to report changes of stack state
        /// </summary>
        /// <param name="protocolStack">The stack type that is reporting the change</param>
        /// <param name="sessionId">The id of the session that the protocol stack is reporting on</param>
        /// <param name="newStackState">The new state of the protocol stack</param>
        [OperationContract, FaultContract(typeof(StackManagerFault))]
        void StackStateChanged(string protocolStack, string sessionId, string newStackState);

        /// <summary>
        /// This operation is used to report changes of the session state
        /// </summary>
        /// <param name="protocolStack">The stack type that is reporting the change</param>
        /// <param name="sessionId">The id of the session that the protocol stack is reporting on</param>
        /// <param name="newSessionState">The new state of the session</param>
        [OperationContract, FaultContract(typeof(StackManagerFault))]
        string SessionStateChanged(string protocolStack, string sessionId, string newSessionState);

        /// <summary>
        /// Indicates the authenticated user for the session has changed.
        /// </summary>
        /// <param name="protocolStack">The stack type that is reporting the change</param>
        /// <param name="sessionId">The id of the session that the user change applies to.</param>
        /// <param name="userDomain">The domain of the new user</param>
        /// <param name="userName">The name of the new user</param>
        string UserChanged(string protocolStack, string sessionId, string userDomain, string userName);

        /// <summary>
        /// This operation is used to report errors that occur in the protocol stacks
        /// </summary>
        /// <param name="protocolStack">The stack type that is reporting the error</param>
        /// <param name="sessionId">The id of the session that the protocol stack is reporting on</param>
        /// <param name="errorReason">The reason for the error</param>
        /// <param name="errorMessage">The description of the error</param>
        [OperationContract, FaultContract(typeof(StackManagerFault))]
        void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage);

        #endregion
    }
}
