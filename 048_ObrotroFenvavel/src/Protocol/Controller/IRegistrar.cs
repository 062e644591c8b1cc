using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
namespace Obrotro.Fenvavel.Protocol.Controller
{
    [ServiceContract(Namespace = "http://schemas.obrotro.com/CBP", ConfigurationName = "Obrotro.Fenvavel.Protocol.Controller.IRegistrar")]
    [GeneratedCode("System.ServiceModel", "3.0.0.0")]
    public interface IRegistrar
    {
        // CODEGEN: Generating message contract since the operation Probe is neither RPC nor document wrapped.
        [OperationContract(Action = "http://schemas.obrotro.com/CBP/IRegistrar/Probe", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/ProbeResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/IRegistrar/ProbeFaultFault", Name = "Fault")]
        Reply Probe(RegisterRequest request);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/IRegistrar/Probe", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/ProbeResponse")]
        IAsyncResult BeginProbe(RegisterRequest request, AsyncCallback callback, object asyncState);

        Reply EndProbe(IAsyncResult result);

        // CODEGEN: Generating message contract since the operation Register is neither RPC nor document wrapped.
        [OperationContract(Action = "http://schemas.obrotro.com/CBP/IRegistrar/Register", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/RegisterResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/IRegistrar/RegisterFaultFault", Name = "Fault")]
        Reply Register(RegisterRequest request);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/IRegistrar/Register", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/RegisterResponse")]
        IAsyncResult BeginRegister(RegisterRequest request, AsyncCallback callback, object asyncState);

        Reply EndRegister(IAsyncResult result);

        // CODEGEN: Generating message contract since the operation Ping is neither RPC nor document wrapped.
        [OperationContract(Action = "http://schemas.obrotro.com/CBP/IRegistrar/Ping", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/PingResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/IRegistrar/PingFaultFault", Name = "Fault")]
        Reply Ping(string id);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/IRegistrar/Ping", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/PingResponse")]
        IAsyncResult BeginPing(string id, AsyncCallback callback, object asyncState);

        Reply EndPing(IAsyncResult result);

        // CODEGEN: Generating message contract since the operation Deregister is neither RPC nor document wrapped.
        [OperationContract(Action = "http://schemas.obrotro.com/CBP/IRegistrar/Deregister", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/DeregisterResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/IRegistrar/DeregisterFaultFault", Name = "Fault")]
        void Deregister(DeregisterRequest request);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/IRegistrar/Deregister", ReplyAction = "http://schemas.obrotro.com/CBP/IRegistrar/DeregisterResponse")]
        IAsyncResult BeginDeregister(DeregisterRequest request, AsyncCallback callback, object asyncState);

        void EndDeregister(IAsyncResult result);

    }
}
