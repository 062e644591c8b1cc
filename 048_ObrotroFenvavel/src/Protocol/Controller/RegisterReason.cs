using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [DataContract(Name = "RegisterReason", Namespace = "http://schemas.obrotro.com/CBP")]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum RegisterReason : int {
        
        [EnumMember()]
        Startup = 0,
        
        [EnumMember()]
        Redirected = 1,
        
        [EnumMember()]
        Failover = 2,
        
        [EnumMember()]
        DataChanged = 3,
    }
}
