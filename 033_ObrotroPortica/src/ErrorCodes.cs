using Obrotro.Portica.EventLogger;

namespace Obrotro.Portica
{
    /// <summary>
    /// Status codes of the Pica calls and of the Win32 registry calls.
    /// </summary>
    static class Errors
    {
        public const uint PICA_SUCCESS = 0;
        public const int SUCCESS = 0;
    }

    /// <summary>
    /// Win32 error codes the service checks for.
    /// </summary>
    static class Win32Errors
    {
        public const int RPC_S_INVALID_BINDING = 1702;
    }
}

namespace Obrotro.Portica.Shared
{
    /// <summary>
    /// Event log message ids of the session logic.
    /// </summary>
    static class EventLogMessageIds
    {
        public const long PORTICA_SESSION_ENCRYPTLVL_TOO_LOW = Win32EventLoggerConstants.ERROR_CTX_ENCRYPTION_LEVEL_TOO_LOW;
        public const long PORTICA_CONSOLE_LICENSE_CHECK_ERROR = Win32EventLoggerConstants.ERROR_CTX_LICENSE_REQUEST_REJECTED;
        public const long PORTICA_SHELL_LAUNCH_FAILURE = Win32EventLoggerConstants.ERROR_CTX_COULD_NOT_START_SHELL;
        public const long PORTICA_FORCE_LOGOFF = Win32EventLoggerConstants.ERROR_CTX_DISCON_TIMER_EXPIRED;
    }
}
