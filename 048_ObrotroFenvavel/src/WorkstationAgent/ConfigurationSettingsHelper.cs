/*
 * Builds the effective configuration XML by reading a fixed set of registry values into scratch
 * documents, one per merge type, and merging them with caller-supplied base configuration. Each
 * table entry names a registry value, the XML path it fills, its value type and, for some entries,
 * whether it prepends or appends. ReadRegistrySettingsAndMerge first merges the base element with
 * the replace-type results, then layers the prepend and append documents on top.
 * RegistryDataManager reads the registry and XmlElementUtility merges the elements, both using the
 * Portica prefix and target namespace.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    using Obrotro.Fenvavel.DorraZo;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    public class ConfigurationSettingsHelper : IDisposable
    {
        /// <summary>
        /// Both DeviceRules entries fill the same FineGrained path: the policy key goes to the
        /// prepend document and the non-policy key to the append document. The two rule lists are
        /// therefore combined rather than one replacing the other.
        /// </summary>
        private static readonly RegistryKeyXmlPathStruct[] staticSettingsList = new RegistryKeyXmlPathStruct[] { new RegistryKeyXmlPathStruct(@"software\Obrotro\PortICA\Session\IdleTimer\enabled", "Config/Session/IdleTimer/Enable", NodeType.IsBool), new RegistryKeyXmlPathStruct(@"software\Obrotro\PortICA\Session\IdleTimer\MaxIdleTime", "Config/Session/IdleTimer/Interval", NodeType.IsInteger), new RegistryKeyXmlPathStruct(@"software\Obrotro\PortICA\Session\ConnectionTimer\enabled", "Config/Session/ConnectionTimer/Enable", NodeType.IsBool), new RegistryKeyXmlPathStruct(@"software\Obrotro\PortICA\Session\ConnectionTimer\MaxConnectionTime", "Config/Session/ConnectionTimer/Interval", NodeType.IsInteger), new RegistryKeyXmlPathStruct(@"software\Obrotro\PortICA\Session\DisconnectTimer\enabled", "Config/Session/DisconnectTimer/Enable", NodeType.IsBool), new RegistryKeyXmlPathStruct(@"software\Obrotro\PortICA\Session\DisconnectTimer\MaxDisconnectTime", "Config/Session/DisconnectTimer/Interval", NodeType.IsInteger), new RegistryKeyXmlPathStruct(@"SOFTWARE\Policies\Obrotro\PortICA\GenericUSB\DeviceRules", "Config/v2/Policies/RemoteUSBDevices/FineGrained", NodeType.IsMultiString, MergeType.Prepend), new RegistryKeyXmlPathStruct(@"SOFTWARE\Obrotro\PortICA\GenericUSB\DeviceRules", "Config/v2/Policies/RemoteUSBDevices/FineGrained", NodeType.IsMultiString, MergeType.Append) };
        private string m_namespacePrefix = "Portica";
        private RegistryDataManager m_registryDataManager;
        private string m_targetNamespace = "Portica.xsd";
        private XmlElementUtility m_xmlElementUtility;

        public ConfigurationSettingsHelper()
        {
            this.m_registryDataManager = new RegistryDataManager();
            this.m_xmlElementUtility = new XmlElementUtility(this.m_namespacePrefix, this.m_targetNamespace);
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ConfigurationSettingsHelper(RegistryDataManager registryDataManager)
        {
            this.m_registryDataManager = registryDataManager;
            this.m_xmlElementUtility = new XmlElementUtility(this.m_namespacePrefix, this.m_targetNamespace);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The manager is released only on an explicit Dispose and set to null, so a second
            // call does nothing.
            if (disposing && (this.m_registryDataManager != null))
            {
                this.m_registryDataManager.Dispose();
                this.m_registryDataManager = null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId="System.Xml.XmlNode", Justification="IXPathNavigable cannot be used here")]
        public XmlElement ReadRegistrySettingsAndMerge(XmlElement baseData)
        {
            Dictionary<MergeType, XmlDocument> dictionary;
            XmlDocument document = new XmlDocument();
            XmlElement newChild = document.CreateElement("Config", this.m_targetNamespace);
            document.AppendChild(newChild);
            // Kept as an empty Config template; every other scratch document is cloned from it.
            XmlDocument doc = (XmlDocument) document.Clone();
            (dictionary = new Dictionary<MergeType, XmlDocument>())[MergeType.Replace] = document;
            dictionary[MergeType.Prepend] = (XmlDocument) doc.Clone();
            dictionary[MergeType.Append] = (XmlDocument) doc.Clone();
            XmlDocument document3 = (XmlDocument) doc.Clone();
            XmlDocument document4 = (XmlDocument) doc.Clone();
            foreach (RegistryKeyXmlPathStruct struct2 in staticSettingsList)
            {
                // Each entry is written into the scratch document for its own merge type.
                this.m_registryDataManager.PopulateXmlElementInDoc(struct2, dictionary[struct2.XmlNodeMergeType], this.m_xmlElementUtility);
            }
            if (baseData != null)
            {
                List<XmlElement> xmlElementsToMerge = new List<XmlElement>();
                xmlElementsToMerge.Add(baseData);
                xmlElementsToMerge.Add(document.DocumentElement);
                this.m_xmlElementUtility.MergeXmlElements(xmlElementsToMerge, document4);
            }
            else
            {
                // With no base data, the replace-type document is itself the starting result.
                document4 = document;
            }
            XmlDocument document5 = document4;
            // Each pass merges the running result with one merge-type document into document3,
            // passing that type to MergeXmlElements.
            foreach (KeyValuePair<MergeType, XmlDocument> pair in dictionary)
            {
                // Replace entries were already merged with the base data above.
                if (pair.Key == MergeType.Replace)
                {
                    continue;
                }
                List<XmlElement> list2 = new List<XmlElement>();
                list2.Add(document5.DocumentElement);
                list2.Add(pair.Value.DocumentElement);
                this.m_xmlElementUtility.MergeXmlElements(list2, document3, pair.Key);
                document5 = document3;
                // A fresh empty target is needed because document3 now holds the current result,
                // which the next merge reads from.
                document3 = (XmlDocument) doc.Clone();
            }
            return document5.DocumentElement;
        }
    }
}
