using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// Detail of a FaultException that the worker services send back for errors.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Fault
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public ErrorType Reason { get; set; }
    }
}
