using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name="ConnectionProtocol", Namespace="http://schemas.obrotro.com/CBP")]
    public enum ConnectionProtocol : int {
        
        [EnumMember()]
        Ica = 0,
    }
}
