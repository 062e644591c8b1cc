using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// The controller asks the worker to get ready for a session (Timeout in milliseconds).
    /// TicketServices are the controller's ticketing endpoints for the logon ticket.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class PrepareRequest
    {
        [DataMember]
        public string LaunchToken { get; set; }

        [DataMember]
        public string BrokeringToken { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public XmlElement Settings { get; set; }

        [DataMember]
        public IList<ServiceReference> TicketServices { get; set; }

        [DataMember]
        public int Timeout { get; set; }

        [DataMember]
        public IList<KeyValuePair<string, string>> SessionProperties { get; set; }

        [DataMember]
        public IList<ReverseSeamlessApp> ReverseSeamlessApps { get; set; }
    }

    /// <summary>
    /// The result, and the addresses the client connects to.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class PrepareReply
    {
        [DataMember]
        public PrepareResult Result { get; set; }

        [DataMember]
        public IList<Address> Addresses { get; set; }
    }

    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Address
    {
        [DataMember]
        public string AddressValue { get; set; }

        [DataMember]
        public int[] Ports { get; set; }

        [DataMember]
        public AddressType AddressType { get; set; }
    }

    /// <summary>
    /// The controller hands the worker its ticketing endpoints for application launches.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class PrepareAppRequest
    {
        [DataMember]
        public IList<ServiceReference> TicketServices { get; set; }
    }

    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class PrepareAppReply
    {
        [DataMember]
        public string Result { get; set; }
    }

    /// <summary>
    /// An application of the client machine that is offered inside the session.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ReverseSeamlessApp
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string BrowserName { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string CommandLineExecutable { get; set; }

        [DataMember]
        public string CommandLineArguments { get; set; }

        [DataMember]
        public string WorkingDirectory { get; set; }

        [DataMember]
        public bool AddToStartMenu { get; set; }

        [DataMember]
        public string StartMenuFolder { get; set; }

        [DataMember]
        public bool AddToClientDesktop { get; set; }

        [DataMember]
        public byte[] Icon { get; set; }

        [DataMember]
        public bool UseArbitraryParameters { get; set; }

        [DataMember]
        public IList<ConfiguredFTA> Extensions { get; set; }
    }

    /// <summary>
    /// A file type association of a reverse seamless application.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ConfiguredFTA
    {
        [DataMember]
        public string Extension { get; set; }

        [DataMember]
        public string OpenArguments { get; set; }

        [DataMember]
        public string Handler { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string MimeType { get; set; }
    }
}
