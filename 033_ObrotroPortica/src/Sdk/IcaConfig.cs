/*
 * Carries a configuration XML string as a serializable data contract. SetIcaConfig passes its Xml
 * to the configuration manager, and ExtensionData keeps any members this contract does not know
 * across round trips.
 */
using System.Runtime.Serialization;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Sdk
{
    [DataContract]
    public class IcaConfig : IExtensibleDataObject
    {

        public IcaConfig(string xml)
        {
            m_xml = xml;
        }

        [DataMember]
        public string Xml
        {
            get { return m_xml; }
            set { m_xml = value; }
        }

        public ExtensionDataObject ExtensionData
        {
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }

        private ExtensionDataObject m_extensionData;
        private string m_xml;

    }
}
