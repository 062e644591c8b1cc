using System;
using System.Net;
using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Data contract that fully qualifies an ICA connection
    /// </summary>
    [DataContract]
    public class PolicyArguments : IExtensibleDataObject
    {
        /// <summary>
        /// Parameterless constructor performs no validation, and neither do the property setters.
        /// </summary>
        public PolicyArguments()
        {
        }

        /// <summary>
        /// Instantiate a new PolicyArguments with the specified ICA connection state.
        /// </summary>
        /// <param name="clientIp">IPV4 address of the client</param>
        /// <param name="clientName">>Name of the client e.g. Dummy-8132C054</param>
        /// <param name="user">User identity of the Obrotro client</param>
        /// <param name="workstationName">Fully qualified name of the workstation</param>
        public PolicyArguments(string clientIp, string clientName, User user, string workstationName)
        {
            // The parsed address is discarded. Parsing serves only to reject a null or malformed
            // IP, with ArgumentNullException or FormatException, before any other argument is
            // checked.
            IPAddress.Parse(clientIp);

            if (clientName == null)
            {
                throw new ArgumentNullException("Client name may not be null.");
            }
            if (workstationName == null)
            {
                throw new ArgumentNullException("Workstation name may not be null.");
            }
            if (user == null)
            {
                throw new ArgumentNullException("User identity may not be null");
            }
            // Nulls are rejected before lengths are tested, so the emptiness checks never see a
            // null.
            if (clientName.Length == 0)
            {
                throw new ArgumentException("Client name may not be empty");
            }
            if (workstationName.Length == 0)
            {
                throw new ArgumentException("Workstation name may not be empty");
            }

            m_clientIp = clientIp;
            m_clientName = clientName;
            m_user = user;
            m_workstationName = workstationName;
        }

        #region Public members

        /// <summary>
        /// Gets/sets IPV4 address of the client.
        /// </summary>
        [DataMember]
        public string ClientIp
        {
            get
            {
                return m_clientIp;
            }

            set
            {
                m_clientIp = value;
            }
        }

        /// <summary>
        /// Gets/sets Name of the client. e.g. Dummy-8132C054
        /// </summary>
        [DataMember]
        public string ClientName
        {
            get
            {
                return m_clientName;
            }

            set
            {
                m_clientName = value;
            }
        }

        /// <summary>
        /// Gets/sets User identity of the Obrotro client.
        /// </summary>
        [DataMember]
        public User User
        {
            get
            {
                return m_user;
            }

            set
            {
                m_user = value;
            }
        }

        /// <summary>
        /// Gets/sets Fully qualified name of the workstation.
        /// </summary>
        [DataMember]
        public string WorkstationName
        {
            get
            {
                return m_workstationName;
            }

            set
            {
                m_workstationName = value;
            }
        }
        #endregion

        #region IExtensibleDataObject Members

        /// <summary>
        /// Gets/sets the extended data for this object, used for forwards-compatibility support.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return m_extensionData;
            }
            set
            {
                m_extensionData = value;
            }
        }

        #endregion

        #region Private members

        private ExtensionDataObject m_extensionData;
        private string m_clientIp;
        private string m_clientName;
        private User m_user;
        private string m_workstationName;

        #endregion
    }
}
