namespace obrotro.fenvavel.stackmanager {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class StackManagerClient : System.ServiceModel.ClientBase<IStackManager>, IStackManager {
        
        public StackManagerClient() {
        }
        
        public StackManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public StackManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public StackManagerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public StackManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails) {
            return base.Channel.ValidateConnection(protocolStack, protocolSession, token, callersClientDetails);
        }
        
        public System.IAsyncResult BeginValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginValidateConnection(protocolStack, protocolSession, token, callersClientDetails, callback, asyncState);
        }
        
        public ValidationResult EndValidateConnection(System.IAsyncResult result) {
            return base.Channel.EndValidateConnection(result);
        }
        
        public bool AllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails) {
            return base.Channel.AllowUser(protocolStack, session, token, callersClientDetails);
        }
        
        public System.IAsyncResult BeginAllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAllowUser(protocolStack, session, token, callersClientDetails, callback, asyncState);
        }
        
        public bool EndAllowUser(System.IAsyncResult result) {
            return base.Channel.EndAllowUser(result);
        }
        
        public void StackStateChanged(string protocolStack, string sessionId, string newStackState) {
            base.Channel.StackStateChanged(protocolStack, sessionId, newStackState);
        }
        
        public System.IAsyncResult BeginStackStateChanged(string protocolStack, string sessionId, string newStackState, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginStackStateChanged(protocolStack, sessionId, newStackState, callback, asyncState);
        }
        
        public void EndStackStateChanged(System.IAsyncResult result) {
            base.Channel.EndStackStateChanged(result);
        }
        
        public string SessionStateChanged(string protocolStack, string sessionId, string newSessionState) {
            return base.Channel.SessionStateChanged(protocolStack, sessionId, newSessionState);
        }
        
        public System.IAsyncResult BeginSessionStateChanged(string protocolStack, string sessionId, string newSessionState, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSessionStateChanged(protocolStack, sessionId, newSessionState, callback, asyncState);
        }
        
        public string EndSessionStateChanged(System.IAsyncResult result) {
            return base.Channel.EndSessionStateChanged(result);
        }
        
        public void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage) {
            base.Channel.StackErrorOccurred(protocolStack, sessionId, errorReason, errorMessage);
        }
        
        public System.IAsyncResult BeginStackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginStackErrorOccurred(protocolStack, sessionId, errorReason, errorMessage, callback, asyncState);
        }
        
        public void EndStackErrorOccurred(System.IAsyncResult result) {
            base.Channel.EndStackErrorOccurred(result);
        }
    }
}
