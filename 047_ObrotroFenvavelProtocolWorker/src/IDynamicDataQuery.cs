/*
 * WCF service contract with one query operation that takes a GetRequest and returns a GetReply.
 */
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    public interface IDynamicDataQuery
    {
        /// <summary>
        /// Failures reach the caller as a typed Fault rather than a generic error.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GetReply Get(GetRequest request);
    }
}
