/*
 * Data contracts for the configuration the controller pushes to the worker: one WorkerSettings
 * block describing site, licence, group and policy, plus a list of per-protocol settings, each a
 * protocol name paired with an XML element. All three types share the TRINITY_NAMESPACE namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// The configuration that the controller pushes to the worker.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class SetRequest
    {
        /// <summary>
        /// No DataMember sets a Name, so each property name is its element name on the wire;
        /// renaming a property changes the contract the controller must match.
        /// </summary>
        [DataMember]
        public WorkerSettings WorkerSettings { get; set; }

        [DataMember]
        public IList<ProtocolSettings> ProtocolSettings { get; set; }
    }

    /// <summary>
    /// The settings of one protocol, as an XML element.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ProtocolSettings
    {
        [DataMember]
        public string ProtocolName { get; set; }

        /// <summary>
        /// Deserialized as a raw XmlElement with no schema check here; nothing in this type ties
        /// its shape to ProtocolName.
        /// </summary>
        [DataMember]
        public XmlElement Settings { get; set; }
    }

    /// <summary>
    /// What the controller tells the worker about its site, licence, group and policy.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class WorkerSettings
    {
        [DataMember]
        public string BrokerVersion { get; set; }

        [DataMember]
        public string ProductLicenseName { get; set; }

        [DataMember]
        public string ProductEdition { get; set; }

        [DataMember]
        public string LicensingModel { get; set; }

        [DataMember]
        public string LicenseBurnInDate { get; set; }

        [DataMember]
        public string LicenseServerName { get; set; }

        [DataMember]
        public int LicenseServerPort { get; set; }

        [DataMember]
        public bool HasValidLicense { get; set; }

        [DataMember]
        public string DesktopGroupName { get; set; }

        [DataMember]
        public string DesktopGroupId { get; set; }

        [DataMember]
        public string FarmName { get; set; }

        [DataMember]
        public string FarmId { get; set; }

        [DataMember]
        public string DesktopCatalogName { get; set; }

        [DataMember]
        public string DesktopCatalogId { get; set; }

        [DataMember]
        public string DesktopKind { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays null rather than becoming Guid.Empty; the same holds
        /// for CurrentPolicyRuleVersion below.
        /// </summary>
        [DataMember]
        public Guid? DesktopTypeUuid { get; set; }

        [DataMember]
        public IList<string> DesktopTags { get; set; }

        [DataMember]
        public int? CurrentPolicyRuleVersion { get; set; }

        [DataMember]
        public byte[] PolicyRules { get; set; }
    }
}
