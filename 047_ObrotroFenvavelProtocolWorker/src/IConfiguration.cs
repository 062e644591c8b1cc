/*
 * WCF service contract with one operation that applies a configuration request and returns a
 * SetResult code.
 */
using System.ServiceModel;
using System.Net.Security;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// Every message must be signed and encrypted, and sessions are optional.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface IConfiguration
    {
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        SetResult Set(SetRequest request);
    }
}
