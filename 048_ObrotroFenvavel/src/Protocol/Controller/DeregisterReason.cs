using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [DataContract(Name = "DeregisterReason", Namespace = "http://schemas.obrotro.com/CBP")]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum DeregisterReason : int {
        
        [EnumMember()]
        Shutdown = 0,
        
        [EnumMember()]
        Suspending = 1,
        
        [EnumMember()]
        Failback = 2,
    }
}
