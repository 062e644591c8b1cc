using System;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Advapi32;

namespace Obrotro.Portica
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    using Obrotro.Portica.ICA;
    using Obrotro.Portica.UnmanagedUtils;
    using Obrotro.Utils.Advapi32;
    using Obrotro.Utils.Diagnostics;
    using Obrotro.Utils.Kernel32;

    // Represents a set of credentials ans supplied by the client.
    class ClientCredentials : SafeDispose
    {
        // Maximum number of password characters.
        private const int PlainTextLength = 256;

        // Size in bytes of the password buffer that is encrypted.
        private const uint PlainTextSize = 528;

        // Encrypt the memory so that it can be decrypted by other processes.
        private const uint CrossProcessEncryption = 1;

        // Initializes a new instance of the ClientCredentials class.
        public ClientCredentials()
        {
            m_domainName = string.Empty;
            m_userName = string.Empty;
            m_passData = IntPtr.Zero;
            m_passSize = 0;
            m_ohioTicket = string.Empty; 
            m_ohioTicketType = string.Empty;
        }

        // Initializes a new instance of the ClientCredentials class.
        public ClientCredentials(PICADDAPI_CREDENTIALS creds)
        {
            this.m_domainName = creds.Domain;
            this.m_userName = creds.UserName;
            this.m_passData = creds.PasswordData;
            this.m_passSize = creds.PasswordSize;
            this.m_ohioTicket = creds.Ticket;
            this.m_ohioTicketType = creds.TicketType;
        }

        #region Public properties

        // Gets or sets the user's user name
        public string UserName
        {
            get
            {
                return m_userName;
            }

            set
            {
                m_userName = value;
            }
        }

        // Gets or sets the user's domain name
        public string DomainName
        {
            get
            {
                return m_domainName;
            }

            set
            {
                m_domainName = value;
            }
        }

        // Gets the encrypted password data.
        public IntPtr PassData
        {
            get
            {
                return m_passData;
            }
        }
        
        // Gets the size of the encrypted password data.
        public UInt32 PassSize
        {
            get
            {
                return m_passSize;
            }
        }

        // Gets or sets the user smart card/ohio ticket.
        public string Ticket
        {
            get
            {
                return m_ohioTicket;
            }
            set
            {
                m_ohioTicket = value;
            }
        }

        // Gets or sets the user smart card/ohio ticket type.
        public string TicketType
        {
            get
            {
                return m_ohioTicketType;
            }
            set
            {
                m_ohioTicketType = value;
            }
        }

        #endregion

        // Determines whether the encrypted password data is valid.
        // Returns true if the credentials are valid
        public bool IsPassValid()
        {
            // A buffer of any size other than 528 bytes, including one passed in through the
            // constructor, counts as invalid.
            return ((PassData != IntPtr.Zero) && (PassSize == PlainTextSize));
        }

        // Encrypts and stores the specified plaintext password data.
        // Returns true if the plain-text password was successfully encrypted and stored within the credentials object
        unsafe public bool SetAndEncryptPassword(ref char[] pass)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (pass==null || pass.Length == 0)
            {
                trace.Log(FunctionTraceLevel.Summary, "No password data was supplied.");
                return false;
            }
            if (pass.Length > PlainTextLength)
            {
                trace.Log(FunctionTraceLevel.Summary, "Supplied password data is too long.");
                return false;
            }

            // Allocate memory for the password.
            IntPtr passMemPtr = IntPtr.Zero;

            try
            {
                passMemPtr = Marshal.AllocHGlobal((int)PlainTextSize);
                Marshal.Copy(pass, 0, passMemPtr, pass.Length);

                // Terminate the password with a null character.
                char* cPass = (char*)(passMemPtr.ToPointer());
                // Moves forward by pass.Length characters, not bytes, to the slot just after the
                // last one. There is room because at most 256 characters (512 bytes) are written
                // into 528.
                cPass += pass.Length;
                IntPtr passEndPtr = new IntPtr(cPass);
                char[] terminator = new char[1];

                Marshal.Copy(terminator, 0, passEndPtr, 1);

                // Encrypt, store into credentials and scrub bits in the cache.
                UInt32 stat = Obrotro.Utils.Advapi32.Advapi32.EncryptMemory(passMemPtr, PlainTextSize, CrossProcessEncryption);

                if (stat == 0)
                {
                    ScrubPassword();
                    m_passData = passMemPtr;
                    m_passSize = PlainTextSize;
                    // Cleared so the finally block does not free the buffer that is now owned by
                    // this object.
                    passMemPtr = IntPtr.Zero;

                    // Remove the password from the supplied char array
                    for (int i = 0; i < pass.Length; i++)
                        pass[i] = '\0';
                    return true;
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Summary, "Memory encryption failed with NTSTATUS={0}", stat);
                    return false;
                }
            }
            catch (OutOfMemoryException)
            {
                trace.Log("Failed due to a lack of memory");
                return false;
            }
            finally
            {
                // Ensure password doesn't leak.
                if (passMemPtr != IntPtr.Zero)
                {
                    UnmanagedUtils.Memory.SecureZeroMem(passMemPtr, PlainTextSize);
                    Marshal.FreeHGlobal(passMemPtr);
                }
                trace.Exit();
            }
        }

        #region Protected functions

        // Perform deterministic finalisation on this object.
        protected override void SafeDisposeObj(bool disposing)
        {
            ScrubPassword();
        }

        #endregion

        #region Private functions

        // Scrubs and frees any password data that might exist within the credentials.
        private void ScrubPassword()
        {
            // Zeroed before it is freed so the released memory does not keep the encrypted bytes.
            if (m_passData != IntPtr.Zero && m_passSize > 0)
            {
                UnmanagedUtils.Memory.SecureZeroMem(m_passData, m_passSize);
                Marshal.FreeHGlobal(m_passData);
                m_passData = IntPtr.Zero;
                m_passSize = 0;
            }
        }

        #endregion

        #region Private members

        // External display name, e.g. Administrator
        private string m_userName;

        // The domain that the user belongs to
        private string m_domainName;

        // Encrypted password data
        private IntPtr m_passData;

        // Size of the encrypted password data in bytes
        private uint m_passSize;

        // Ticket used for OHIO single sign-on.
        private string m_ohioTicket;

        // Type of ticket supplied via client.
        private string m_ohioTicketType;

        #endregion
    }
}
