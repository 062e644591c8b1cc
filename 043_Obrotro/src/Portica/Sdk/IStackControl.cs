#pragma warning disable 1591

namespace Obrotro.Portica.Sdk {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.obrotro.com/PortICA", ConfigurationName="Obrotro.Portica.Sdk.IStackControl", CallbackContract=typeof(Obrotro.Portica.Sdk.IStackControlCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IStackControl {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SetIcaConfig", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SetIcaConfigResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/SetIcaConfigConfigurationErrorFault" +
            "", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void SetIcaConfig(Obrotro.Portica.Sdk.IcaConfig icaConfig);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SetListening", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SetListeningResponse")]
        bool SetListening(bool isListening);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/LogoffUser", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/LogoffUserResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.LogoffError), Action="http://www.obrotro.com/PortICA/IStackControl/LogoffUserLogoffErrorFault", Name="LogoffError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void LogoffUser();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.obrotro.com/PortICA/IStackControl/DisconnectIcaUser")]
        void DisconnectIcaUser();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SendMessage", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SendMessageResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.SendMessageError), Action="http://www.obrotro.com/PortICA/IStackControl/SendMessageSendMessageErrorFault" +
            "", Name="SendMessageError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void SendMessage(Obrotro.Portica.Sdk.MessageDetails message);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.obrotro.com/PortICA/IStackControl/ResetIcaStack")]
        void ResetIcaStack();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/RestoreDefaultIcaConfig", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/RestoreDefaultIcaConfigResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/RestoreDefaultIcaConfigConfigurationErrorFault" +
            "", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void RestoreDefaultIcaConfig();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SetPolicyConfigMode", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SetPolicyConfigModeResponse")]
        void SetPolicyConfigMode(Obrotro.Portica.Sdk.PolicyConfigModeEnum mode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentStackState", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetCurrentStackStateResponse")]
        Obrotro.Portica.Sdk.IcaStackStateEnum GetCurrentStackState();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentUser", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetCurrentUserResponse")]
        Obrotro.Portica.Sdk.User GetCurrentUser();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetIcaClientName", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetIcaClientNameResponse")]
        string GetIcaClientName();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetConfigSchema", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetConfigSchemaResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/GetConfigSchemaConfigurationErrorFault" +
            "", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        string GetConfigSchema();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetDefaultConfiguration", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetDefaultConfigurationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/GetDefaultConfigurationConfigurationErrorFault" +
            "", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        string GetDefaultConfiguration();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentConfiguration", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetCurrentConfigurationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentConfigurationConfigurationErrorFault" +
            "", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        string GetCurrentConfiguration();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public enum IcaStackStateEnum {
        
        Offline = 0,
        
        Available = 1,
        
        Listening = 2,
        
        Connected = 3,
        
        Disconnected = 4,
        
        ConsoleLoggedIn = 5,
        
        Active = 6,
        
        Reconnecting = 7,
        
        ForensicLogonAcceptInput = 8,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public enum PolicyConfigModeEnum {
        
        QueryWhenUserLogsOn = 0,
        
        SetItUpfront = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface IStackControlCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.obrotro.com/PortICA/IStackControl/ServiceShutdown")]
        void ServiceShutdown();
        
        // NotifyNewState, NotifyUserChanged, NotifyError one-way, as in PicaSvc (033): see there.
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.obrotro.com/PortICA/IStackControl/NotifyNewState")]
        void NotifyNewState(Obrotro.Portica.Sdk.IcaStackStateEnum state);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.obrotro.com/PortICA/IStackControl/NotifyUserChanged")]
        void NotifyUserChanged(Obrotro.Portica.Sdk.User user);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.obrotro.com/PortICA/IStackControl/NotifyError")]
        void NotifyError(Obrotro.Portica.Sdk.StackControlError errorReason);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/PresentPrelogonData", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/PresentPrelogonDataResponse")]
        Obrotro.Portica.Sdk.PrelogonResult PresentPrelogonData(Obrotro.Portica.Sdk.ClientData clientData, Obrotro.Portica.Sdk.Ticket ticket, string launchRef);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetLicense", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetLicenseResponse")]
        Obrotro.Portica.Sdk.LicensingResult GetLicense(Obrotro.Portica.Sdk.User user, uint clientHardwareId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetIcaPolicyConfig", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetIcaPolicyConfigResponse")]
        Obrotro.Portica.Sdk.IcaConfig GetIcaPolicyConfig(Obrotro.Portica.Sdk.PolicyArguments policyArgs);
    }
}

#pragma warning restore 1591
