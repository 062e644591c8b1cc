namespace obrotro.fenvavel.protocolstack {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Obrotro.Fenvavel.ProtocolStack", ConfigurationName="obrotro.fenvavel.protocolstack.IProtocolStack")]
    public interface IProtocolStack {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/Initialize", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/InitializeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/InitializeProtocolStackFaultFault", Name="ProtocolStackFault")]
        void Initialize(string protocolStack);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/Uninitialize", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/UninitializeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/UninitializeProtocolStackFaultFault", Name="ProtocolStackFault")]
        void Uninitialize();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/PrepareForConnection", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/PrepareForConnectionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/PrepareForConnectionProtocolStackFa" +
            "ultFault", Name="ProtocolStackFault")]
        obrotro.fenvavel.protocolstack.ProtocolConnectionDetails PrepareForConnection(string launchToken, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/CancelPrepareForConnection", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/CancelPrepareForConnectionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/CancelPrepareForConnectionProtocolSta" +
            "ckFaultFault", Name="ProtocolStackFault")]
        void CancelPrepareForConnection(string launchToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/Detach", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/DetachResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/DetachProtocolStackFaultFault", Name="ProtocolStackFault")]
        void Detach(string session, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/Disconnect", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/DisconnectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/DisconnectProtocolStackFaultFault" +
            "", Name="ProtocolStackFault")]
        void Disconnect(string session, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/LogOff", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/LogOffResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/LogOffProtocolStackFaultFault", Name="ProtocolStackFault")]
        void LogOff(string session, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/SendMessage", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/SendMessageResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/SendMessageProtocolStackFaultFau" +
            "lt", Name="ProtocolStackFault")]
        void SendMessage(string session, string title, string text, string style, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/NotifyDetectedLogOff", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/NotifyDetectedLogOffResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/NotifyDetectedLogOffProtocolStackFaultFa" +
            "ult", Name="ProtocolStackFault")]
        void NotifyDetectedLogOff(int sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetSessionMonitoringInfo", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetSessionMonitoringInfoResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetSessionMonitoringInfoProtocolSta" +
            "ckFaultFault", Name="ProtocolStackFault")]
        obrotro.fenvavel.protocolstack.MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackState", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackStateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackStateProtocolStackFaultF" +
            "ault", Name="ProtocolStackFault")]
        string GetStackState();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackName", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackNameResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackNameProtocolStackFaultFau" +
            "lt", Name="ProtocolStackFault")]
        string GetStackName();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackVersion", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackVersionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetStackVersionProtocolStackFau" +
            "ltFault", Name="ProtocolStackFault")]
        string GetStackVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetActualSessionId", ReplyAction="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetActualSessionIdResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(obrotro.fenvavel.protocolstack.ProtocolStackFault), Action="http://Obrotro.Fenvavel.ProtocolStack/IProtocolStack/GetActualSessionIdProtocolSta" +
            "ckFaultFault", Name="ProtocolStackFault")]
        int GetActualSessionId();
    }
}
