/*
 * Data-contract enum of error kinds, serialized by member name under the shared contract
 * namespace.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum ErrorType
    {
        [EnumMember]
        InvalidArgument,
        [EnumMember]
        ParseError,
        [EnumMember]
        InvalidParameter
    }
}
