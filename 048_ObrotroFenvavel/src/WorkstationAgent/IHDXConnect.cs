/*
 * WCF service contract to query, start and stop HDX listening; each operation returns a bool.
 */
using System.ServiceModel;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    [ServiceContract(Namespace = "http://www.obrotro.com/PortICA/HDXConnect")]
    public interface IHDXConnect
    {
        [OperationContract]
        bool IsListening();

        [OperationContract]
        bool StartListening();

        [OperationContract]
        bool StopListening();
    }

}
