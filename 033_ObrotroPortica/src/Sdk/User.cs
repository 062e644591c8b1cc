/*
 * Identifies a user by domain and user name as a serializable data contract. GetCurrentUser builds
 * one from SessionManager's values, and PolicyArguments rejects a null one. The constructor stores
 * both strings unchecked, and ExtensionData carries unknown members through round trips.
 */
using System.Runtime.Serialization;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Sdk
{
    [DataContract]
    public class User : IExtensibleDataObject
    {
        public User(string domain, string userName)
        {
            m_domain = domain;
            m_userName = userName;
        }

        [DataMember]
        public string Domain
        {
            get { return m_domain; }
            set { m_domain = value; }
        }

        [DataMember]
        public string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }

        public ExtensionDataObject ExtensionData
        {
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }

        private ExtensionDataObject m_extensionData;
        private string m_domain;
        private string m_userName;
    }
}
