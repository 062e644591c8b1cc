/*
 * WCF service contract acting on a list of sessions: disconnect them, log them off, or send them a
 * message.
 */
using System.ServiceModel;
using System.Net.Security;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// Sessions are allowed but not required, and each message must be signed and encrypted.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface ISessionManager
    {
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Disconnect(SessionList sessions);

        /// <summary>
        /// The attribute order differs from the other operations, which has no effect on the
        /// contract.
        /// </summary>
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        [OperationContract]
        Reply LogOff(SessionList sessions);

        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply SendMessage(SessionList sessions, Message message);
    }
}
