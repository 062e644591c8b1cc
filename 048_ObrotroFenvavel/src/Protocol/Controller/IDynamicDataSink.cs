using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [GeneratedCode("System.ServiceModel", "3.0.0.0")]
    [ServiceContract(Namespace = "http://schemas.obrotro.com/CBP", ConfigurationName = "Obrotro.Fenvavel.Protocol.Controller.IDynamicDataSink")]
    public interface IDynamicDataSink
    {
        [OperationContract(Action = "http://schemas.obrotro.com/CBP/IDynamicDataSink/Notify", ReplyAction = "http://schemas.obrotro.com/CBP/IDynamicDataSink/NotifyResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/IDynamicDataSink/NotifyFaultFault", Name = "Fault")]
        NotifyReply Notify(NotifyRequest request);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/IDynamicDataSink/Notify", ReplyAction = "http://schemas.obrotro.com/CBP/IDynamicDataSink/NotifyResponse")]
        IAsyncResult BeginNotify(NotifyRequest request, AsyncCallback callback, object asyncState);

        NotifyReply EndNotify(IAsyncResult result);
    }
}
