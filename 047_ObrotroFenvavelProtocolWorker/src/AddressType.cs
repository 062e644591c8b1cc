/*
 * Data-contract enum naming two ways an address can be written, serialized by member name.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum AddressType
    {
        [EnumMember]
        DottedQuad,
        [EnumMember]
        FullyQualifiedDomainName
    }
}
