using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [DataContract(Namespace=Constants.TRINITY_NAMESPACE)]
    public enum PrepareResult
    {
        /// <summary>
        /// Member order sets the numeric values, so insert new members only at the end.
        /// </summary>
        [EnumMember]
        Success,                    // OK
        [EnumMember]
        Failed,                     // FAIL
        [EnumMember]
        Overloaded,                 // RETRY
        [EnumMember]
        ReservationMismatch,        // The provided reservation didn't match anything
        [EnumMember]
        TemporaryProblem            // RETRY later: the worker cannot prepare a session now
    }
}
