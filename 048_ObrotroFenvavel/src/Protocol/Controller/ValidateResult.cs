using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [DataContract(Name = "ValidateResult", Namespace = "http://schemas.obrotro.com/CBP")]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum ValidateResult : int {
        
        [EnumMember()]
        Allow = 0,
        
        [EnumMember()]
        Deny = 1,
        
        [EnumMember()]
        Unlicensed = 2,
    }
}
