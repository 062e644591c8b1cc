using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [ServiceContract(Namespace = "http://schemas.obrotro.com/CBP", ConfigurationName = "Obrotro.Fenvavel.Protocol.Controller.ITicketing")]
    [GeneratedCode("System.ServiceModel", "3.0.0.0")]
    public interface ITicketing
    {
        [OperationContract(Action = "http://schemas.obrotro.com/CBP/ITicketing/Validate", ReplyAction = "http://schemas.obrotro.com/CBP/ITicketing/ValidateResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/ITicketing/ValidateFaultFault", Name = "Fault")]
        ValidateReply Validate(ValidateRequest request);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/ITicketing/Validate", ReplyAction = "http://schemas.obrotro.com/CBP/ITicketing/ValidateResponse")]
        IAsyncResult BeginValidate(ValidateRequest request, AsyncCallback callback, object asyncState);

        ValidateReply EndValidate(IAsyncResult result);

        [OperationContract(Action = "http://schemas.obrotro.com/CBP/ITicketing/ValidateApp", ReplyAction = "http://schemas.obrotro.com/CBP/ITicketing/ValidateAppResponse")]
        [FaultContract(typeof(Fault), Action = "http://schemas.obrotro.com/CBP/ITicketing/ValidateAppFaultFault", Name = "Fault")]
        ValidateAppReply ValidateApp(ValidateAppRequest request);

        [OperationContract(AsyncPattern = true, Action = "http://schemas.obrotro.com/CBP/ITicketing/ValidateApp", ReplyAction = "http://schemas.obrotro.com/CBP/ITicketing/ValidateAppResponse")]
        IAsyncResult BeginValidateApp(ValidateAppRequest request, AsyncCallback callback, Object asyncState);

        ValidateAppReply EndValidateApp(IAsyncResult result);
    }
}
