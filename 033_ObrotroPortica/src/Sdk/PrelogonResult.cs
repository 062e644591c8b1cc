using System;
using System.Runtime.Serialization;
 
namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Represents the result of a pre-logon session
    /// </summary>
    [DataContract]
    public sealed class PrelogonResult : IExtensibleDataObject, IDisposable
    {
        #region Class Members

        // Ticketing result
        private TicketingResult m_ticketResult;

        // additional members for the type
        private ClientCredentials m_creds;
        private bool m_passIsConsistent;

        // for serialization
        private ExtensionDataObject m_extensionData;
	
        #endregion

        ///<summary>
        ///Constructor
        /// </summary>
        public PrelogonResult()
        {
            m_creds = new ClientCredentials();
        }

        ///<summary>
        ///Destructor
        /// </summary>
        ~PrelogonResult()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets or sets the ticket validation result
        /// </summary>
        [DataMember]
        public TicketingResult TicketResult
        {
            // The enum starts at 1, so a value that was never set reads as 0, which matches no
            // named result.
            get { return m_ticketResult; }
            set { m_ticketResult = value; }
        }

        /// <summary>
        /// Gets or sets the domain part of the user of the session.
        /// </summary>		
        [DataMember]
        public string DomainName
        {
            get
            {
                // DataContractSerializer does not run the constructor, and TakeOwnershipOfCreds or
                // Dispose set this to null, so the getters return null instead of throwing.
                if (m_creds == null) return null;
                return m_creds.DomainName;
            }
            set
            {
                // Setters recreate the credentials whenever they are missing.
                if (m_creds == null) m_creds = new ClientCredentials();
                m_creds.DomainName = value;
            }
        }

        /// <summary>
        /// Gets or sets the username of the user of the session.
        /// </summary>		
        [DataMember]
        public string UserName
        {
            get
            {
                if (m_creds == null) return null;
                return m_creds.UserName;
            }
            set
            {
                if (m_creds == null) m_creds = new ClientCredentials();
                m_creds.UserName = value;
            }
        }

        /// <summary>
        /// Gets or sets the password of the user of the session.
        /// </summary>
        /// <remarks>
        /// This is disposed after it is set.
        /// </remarks>
        [DataMember]
        public char[] Pass
        {
            // Always returns null, so the password is never handed back and is written out as null
            // when serialized.
            get { return null; }
            set
            {
                // Reset first, so a null value or a failed encryption leaves the flag false even
                // after an earlier successful set.
                m_passIsConsistent = false;
                if (m_creds == null) m_creds = new ClientCredentials();
                if (value != null) {
                    m_passIsConsistent = m_creds.SetAndEncryptPassword(ref value);
                    // On failure the caller's array is zeroed here, so the plain text is not left
                    // in memory.
                    if (!m_passIsConsistent) {
                        for (int i=0; i<value.Length; i++)
                            value[i] = '\0'; // erase the passed-in copy
                    }
                }
            }
        }
        /// <summary>
        /// An internal flag which tells if the password was set and encrypted successfully.
        /// </summary>
        /// <remarks>
        /// On the sending (managed) side, credentials are disposed right after the value is set.
        /// Credentials cannot be retrieved from a PrelogonResult instance.
        /// </remarks>
        internal bool IsPassConsistent
        {
            get { return m_passIsConsistent; }
        }
        /// <summary>
        /// Pointer to the encrypted password data.
        /// </summary>
        internal IntPtr PassData
        {
            // IntPtr.Zero once the credentials have been taken or disposed.
            get { return (m_creds == null) ? IntPtr.Zero : m_creds.PassData; }
        }
        /// <summary>
        /// Size of the encrypted password data.
        /// </summary>
        internal uint PassSize
        {
            get { return (m_creds == null) ? 0 : m_creds.PassSize; }
        }
        /// <summary>
        /// Helper method to transfer ownership of m_creds.
        /// Used in marshalling and prevents the object to dispose
        /// the underling resources any but the marshalling
        /// process, which handles the dispose.
        /// </summary>
        internal ClientCredentials TakeOwnershipOfCreds()
        {
            ClientCredentials ret = m_creds;
            // From here on, Dispose no longer releases these credentials and the new holder must
            // dispose them. PassData reads IntPtr.Zero and PassSize reads 0.
            m_creds = null;
            return ret;
        }

        /// <summary>
        /// Helper member to expose credentials member as parameters
        /// to native code.
        /// </summary>
        internal ClientCredentials Creds
        {
            get { return m_creds; }
        }

        /// <summary>
        /// Serialization structure support (for IExtensibleDataObject)
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }

        /// <summary>
        /// Dispose pattern (for IDispose).
        /// </summary>
        public void Dispose()
        {
            Dispose(true); // called by user code
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern implementation.
        /// </summary>
        /// <param name="bDisposeAll">
        /// This argument should be only set to true when called by the object owner.
        /// </param>
        private void Dispose(bool bDisposeAll)
        {
            // Only the owner path releases the credentials. The finalizer passes false and leaves
            // that managed object alone.
            if (bDisposeAll && m_creds != null) {
                m_creds.Dispose();
                // Nulled so that a second Dispose does nothing.
                m_creds = null;
            }
        }

        /// <summary>
        /// Possible ticket results
        /// </summary>
        public enum TicketingResult
        {
            /// <summary>
            /// Do not care if ticket is valid or not.
            /// </summary>
            DontCare = 0x1,

            /// <summary>
            /// Valid ticket.
            /// </summary>
            ValidAuthNTicket = 0x2,

            /// <summary>
            /// Invalid ticket.
            /// </summary>
            InvalidAuthNTicket = 0x3,
        }

       
    }
}
