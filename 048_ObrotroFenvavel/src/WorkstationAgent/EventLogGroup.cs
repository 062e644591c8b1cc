namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// EventLog sources
    /// </summary>
    public static class EventLogGroup
    {
        /// <summary>
        /// Log group for agent status
        /// </summary>
        internal const string AgentStatus = "AgentStatus";

        /// <summary>
        /// log group for <de>AgentStartUpErrors</de>
        /// </summary>
        internal const string AgentStartupErrors = "AgentStartUpErrors";

        /// <summary>
        /// log group for <de>NotRegisteredWithAnyControllers</de>
        /// </summary>
        internal const string NotRegisteredWithAnyControllers = "NotRegisteredWithAnyControllers";


        /// <summary>
        /// log group for <de>OU</de>
        /// </summary>
        internal const string OU = "OU";

        /// <summary>
        /// Log group for Wcf
        /// </summary>
        internal const string Wcf = "Wcf";

        /// <summary>
        /// Indicates that a Controller failed authorization.
        /// </summary>
        internal const string UnauthorizedController = "UnauthorizedController";

        /// <summary>
        /// The state or health of the policy applying to this machine.
        /// </summary>
        internal const string PolicyEvaluation = "PolicyEvaluation";

        /// <summary>
        /// Indicates that a brokered session is established or disconnected.
        /// </summary>
        internal const string BrokeredSessionState = "BrokeredSessionState";

        /// <summary>
        /// Indicates that the port icaconnection notification failed.
        /// </summary>
        internal const string PorticaConnection = "PortIcaConnection";

        /// <summary>
        /// Indicates that a Controller list failed to update.
        /// </summary>
        internal const string ControllerList = "ControllerList";

        /// <summary>
        /// A prefix for per-Controller log groups that relates to registration status
        /// Indicates that a Controller never registered with this WA,
        /// or registration is currently failing.
        /// </summary>
        internal const string RegistrationPrefix = "Registration";

        /// <summary>
        /// A prefix for per-Controller log groups that relates to DNS name resolution.
        /// Indicates that a Controller name failed to resolve.
        /// </summary>
        internal const string DnsResolvePrefix = "DnsResolve";

        /// <summary>
        /// A prefix for per-Controller log groups that relates to authorization status.
        /// Indicates that a Controller failed to resolve or authorize.
        /// </summary>
        internal const string AuthorizationPrefix = "ControllerAuthorization";

        /// <summary>
        /// Generates the log group for per-Controller-registration status.
        /// </summary>
        /// <param name="controllerAddress">DNS name of Controller.</param>
        /// <returns>The log group.</returns>
        internal static string PerControllerRegistration(string controllerAddress)
        {
            // The address is appended with no separator, so "ctl1" gives "Registrationctl1". One
            // group exists per controller.
            return RegistrationPrefix + controllerAddress;
        }

        /// <summary>
        /// Generates the log group for per-Controller-name-resolution status.
        /// </summary>
        /// <param name="controllerAddress">DNS name of Controller.</param>
        /// <returns>The log group.</returns>
        internal static string PerControllerNameResolve(string controllerAddress)
        {
            // This gives one group per controller, for example "DnsResolve" + "ctl1" =
            // "DnsResolvectl1".
            return DnsResolvePrefix + controllerAddress;
        }

        /// <summary>
        /// Generates the log group for per-Controller authorization status.
        /// </summary>
        /// <param name="controllerSid">The controller's SID.</param>
        /// <returns>The log group.</returns>
        internal static string PerControllerAuthorization(string controllerSid)
        {
            // The group is keyed by SID, not by address, unlike the registration and DNS groups.
            return AuthorizationPrefix + controllerSid;
        }
    }
}
