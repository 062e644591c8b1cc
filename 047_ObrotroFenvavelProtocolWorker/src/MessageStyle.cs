/*
 * Data-contract enum of message styles whose explicit values step by 0x10.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum MessageStyle
    {
        /// <summary>
        /// Serialization uses member names, so these numbers never appear on the wire.
        /// </summary>
        [EnumMember]
        Critical      = 0x10,
        [EnumMember]
        Question      = 0x20,
        [EnumMember]
        Exclamation   = 0x30,
        [EnumMember]
        Information   = 0x40
    }
}
