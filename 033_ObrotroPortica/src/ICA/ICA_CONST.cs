/*
 * Holds the fixed counts that size the inline string and array buffers of the interop structures,
 * so each value is part of a native memory layout, not a free limit. Several structures add one to
 * a count to leave room for the terminating null that ByValTStr marshaling writes, while others
 * use the count as it is.
 */
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Class for defining const section wen ICA_STUFF.h is parsed
    /// </summary>
    static class ICA_CONST
    {
        /// <summary>
        /// Changing any value here moves the offset of every later field in each structure that
        /// uses it, so the native side would then read misplaced data.
        /// </summary>
        public const int CLIENTVERSION_LENGTH = 64;

        public const int CLIENTADDRESS_LENGTH = 30;

        public const int CLIENTNAME_LENGTH = 20;

        public const int DEVICE_NAME_LENGTH = 128;

        public const int DLL_NAME_LENGTH = 32;

        public const int DOMAIN_LENGTH = 256;

        public const int TICKET_LENGTH = 30;

        public const int TICKETTYPE_LENGTH = 16;

        /// <summary>
        /// Used without the extra one, so a launch reference keeps at most 63 characters after
        /// marshaling.
        /// </summary>
        public const int LAUNCHREF_BASE64LENGTH = 64;

        /// <summary>
        /// Max length of Farm Name (from XMLDeviceStore.h)
        /// </summary>
        public const int FARM_NAME_LENGTH = 256;

        public const int MAX_DISPLAY_IOCTL_DATA = 2041;

        public const int MAX_PDCONFIG = 10;

        public const int PASSWORD_LENGTH = 256;

        public const int PASSWORD_ENCRYPTED_SIZE = 528;

        public const int SERVERNAME_LENGTH = 1024;

        public const int STACK_ADDRESS_LENGTH = 128;

        public const int ICA_ENDPOINT_LENGTH = 140;

        public const int USERNAME_LENGTH = 256;

        public const int VCPRIORITY_LENGTH = 256;

        public const int VCBUFFERING_LENGTH = 256;

        public const int VCBANDWIDTH_LENGTH = 256;

        public const int WDPREFIX_LENGTH = 12;

        public const int WINSTATIONCOMMENT_LENGTH = 60;

        public const int WINSTATIONNAME_LENGTH = 32;

        public const int MAXIMUM_COLOR_DEPTH = 32;

        public const int DIRECTORY_LENGTH = 256;

        public const int ACR_KEY_LENGTH = 32;

        public const int VC_NAME_LENGTH = 7;
    }
}
