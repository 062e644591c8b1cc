namespace Obrotro.Fenvavel.StackCommon {
    using System;
    using System.Globalization;
    using IDisposable = System.IDisposable;
    using Obrotro.Portica.Sdk;


    public class StackCommonRoutines {
        /// <summary>
        /// Stack state for the "no stack" state.
        /// </summary>
        public const string StackStateUnknown = "Unknown";

        /// <summary>
        /// Stack state for having no live connection with PicaSvc.
        /// </summary>
        public const string StackStateUnavailable = "Unavailable";

        /// <summary>
        /// Stack state for having a live connection with PicaSvc, and being able to accept
        /// ICA connections.
        /// </summary>
        public const string StackStateListening = "Listening";

        /// <summary>
        /// Stack state for having a live connection with PicaSvc, but being unable to 
        /// to accept ICA connections.
        /// </summary>
        public const string StackStateNotListening = "NotListening";

        /// <summary>
        /// Session state for having a stack, but no current sessions.
        /// </summary>
        public const string SessionStatePreparingNewSession = "PreparingNewSession";

        /// <summary>
        /// Session state for current ICA sessions, but no interactive one.
        /// </summary>
        public const string SessionStateConnected = "Connected";

        /// <summary>
        /// Session state for an interactive ICA session.
        /// </summary>
        public const string SessionStateActive = "Active";

        /// <summary>
        /// Session state for having disconnected.
        /// </summary>
        public const string SessionStateDisconnected = "Disconnected";

        /// <summary>
        /// Session state for having started reconnecting, and being unavailable to be
        /// the interactive session.
        /// </summary>
        public const string SessionStateReconnecting = "Reconnecting";
        
        /// <summary>
        /// Session state for connecting to the console.
        /// </summary>
        public const string SessionStateConsoleLoggedIn = "ConsoleLoggedIn";

        /// <summary>
        /// Session state for having no stack.
        /// </summary>
        public const string SessionStateUnknown = "Unknown";

        /// <summary>
        /// Session state for exactly the same as PreparingNewSession.
        /// </summary>
        public const string SessionStateAvailable = "Available";

        public const string ValidResultSetAllow = "Allow";
        public const string ValidResultSetDeny = "Deny";
        public const string ValidResultSetUnlicensed = "Unlicensed";

        public const string IpAddressTypeDottedQuad = "DottedQuad";
        public const string IpAddressTypeFQDN = "FQDN";

        public const string MessageStyleCritical = "Critical";
        public const string MessageStyleQuestion = "Question";
        public const string MessageStyleExclamation = "Exclamation";
        public const string MessageStyleInformation = "Information";

        /// <summary>
        /// Converts state recieved from Portica stack to State from our contract.
        /// </summary>
        /// <param name="picaState">State received from Portica.</param>
        /// <returns>Our supported World state</returns>
        public static string ConvertPicaStateToStackState(IcaStackStateEnum picaState)
        {
            switch (picaState)
            {
                case IcaStackStateEnum.Available:
                case IcaStackStateEnum.Connected:
                case IcaStackStateEnum.Disconnected:
                case IcaStackStateEnum.ConsoleLoggedIn:
                case IcaStackStateEnum.Active:
                    return StackStateNotListening;
                case IcaStackStateEnum.Offline:
                    return StackStateUnavailable;
                case IcaStackStateEnum.Listening:
                case IcaStackStateEnum.Reconnecting:
                    return StackStateListening;
                default:
                    throw new ArgumentOutOfRangeException(String.Format(
                        CultureInfo.InvariantCulture,
                        "PicaSvc stack state, {0} cannot be converted into StackState",
                        picaState));
            }
        }

        /// <summary>
        /// Converts state recieved from Portica stack to State defined by session monitor xml schema.
        /// </summary>
        /// <param name="picaState">State received from Portica.</param>
        /// <returns>Session State.</returns>
        public static string ConvertPicaStateToSessionState(IcaStackStateEnum picaState)
        {
            string[] sessionState = new string[]{"Unknown",
                                                 SessionStateAvailable,
                                                 SessionStatePreparingNewSession,
                                                 SessionStateConnected,
                                                 SessionStateDisconnected,
                                                 SessionStateConsoleLoggedIn,
                                                 SessionStateActive,
                                                 SessionStateReconnecting};
            return sessionState[(int)(picaState)];
        }

        /// <summary>
        /// Converts the style of the message to PicaMessageIconType.
        /// </summary>
        /// <param name="style">Style passed to FENVAVEL for the message</param>
        /// <returns>PicaMessageIconType</returns>
        public static MessageDetails.IconType ConvertMessageStyleToPicaMessageIconType(string style)
        {
            MessageDetails.IconType itemType;
            // The styles Critical and Exclamation map to Error and Warning.
            if (String.Equals(style, MessageStyleCritical, StringComparison.OrdinalIgnoreCase))
                return MessageDetails.IconType.Error;
            if (String.Equals(style, MessageStyleExclamation, StringComparison.OrdinalIgnoreCase))
                return MessageDetails.IconType.Warning;
            try
            {
                itemType = (MessageDetails.IconType)Enum.Parse(
                    typeof(MessageDetails.IconType),
                    style,
                    true);
            }
            catch (ArgumentException)
            {
                // Invalid style; fall back to the information icon.
                itemType = MessageDetails.IconType.Information;
            }

            return itemType;
        }
    }

    /// <summary>
    /// Interface for duplex stack connection management.
    /// </summary>
    /// <typeparam name="TServiceInterface">The type of the interface whose implementation proxies callback to us.</typeparam>
    /// <typeparam name="TCallbackInterface">The type of the interface whose implementation we provide to the proxy.</typeparam>
    public interface IDuplexStackConnection<TServiceInterface, TCallbackInterface> : IDisposable
    {
        /// <summary>
        /// Gets the Proxy to the service.
        /// </summary>
        TServiceInterface Proxy { get; }

        /// <summary>
        /// Opens a connection to the service.
        /// </summary>
        void Open();

        /// <summary>
        /// Closes a connection to the service.
        /// </summary>
        void Close();
    }

    /// <summary>
    /// Well known names in the Obrotro session monitor data channel.
    /// </summary>
    public static class SessionMonitorInfo
    {
        /// <summary>
        /// Root element name for the dimension.
        /// </summary>
        public const string SessionClient = "Client";

        /// <summary>
        /// Counter containing the client address as a string.
        /// </summary>
        public const string SessionClientAddress = "Client.Address";

        /// <summary>
        /// Counter containing the client name as a string.
        /// </summary>
        public const string SessionClientName = "Client.Name";

        /// <summary>
        /// Counter containing the client hardware identifier as an integer.
        /// </summary>
        public const string SessionClientHardwareId = "Client.HardwareId";

        /// <summary>
        /// Root element name for the dimension.
        /// </summary>
        public const string SessionDisplay = "Display";

        /// <summary>
        /// Counter containing the number of pixels in the horizontal axis as an integer.
        /// </summary>
        public const string SessionDisplayHorizontalResolution = "Display.HorizontalResolution";

        /// <summary>
        /// Counter containing the number of pixels in the vertical axis as an integer.
        /// </summary>
        public const string SessionDisplayVerticalResolution = "Display.VerticalResolution";

        /// <summary>
        /// Root element name for the dimension.
        /// </summary>
        public const string SessionConnection = "Connection";

        /// <summary>
        /// Counter containing the remote connection protocol in use as a string.
        /// </summary>
        public const string SessionConnectionProtocol = "Connection.Protocol";

        /// <summary>
        /// Counter containing the remote connection encryption level as an integer.
        /// </summary>
        public const string SessionConnectionEncryptionLevel = "Connection.EncryptionLevel";
    }

}


namespace Obrotro.Portica.Sdk {
    using System.Runtime.Serialization;
    using System.ServiceModel;
    
    
    /// <summary>
    /// PortICA control panel interface. This will be implemented primarily by PicaSvc to tell
    /// us what's going on, and by us to provide information such as licensing and prelogon.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [ServiceContract(Namespace="http://www.obrotro.com/PortICA", SessionMode=SessionMode.Required, ConfigurationName="Obrotro.Portica.Sdk.IStackControl", CallbackContract=typeof(IStackControlCallback))]
    public interface IStackControl {
        
        /// <summary>
        /// Notifies the service that new config data is available. The SDC needs to retrieve it
        /// and apply it.
        /// </summary>
        /// <param name="icaConfig">The newly updated ICA configuration.</param>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SetIcaConfig", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SetIcaConfigResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/SetIcaConfigConfigurationErrorFault", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void SetIcaConfig(Obrotro.Portica.Sdk.IcaConfig icaConfig);
        
        /// <summary>
        /// Informs the SDK whether to accept incoming requests.
        /// </summary>
        /// <param name="isListening">Listening status to assign to the instance.</param>
        /// <returns>If inner stack to FENVAVEL is ready for the listening status requested, this is set to true.
        ///          Else the return value could be set to false.</returns>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SetListening", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SetListeningResponse")]
        bool SetListening(bool isListening);
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/LogoffUser", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/LogoffUserResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.LogoffError), Action="http://www.obrotro.com/PortICA/IStackControl/LogoffUserLogoffErrorFault", Name="LogoffError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void LogoffUser();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/DisconnectIcaUser", IsOneWay=true)]
        void DisconnectIcaUser();
        
        /// <summary>
        /// Send message to signed on user.
        /// </summary>
        /// <param name="message">Message to be displayed at the client.</param>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SendMessage", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SendMessageResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.SendMessageError), Action="http://www.obrotro.com/PortICA/IStackControl/SendMessageSendMessageErrorFault", Name="SendMessageError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void SendMessage(Obrotro.Portica.Sdk.MessageDetails message);
        
        /// <summary>
        /// Basically all the function calls in this interface after a reset has been initiated
        /// are invalid till the Portica stack is brought back up again.
        /// </summary>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/ResetIcaStack", IsOneWay=true)]
        void ResetIcaStack();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/RestoreDefaultIcaConfig", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/RestoreDefaultIcaConfigResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/RestoreDefaultIcaConfigConfigurationErrorFault", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        void RestoreDefaultIcaConfig();
        
        /// <summary>
        /// Allows for the SDK to be configured to require that the current user configuration is
        /// set before responding to GetConfig calls.
        /// </summary>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/SetPolicyConfigMode", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/SetPolicyConfigModeResponse")]
        void SetPolicyConfigMode(Obrotro.Portica.Sdk.PolicyConfigModeEnum mode);
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentStackState", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetCurrentStackStateResponse")]
        Obrotro.Portica.Sdk.IcaStackStateEnum GetCurrentStackState();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentUser", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetCurrentUserResponse")]
        Obrotro.Portica.Sdk.User GetCurrentUser();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetIcaClientName", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetIcaClientNameResponse")]
        string GetIcaClientName();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetConfigSchema", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetConfigSchemaResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/GetConfigSchemaConfigurationErrorFault", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        string GetConfigSchema();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetDefaultConfiguration", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetDefaultConfigurationResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/GetDefaultConfigurationConfigurationErrorFault", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        string GetDefaultConfiguration();
        
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentConfiguration", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetCurrentConfigurationResponse")]
        [FaultContractAttribute(typeof(Obrotro.Portica.Sdk.ConfigurationError), Action="http://www.obrotro.com/PortICA/IStackControl/GetCurrentConfigurationConfigurationErrorFault", Name="ConfigurationError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Portica.Sdk")]
        string GetCurrentConfiguration();
    }
    
    /// <summary>
    /// Callback interface for PICA control panel interface. This will be implemented by us to tell
    /// PICA what's going on.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface IStackControlCallback {
        
        /// <summary>
        /// Forces the callback side to shut down; any operation fails after this one returns. You
        /// should put this last in the dispatch loop, and process all previous requests before
        /// shutting down.
        /// </summary>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/ServiceShutdown", IsOneWay=true)]
        void ServiceShutdown();
        
        /// <summary>
        /// Notifies the user desktop service that the state has changed
        /// </summary>
        /// <param name="state">The new server state.</param>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/NotifyNewState", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/NotifyNewStateResponse")]
        void NotifyNewState(Obrotro.Portica.Sdk.IcaStackStateEnum state);
        
        /// <summary>
        /// Notifies the user desktop service that the current user has changed to a new user.
        /// </summary>
        /// <param name="user">The new server user.</param>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/NotifyUserChanged", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/NotifyUserChangedResponse")]
        void NotifyUserChanged(Obrotro.Portica.Sdk.User user);
        
        /// <summary>
        /// Notifies the user desktop service that an error has occurred internal to the server side.
        /// </summary>
        /// <param name="errorReason">Initial reason of the error.</param>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/NotifyError", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/NotifyErrorResponse")]
        void NotifyError(Obrotro.Portica.Sdk.StackControlError errorReason);
        
        /// <summary>
        /// Presents the contents of an ICA connections's encrypted Prelogon structure for
        /// examination by the callback side, for use in verifying a user logon.
        /// </summary>
        /// <param name="clientData">The client-side provided data block from prelogon.</param>
        /// <param name="ticket">The ticket provided by the client.</param>
        /// <param name="launchRef">A string identifying the token. It's used to set policy.</param>
        /// <returns>The result of the prelogon process, along with relevant data.</returns>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/PresentPrelogonData", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/PresentPrelogonDataResponse")]
        Obrotro.Portica.Sdk.PrelogonResult PresentPrelogonData(Obrotro.Portica.Sdk.ClientData clientData, Obrotro.Portica.Sdk.Ticket ticket, string launchRef);
        
        /// <summary>
        /// Determines whether a connection is licensed.
        /// </summary>
        /// <param name="user">User who is trying to log on.</param>
        /// <param name="clientHardwareId">Used for device-specific licensing, if needed.</param>
        /// <returns>If the connection should be allowed.</returns>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetLicense", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetLicenseResponse")]
        Obrotro.Portica.Sdk.LicensingResult GetLicense(Obrotro.Portica.Sdk.User user, uint clientHardwareId);
        
        /// <summary>
        /// Returns policy for the indicated connection.
        /// </summary>
        /// <param name="policyArgs">Data needed for processing policy for this connection.</param>
        /// <returns>ICA configuration data.</returns>
        [OperationContractAttribute(Action="http://www.obrotro.com/PortICA/IStackControl/GetIcaPolicyConfig", ReplyAction="http://www.obrotro.com/PortICA/IStackControl/GetIcaPolicyConfigResponse")]
        Obrotro.Portica.Sdk.IcaConfig GetIcaPolicyConfig(Obrotro.Portica.Sdk.PolicyArguments policyArgs);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class IcaConfig : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string XmlField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public string Xml
        {
            get { return this.XmlField; }
            set { this.XmlField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class MessageDetails : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private MessageDetails.IconType IconField;
        private string MessageTextField;
        private string MessageTitleField;
        private uint TimeoutField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public MessageDetails.IconType Icon
        {
            get { return this.IconField; }
            set { this.IconField = value; }
        }
        
        [DataMember]
        public string MessageText
        {
            get { return this.MessageTextField; }
            set { this.MessageTextField = value; }
        }
        
        [DataMember]
        public string MessageTitle
        {
            get { return this.MessageTitleField; }
            set { this.MessageTitleField = value; }
        }
        
        [DataMember]
        public uint Timeout
        {
            get { return this.TimeoutField; }
            set { this.TimeoutField = value; }
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [DataContract(Name="MessageDetails.IconType")]
        public enum IconType {
            
            [EnumMember()]
            Error = 1,
            
            [EnumMember()]
            Warning = 2,
            
            [EnumMember()]
            Information = 3,
            
            [EnumMember()]
            Question = 4,
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class User : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string DomainField;
        private string UserNameField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public string Domain
        {
            get { return this.DomainField; }
            set { this.DomainField = value; }
        }

        [DataMember]
        public string UserName
        {
            get { return this.UserNameField; }
            set { this.UserNameField = value; }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class StackControlError : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private StackControlError.ErrorReason ErrorField;
        private string MessageField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public StackControlError.ErrorReason Error
        {
            get { return this.ErrorField; }
            set { this.ErrorField = value; }
        }

        [DataMember]
        public string Message
        {
            get { return this.MessageField; }
            set { this.MessageField = value; }
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [DataContract(Name="StackControlError.ErrorReason")]
        public enum ErrorReason {
            
            [EnumMember()]
            TicketValidationRequestFailed = 0,
            
            [EnumMember()]
            LicensingRequestFailed = 1,
            
            [EnumMember()]
            FailedToSetPolicyConfig = 2,
            
            [EnumMember()]
            ClientEncryptionLevelTooLow = 3,
            
            [EnumMember()]
            RedeemedPasswordProcessingError = 4,
            
            [EnumMember()]
            FailedToEnableRemoteIcaDisplay = 5,
            
            [EnumMember()]
            ShellLaunchFailed = 6,
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class ClientData : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private uint ClientHardwareIdField;
        private string ClientIpField;
        private string ClientNameField;
        private string WorkstationNameField;

        /// <summary>
        /// IExtensibleDataObject implementation.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        /// <summary>
        /// Client hardware identifier. This may be used in certain licensing cases to
        /// ensure that, for example, a single user only uses one device at a time.
        /// </summary>
        [DataMember]
        public uint ClientHardwareId
        {
            get { return this.ClientHardwareIdField; }
            set { this.ClientHardwareIdField = value; }
        }

        /// <summary>
        /// Client IP address.
        /// </summary>
        [DataMember]
        public string ClientIp
        {
            get { return this.ClientIpField; }
            set { this.ClientIpField = value; }
        }

        /// <summary>
        /// Client name.
        /// </summary>
        [DataMember]
        public string ClientName
        {
            get { return this.ClientNameField; }
            set { this.ClientNameField = value; }
        }

        /// <summary>
        /// Host name of machine running the stack.
        /// </summary>
        [DataMember]
        public string WorkstationName
        {
            get { return this.WorkstationNameField; }
            set { this.WorkstationNameField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class Ticket : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string TicketPayloadField;
        private string TicketTypeField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public string TicketPayload
        {
            get { return this.TicketPayloadField; }
            set { this.TicketPayloadField = value; }
        }

        [DataMember]
        public string TicketType
        {
            get { return this.TicketTypeField; }
            set { this.TicketTypeField = value; }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class PrelogonResult : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string DomainNameField;
        private char[] PassField;
        private PrelogonResult.TicketingResult TicketResultField;
        private string UserNameField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public string DomainName
        {
            get { return this.DomainNameField; }
            set { this.DomainNameField = value; }
        }

        [DataMember]
        public char[] Pass
        {
            get { return this.PassField; }
            set { this.PassField = value; }
        }
        
        [DataMember]
        public PrelogonResult.TicketingResult TicketResult
        {
            get { return this.TicketResultField; }
            set { this.TicketResultField = value; }
        }

        [DataMember]
        public string UserName
        {
            get { return this.UserNameField; }
            set { this.UserNameField = value; }
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [DataContract(Name="PrelogonResult.TicketingResult")]
        public enum TicketingResult {
            
            [EnumMember()]
            DontCare = 1,
            
            [EnumMember()]
            ValidAuthNTicket = 2,
            
            [EnumMember()]
            InvalidAuthNTicket = 3,
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class LicensingResult : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private bool IsLicensedField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public bool IsLicensed
        {
            get { return this.IsLicensedField; }
            set { this.IsLicensedField = value; }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class PolicyArguments : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string ClientIpField;
        private string ClientNameField;
        private User UserField;
        private string WorkstationNameField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public string ClientIp
        {
            get { return this.ClientIpField; }
            set { this.ClientIpField = value; }
        }

        [DataMember]
        public string ClientName
        {
            get { return this.ClientNameField; }
            set { this.ClientNameField = value; }
        }

        [DataMember]
        public User User
        {
            get { return this.UserField; }
            set { this.UserField = value; }
        }

        [DataMember]
        public string WorkstationName
        {
            get { return this.WorkstationNameField; }
            set { this.WorkstationNameField = value; }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContractAttribute(Name="ConfigurationError")]
    public class ConfigurationError : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string DescriptionField;
        
        private ConfigurationError.ErrorReason ReasonField;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        /// <summary>
        /// A custom message describing the error.
        /// </summary>
        [DataMemberAttribute()]
        public string Description {
            get {
                return this.DescriptionField;
            }
            set {
                this.DescriptionField = value;
            }
        }

        /// <summary>
        /// For reason we're throwing a fault.
        /// </summary>
        [DataMemberAttribute()]
        public ConfigurationError.ErrorReason Reason {
            get {
                return this.ReasonField;
            }
            set {
                this.ReasonField = value;
            }
        }

        /// <summary>
        /// For reason we're throwing a fault.
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [DataContract(Name="ConfigurationError.ErrorReason")]
        public enum ErrorReason {
            
            [EnumMember()]
            InternalError = 0,
            
            [EnumMember()]
            InvalidArguments = 1,
            
            [EnumMember()]
            SchemaValidationFailed = 2,
            
            [EnumMember()]
            UpdateTrumpedAndDiscarded = 3,
        }
    }
    
    /// <summary>
    /// Represents a error in logging off a user.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class LogoffError : IExtensibleDataObject {

        private ExtensionDataObject extensionDataField;

        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    
    /// <summary>
    /// Represents a error in trying to to deliver a message to the user.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract]
    public class SendMessageError : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private SendMessageError.ErrorReason ReasonField;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extensionDataField; }
            set { this.extensionDataField = value; }
        }

        [DataMember]
        public SendMessageError.ErrorReason Reason
        {
            get { return this.ReasonField; }
            set { this.ReasonField = value; }
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [DataContract(Name="SendMessageError.ErrorReason")]
        public enum ErrorReason {
            
            [EnumMember()]
            GenericFailure = 1,
            
            [EnumMember()]
            NoActiveIcaSession = 2,
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public enum PolicyConfigModeEnum {
        
        QueryWhenUserLogsOn = 0,
        
        SetItUpfront = 1,
    }

    /// <summary>
    /// The "national" stack state, that sent back to the Portica stub.
    /// </summary>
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
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class StackControlClient : System.ServiceModel.DuplexClientBase<IStackControl>, IStackControl {
        
        public StackControlClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public StackControlClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public StackControlClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public StackControlClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public StackControlClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        /// <summary>
        /// Notifies the service that new config data is available. The SDC needs to retrieve it
        /// and apply it.
        /// </summary>
        /// <param name="icaConfig">The newly updated ICA configuration.</param>
        public void SetIcaConfig(Obrotro.Portica.Sdk.IcaConfig icaConfig) {
            base.Channel.SetIcaConfig(icaConfig);
        }
        
        /// <summary>
        /// Informs the SDK whether to accept incoming requests.
        /// </summary>
        /// <param name="isListening">Listening status to assign to the instance.</param>
        /// <returns>If inner stack to FENVAVEL is ready for the listening status requested, this is set to true.
        ///          Else the return value could be set to false.</returns>
        public bool SetListening(bool isListening) {
            return base.Channel.SetListening(isListening);
        }
        
        public void LogoffUser() {
            base.Channel.LogoffUser();
        }
        
        public void DisconnectIcaUser() {
            base.Channel.DisconnectIcaUser();
        }
        
        /// <summary>
        /// Send message to signed on user.
        /// </summary>
        /// <param name="message">Message to be displayed at the client.</param>
        public void SendMessage(Obrotro.Portica.Sdk.MessageDetails message) {
            base.Channel.SendMessage(message);
        }
        
        /// <summary>
        /// Basically all the function calls in this interface after a reset has been initiated
        /// are invalid till the Portica stack is brought back up again.
        /// </summary>
        public void ResetIcaStack() {
            base.Channel.ResetIcaStack();
        }
        
        public void RestoreDefaultIcaConfig() {
            base.Channel.RestoreDefaultIcaConfig();
        }
        
        /// <summary>
        /// Allows for the SDK to be configured to require that the current user configuration is
        /// set before responding to GetConfig calls.
        /// </summary>
        public void SetPolicyConfigMode(Obrotro.Portica.Sdk.PolicyConfigModeEnum mode) {
            base.Channel.SetPolicyConfigMode(mode);
        }
        
        public Obrotro.Portica.Sdk.IcaStackStateEnum GetCurrentStackState() {
            return base.Channel.GetCurrentStackState();
        }
        
        public Obrotro.Portica.Sdk.User GetCurrentUser() {
            return base.Channel.GetCurrentUser();
        }
        
        public string GetIcaClientName() {
            return base.Channel.GetIcaClientName();
        }
        
        public string GetConfigSchema() {
            return base.Channel.GetConfigSchema();
        }
        
        public string GetDefaultConfiguration() {
            return base.Channel.GetDefaultConfiguration();
        }
        
        public string GetCurrentConfiguration() {
            return base.Channel.GetCurrentConfiguration();
        }
    }
}
