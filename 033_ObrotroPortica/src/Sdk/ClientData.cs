using System;
using System.Runtime.Serialization;
using System.Net;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Allows passing of information about the remote device to the broker
    /// Corresponds to <see cref="IPicaNotifier.GetLicense" /> in PICA API Definitions
    /// </summary>
    [DataContract]
    [CLSCompliant(false)]
    public class ClientData : IExtensibleDataObject
    {
        private ExtensionDataObject m_extensionData;
        private string  m_clientIp;  // 32-bit client IP address
        private string m_clientName;
        private uint m_clientHardwareId;
        private string m_workstationName;

        
        /// <summary>
        /// Constructor for ClientData class.
        /// </summary>
        /// <param name="clientIp">client IP address</param>
        /// <param name="clientName">Client Device Name (FQDN or next closest name, resolvable to client IP)</param>
        /// <param name="clientHardwareId">client Hardware ID</param>
        /// <param name="workstationName">Client Device Unique Name, if set by user.</param>
        /// <exception cref="System.ArgumentException">If the provided IP address is not valid. This could happen if the address is in the wrong format or the family does not match the server</exception>
        internal ClientData(string clientIp, string clientName, uint clientHardwareId, string workstationName)
        {            
            // if (not) valid, FormatException would be thrown by IPAddess.Parse if not valid.
            IPAddress.Parse(clientIp);
            // IPAddress.Parse runs first, so a malformed address throws FormatException, or
            // ArgumentNullException if null, before the name checks; its parsed result is
            // discarded and the original string is stored.
            if (clientName == null)
            {
                throw new ArgumentNullException("Client name may not be null.");
            }
            if (workstationName == null)
            {
                throw new ArgumentNullException("Workstation name may not be null.");
            }
            // The null checks must stay ahead of these Length checks, otherwise a null name would
            // surface as NullReferenceException instead of ArgumentNullException.
            if (clientName.Length == 0)
            {
                throw new ArgumentException("Client name may not be empty");
            }
            if (workstationName.Length == 0)
            {
                throw new ArgumentException("Workstation name may not be empty");
            }
            // Fields are assigned only after every check passes, so a failed constructor never
            // yields a partly filled instance.
            m_clientIp = clientIp;
            m_clientName = clientName;
            m_clientHardwareId = clientHardwareId;
            m_workstationName = workstationName;
        }

        /// <summary>
        /// Supplied IP address of the remote device
        /// </summary>
        [DataMember]
        public string ClientIp
        {
            // The public setters skip the constructor's checks, and deserialization does not run
            // the constructor, so received values may be null, empty or not an IP address.
            get { return m_clientIp; }
            set { m_clientIp = value; }
        }

        /// <summary>
        /// Supplied Device Name of the remote device
        /// </summary>
        [DataMember]
        public string ClientName
        {
            get { return m_clientName; }
            set { m_clientName = value; }
        }
        
        /// <summary>
        /// Supplied hardware id of the remote device
        /// </summary>
        [DataMember]
        public uint ClientHardwareId
        {
            get { return m_clientHardwareId; }
            set { m_clientHardwareId = value; }
        }

        /// <summary>
        /// Supplied unique name of the remote device, if set.
        /// </summary>
        [DataMember]
        public string WorkstationName
        {
            get { return m_workstationName; }
            set { m_workstationName = value; }
        }

        
        /// <summary>
        /// Provides a means to pack the object as much as possible without breaking backward compatibility.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            // Holds members sent by a newer contract version that this type does not declare, so
            // they survive a round trip instead of being dropped.
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }
    };
}
