using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// Detail of a FaultException from the controller's services.
    /// </summary>
    [DataContract(Name = "Fault", Namespace = "http://schemas.obrotro.com/CBP")]
    public class Fault
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public ErrorType Reason { get; set; }
    }

    /// <summary>
    /// The registrar's answer to Register, Probe and Ping. HeartbeatPeriod is in milliseconds.
    /// </summary>
    [DataContract(Name = "Reply", Namespace = "http://schemas.obrotro.com/CBP")]
    public class Reply
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public int HeartbeatPeriod { get; set; }
    }

    /// <summary>
    /// What the worker tells the registrar about itself: who it is, why it registers, what it
    /// offers and the endpoints of the worker services the controller calls.
    /// </summary>
    [DataContract(Name = "RegisterRequest", Namespace = "http://schemas.obrotro.com/CBP")]
    public class RegisterRequest
    {
        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public string Sid { get; set; }

        [DataMember]
        public string DnsName { get; set; }

        [DataMember]
        public string IPAddresses { get; set; }

        [DataMember]
        public string AgentVersion { get; set; }

        [DataMember]
        public RegisterReason Reason { get; set; }

        [DataMember]
        public IList<Capability> Capabilities { get; set; }

        [DataMember]
        public IList<ServiceReference> Services { get; set; }
    }

    [DataContract(Name = "DeregisterRequest", Namespace = "http://schemas.obrotro.com/CBP")]
    public class DeregisterRequest
    {
        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public DeregisterReason Reason { get; set; }
    }

    /// <summary>
    /// A logon ticket as the client presented it.
    /// </summary>
    [DataContract(Name = "Ticket", Namespace = "http://schemas.obrotro.com/CBP")]
    public class Ticket
    {
        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public string Type { get; set; }
    }

    /// <summary>
    /// What the client claims about itself.
    /// </summary>
    [DataContract(Name = "ClientConnectionInfo", Namespace = "http://schemas.obrotro.com/CBP")]
    public class ClientConnectionInfo
    {
        [DataMember]
        public string ClientAddress { get; set; }

        [DataMember]
        public string ClientHardwareID { get; set; }

        [DataMember]
        public string ClientName { get; set; }
    }

    /// <summary>
    /// What the worker sees of the connection.
    /// </summary>
    [DataContract(Name = "WorkerConnectionInfo", Namespace = "http://schemas.obrotro.com/CBP")]
    public class WorkerConnectionInfo
    {
        [DataMember]
        public ConnectionProtocol Protocol { get; set; }

        [DataMember]
        public string DesktopId { get; set; }
    }

    [DataContract(Name = "ValidateRequest", Namespace = "http://schemas.obrotro.com/CBP")]
    public class ValidateRequest
    {
        [DataMember]
        public string LaunchToken { get; set; }

        [DataMember]
        public string LaunchReference { get; set; }

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public ClientConnectionInfo ClaimedSessionInformation { get; set; }

        [DataMember]
        public WorkerConnectionInfo DetectedSessionInformation { get; set; }

        [DataMember]
        public Ticket Ticket { get; set; }
    }

    /// <summary>
    /// The controller's verdict on a logon ticket, with the credentials and policy settings for
    /// the session.
    /// </summary>
    [DataContract(Name = "ValidateReply", Namespace = "http://schemas.obrotro.com/CBP")]
    public class ValidateReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public ValidateResult ValidateResult { get; set; }

        [DataMember]
        public Credentials Credentials { get; set; }

        [DataMember]
        public XmlElement Settings { get; set; }

        [DataMember]
        public string RequestType { get; set; }
    }

    [DataContract(Name = "Credentials", Namespace = "http://schemas.obrotro.com/CBP")]
    public class Credentials
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    [DataContract(Name = "ValidateAppRequest", Namespace = "http://schemas.obrotro.com/CBP")]
    public class ValidateAppRequest
    {
        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public string BrowserName { get; set; }
    }

    /// <summary>
    /// Changed values of a registered query (a null value means deleted). Time stamps are ticks.
    /// </summary>
    [DataContract(Name = "NotifyRequest", Namespace = "http://schemas.obrotro.com/CBP")]
    public class NotifyRequest
    {
        [DataMember]
        public string QueryId { get; set; }

        [DataMember]
        public string ControllerData { get; set; }

        [DataMember]
        public string TimeStamp { get; set; }

        [DataMember]
        public string PreviousTimeStamp { get; set; }

        [DataMember]
        public KeyValuePair<string, string>[] Properties { get; set; }
    }

    [DataContract(Name = "NotifyReply", Namespace = "http://schemas.obrotro.com/CBP")]
    public class NotifyReply
    {
        [DataMember]
        public bool CancelRegistration { get; set; }

        [DataMember]
        public int KeepAlivePeriod { get; set; }
    }
}
