/*
 * WCF service contract for preparing sessions, either a plain session or an application session,
 * each with its own request and reply types.
 */
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    public interface ILaunch
    {
        /// <summary>
        /// Both operations may report failure as a typed Fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        PrepareReply PrepareSession( PrepareRequest request );

        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        PrepareAppReply PrepareAppSession(PrepareAppRequest request);
    }
}
