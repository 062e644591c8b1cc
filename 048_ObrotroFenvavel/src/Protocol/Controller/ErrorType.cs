using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "ErrorType", Namespace = "http://schemas.obrotro.com/CBP")]
    public enum ErrorType : int {
        
        [EnumMember()]
        InvalidArgument = 0,
        
        [EnumMember()]
        CallbackCommunicationError = 1,
        
        [EnumMember()]
        MissingMachineADValue = 2,
    }
}
