using System;
using System.ServiceModel;

namespace obrotro.fenvavel.stackmanager {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Obrotro.Fenvavel.StackManager", ConfigurationName="obrotro.fenvavel.stackmanager.IStackManager")]
    public interface IStackManager {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.StackManager/IStackManager/ValidateConnection", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/ValidateConnectionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.stackmanager.StackManagerFault), Action="http://Obrotro.Fenvavel.StackManager/IStackManager/ValidateConnectionStackManagerFaultFault", Name="StackManagerFault")]
        ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://Obrotro.Fenvavel.StackManager/IStackManager/ValidateConnection", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/ValidateConnectionResponse")]
        System.IAsyncResult BeginValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails, System.AsyncCallback callback, object asyncState);
        
        ValidationResult EndValidateConnection(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.StackManager/IStackManager/AllowUser", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/AllowUserResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.stackmanager.StackManagerFault), Action="http://Obrotro.Fenvavel.StackManager/IStackManager/AllowUserStackManagerFaultFault", Name="StackManagerFault")]
        bool AllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://Obrotro.Fenvavel.StackManager/IStackManager/AllowUser", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/AllowUserResponse")]
        System.IAsyncResult BeginAllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails, System.AsyncCallback callback, object asyncState);
        
        bool EndAllowUser(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.StackManager/IStackManager/StackStateChanged", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/StackStateChangedResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.stackmanager.StackManagerFault), Action="http://Obrotro.Fenvavel.StackManager/IStackManager/StackStateChangedStackManagerFaultFault" +
            "", Name="StackManagerFault")]
        void StackStateChanged(string protocolStack, string sessionId, string newStackState);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://Obrotro.Fenvavel.StackManager/IStackManager/StackStateChanged", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/StackStateChangedResponse")]
        System.IAsyncResult BeginStackStateChanged(string protocolStack, string sessionId, string newStackState, System.AsyncCallback callback, object asyncState);
        
        void EndStackStateChanged(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.StackManager/IStackManager/SessionStateChanged", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/SessionStateChangedResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.stackmanager.StackManagerFault), Action="http://Obrotro.Fenvavel.StackManager/IStackManager/SessionStateChangedStackManagerFaultFa" +
            "ult", Name="StackManagerFault")]
        string SessionStateChanged(string protocolStack, string sessionId, string newSessionState);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://Obrotro.Fenvavel.StackManager/IStackManager/SessionStateChanged", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/SessionStateChangedResponse")]
        System.IAsyncResult BeginSessionStateChanged(string protocolStack, string sessionId, string newSessionState, System.AsyncCallback callback, object asyncState);
        
        string EndSessionStateChanged(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.StackManager/IStackManager/StackErrorOccurred", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/StackErrorOccurredResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.stackmanager.StackManagerFault), Action="http://Obrotro.Fenvavel.StackManager/IStackManager/StackErrorOccurredStackManagerFaul" +
            "tFault", Name="StackManagerFault")]
        void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://Obrotro.Fenvavel.StackManager/IStackManager/StackErrorOccurred", ReplyAction="http://Obrotro.Fenvavel.StackManager/IStackManager/StackErrorOccurredResponse")]
        System.IAsyncResult BeginStackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage, System.AsyncCallback callback, object asyncState);
        
        void EndStackErrorOccurred(System.IAsyncResult result);
    }
}
