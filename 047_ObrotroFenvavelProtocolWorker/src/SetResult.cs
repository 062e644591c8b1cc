using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum SetResult
    {
        /// <summary>
        /// Members are matched by name on the wire, and numbers follow declaration order.
        /// </summary>
        [EnumMember]
        Success,            // The configuration change(s) were accepted
        [EnumMember]
        InvalidFormat,      // The provided parameter(s) were invalid
        [EnumMember]
        DeniedByLocalPolicy,// Not allowed due to some local policy setting
        [EnumMember]
        Rejected,           // Not allowed due to some external policy setting (also applies to service accounts)
        [EnumMember]
        Failure,            // The change(s) could not be applied
        [EnumMember]
        Retryable,          // The change(s) could not be applied now; send them again later
    }
}
