using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Logoff errors that can be reported by logoff processing
    /// </summary>
    [DataContract]
    public class LogoffError : IExtensibleDataObject
    {
        /// <summary>
        /// No members of its own yet; fields added by a newer contract version are kept here and
        /// survive serialization.
        /// </summary>
        private ExtensionDataObject m_extensionData;

        /// <summary>
        /// Provides a means to pack the object as much as possible without breaking backward compatibility.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }
    }
}
