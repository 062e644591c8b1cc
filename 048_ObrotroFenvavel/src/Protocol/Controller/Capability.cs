using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [DataContract(Name = "Capability", Namespace = "http://schemas.obrotro.com/CBP")]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum Capability : int {
        
        [EnumMember()]
        DesktopDelivery = 0,
        
        [EnumMember()]
        IcaProtocol = 1,
    }
}
