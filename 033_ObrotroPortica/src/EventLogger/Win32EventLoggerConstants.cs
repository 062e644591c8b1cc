/*
 * Holds the event source name, the category numbers and the numeric event codes used for event
 * logging.
 */
namespace Obrotro.Portica.EventLogger
{
    static class Win32EventLoggerConstants
    {
        public const string PORTICA_EVENT_SOURCE_NAME = "Obrotro ICA Service";
        /// <summary>
        /// Both categories are 0, so entries written with either constant cannot be told apart by
        /// category.
        /// </summary>
        public const int PORTICA_EVENT_CATEGORY = 0;
        public const int CPS_EVENT_CATEGORY = 0;

        /// <summary>
        /// The codes are typed long and fall between 9006 and 9096 with gaps; a caller that needs
        /// an int event id must narrow them, which loses nothing for this range.
        /// </summary>
        public const long ERROR_CTX_ACR_RECONNECT_FAILED_BAD_COOKIE = 9006;
        public const long ERROR_CTX_ACR_RECONNECT_SUCCEEDED = 9007;
        public const long ERROR_CTX_ENCRYPTION_LEVEL_TOO_LOW = 9011;
        public const long ERROR_CTX_LICENSE_REQUEST_REJECTED = 9027;
        public const long ERROR_CTX_INVALID_CONFIGURATION_USED = 9030;
        public const long ERROR_CTX_CONFIG_REQUEST_FAILED = 9031;
        public const long ERROR_CTX_COULD_NOT_SWITCH_TO_REMOTE_DISPLAY = 9032;
        public const long ERROR_CTX_COULD_NOT_START_SHELL = 9033;
        public const long ERROR_CTX_IDLE_TIMER_EXPIRED = 9034;
        public const long ERROR_CTX_CNXN_TIMER_EXPIRED = 9035;
        public const long ERROR_CTX_FAILED_XTE_CFG_UPDATE = 9036;
        public const long ERROR_CTX_UNSUPPORTED_THINWIRE_VERSION = 9037;
        public const long ERROR_CTX_DISCON_TIMER_EXPIRED = 9038;
        public const long ERROR_CTX_DEFAULT_CONFIG_FAILURE = 9041;
        public const long ERROR_CTX_UNBROKERED_RDP_DISCONNECTED = 9044;
        public const long ERROR_CTX_UNBROKERED_RDP_LOGGED_OFF = 9045;
        public const long ERROR_CTX_ICA_SET_SESSION_RESOLUTION_INFO = 9090;
        public const long ERROR_CTX_ICA_SET_MONITOR_LAYOUT_INFO = 9091;
        public const long ERROR_CTX_ICA_SET_THINWIRE_SETTINGS = 9092;
        public const long ERROR_CTX_ICA_SET_MAX_COLOR_DEPTH = 9093;
        public const long ERROR_CTX_ICA_STACK_SEND_KEEPALIVE_PDU = 9094;
        public const long ERROR_CTX_MSI_PORT_POLICY_CONTAINS_DUPLICATE_PORTS = 9096;
    }
}
