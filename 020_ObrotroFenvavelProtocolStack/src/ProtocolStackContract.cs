/*
 * Declares the WCF contract through which a host drives a protocol stack: setup and teardown,
 * preparing and cancelling connections, session control (detach, disconnect, log off, messages)
 * and status queries. Every operation can report failure as a typed ProtocolStackFault, and
 * connection details and monitoring data travel as the data-contract classes here. All contracts
 * share one XML namespace from Constants. Each data class implements IExtensibleDataObject, so
 * elements this version does not know are kept and written back when an object is serialized
 * again.
 */
namespace Obrotro.Fenvavel.ProtocolStack
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Net.Security;

    /// <summary>
    /// One network address with the ports reachable on it. With no Order or Name set,
    /// DataContractSerializer writes these members under their property names in alphabetical
    /// order.
    /// </summary>
    [DataContractAttribute(Namespace=Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolIPPortDetails : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Filled by the serializer with unrecognised incoming elements so they survive a round
        /// trip; nothing in this class reads it.
        /// </summary>
        private System.Runtime.Serialization.ExtensionDataObject extData;
        private string m_IPAddress;
        private string m_IPAddressType;
        private int[] m_Ports;

        /// <summary>
        /// Carries no DataMember attribute, so it is not written as an element of its own but holds
        /// data from other versions of the contract.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extData; }
            set { this.extData = value; }
        }

        [DataMember()]
        public string IPAddressType
        {
            get { return this.m_IPAddressType; }
            set { this.m_IPAddressType = value; }
        }

        [DataMember()]
        public string IPAddress
        {
            get { return this.m_IPAddress; }
            set { this.m_IPAddress = value; }
        }

        [DataMember()]
        public int[] Ports
        {
            get { return this.m_Ports; }
            set { this.m_Ports = value; }
        }
    }

    /// <summary>
    /// Result of PrepareForConnection: a host name, a token and any number of address entries, each
    /// with its own port list.
    /// </summary>
    [DataContractAttribute(Namespace=Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolConnectionDetails : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;
        private ProtocolIPPortDetails[] m_IPDetails;
        private string m_FQDN;
        private string m_Token;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extData; }
            set { this.extData = value; }
        }

        [DataMember()]
        public ProtocolIPPortDetails[] IPDetails
        {
            get { return this.m_IPDetails; }
            set { this.m_IPDetails = value; }
        }

        [DataMember()]
        public string Fqdn
        {
            get { return this.m_FQDN; }
            set { this.m_FQDN = value; }
        }

        [DataMember()]
        public string Token
        {
            get { return this.m_Token; }
            set { this.m_Token = value; }
        }
    }

    /// <summary>
    /// Detail object of the FaultException that the FaultContract attribute on each operation
    /// permits, so clients receive reason, message and exception type as typed fields and not a
    /// generic fault.
    /// </summary>
    [DataContractAttribute(Namespace=Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolStackFault : IExtensibleDataObject
    {
        private ExtensionDataObject m_extData;
        private string m_reason;
        private string m_message;
        private string m_exceptionType;

        public ExtensionDataObject ExtensionData
        {
            get { return m_extData; }
            set { m_extData = value; }
        }

        [DataMember()]
        public string Reason
        {
            get { return m_reason; }
            set { m_reason = value; }
        }

        [DataMember()]
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        [DataMember()]
        public string ExceptionType
        {
            get { return m_exceptionType; }
            set { m_exceptionType = value; }
        }
    }

    /// <summary>
    /// Element of the array returned by GetSessionMonitoringInfo; nothing in this type keeps keys
    /// unique.
    /// </summary>
    [DataContractAttribute(Namespace=Constants.PROTOCOL_NAMESPACE)]
    public class MonitorInfoKeyValuePair : IExtensibleDataObject
    {
        private ExtensionDataObject m_extData;
        private string m_key;
        private string m_value;

        public ExtensionDataObject ExtensionData
        {
            get { return m_extData; }
            set { m_extData = value; }
        }

        [DataMember()]
        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }

        [DataMember()]
        public string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
    }

    internal static class Constants
    {
        /// <summary>
        /// Used as both the data-contract and the service-contract namespace, so changing it
        /// renames every element on the wire, and peers built against the old value can no longer
        /// exchange messages.
        /// </summary>
        internal const string PROTOCOL_NAMESPACE = "http://Obrotro.Fenvavel.ProtocolStack";
    }

    /// <summary>
    /// EncryptAndSign requires the binding to sign and encrypt every message, and WCF rejects a
    /// binding that cannot provide this; SessionMode.Allowed accepts bindings with or without
    /// sessions.
    /// </summary>
    [ServiceContract(Namespace=Constants.PROTOCOL_NAMESPACE, SessionMode=SessionMode.Allowed, ProtectionLevel=ProtectionLevel.EncryptAndSign)]
    public interface IProtocolStack
    {
        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void Initialize(string protocolStack);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void Uninitialize();

        /// <summary>
        /// The timeout is a parameter of the message itself, serialized as an xs:duration, and is
        /// separate from the binding's own send and receive timeouts.
        /// </summary>
        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        ProtocolConnectionDetails PrepareForConnection(string launchToken, System.TimeSpan timeout);

        /// <summary>
        /// Takes the same launch token that was passed to PrepareForConnection.
        /// </summary>
        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void CancelPrepareForConnection(string launchToken);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void Detach(string session, System.TimeSpan timeout);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void Disconnect(string session, System.TimeSpan timeout);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void LogOff(string session, System.TimeSpan timeout);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void SendMessage(string session, string title, string text, string style, System.TimeSpan timeout);

        /// <summary>
        /// Identifies the session by an int, whereas the other session operations take a string.
        /// </summary>
        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        void NotifyDetectedLogOff(int sessionId);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session);

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        string GetStackState();

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        string GetStackName();

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        string GetStackVersion();

        [OperationContractAttribute]
        [FaultContractAttribute(typeof(ProtocolStackFault))]
        int GetActualSessionId();
    }
}
