namespace Obrotro.Fenvavel.DorraZo
{
    using System;

    /// <summary>
    /// Values of items stored in the Obrotro registry
    /// </summary>
    public static class RegistryNames
    {
        /// <summary>
        /// Root key for the ControllerAgent
        /// </summary>
        public const string FenvavelControllerRegistryRoot = @"Software\Obrotro\DesktopServer";

        /// <summary>
        /// Root key for Desktop Server policy settings.
        /// </summary>
        public const string FenvavelControllerPolicyRegistryRoot = @"Software\Policies\Obrotro\DesktopServer";

        /// <summary>
        /// Root key for WorkstationAgent
        /// </summary>
        public const string WorkstationAgentRegistryRoot = @"Software\Obrotro\VirtualDesktopAgent";

        /// <summary>
        /// Root key for VDA policy settings.
        /// </summary>
        public const string WorkstationAgentPolicyRegistryRoot = @"Software\Policies\Obrotro\VirtualDesktopAgent";

        /// <summary>
        /// Root key for Pool Management settings.
        /// </summary>
        public const string PoolManagementRegistryRoot = @"Software\Obrotro\PoolManagement";

        /// <summary>
        /// Policy input values. This subkey is added whenever the VDA state is HandlingPolicyEvaluate,
        /// and initialized as empty. Policy related scheduled task will update the subkey with values
        /// such as OU, Desktop Machine Name, Controller Machine Name. This subkey will contain 
        /// values read from Policy registry key. 
        /// </summary>
        public const string MachineFilterPolicyInputValues = @"Policy\Machine\PolicyInputValues";

        /// <summary>
        /// Location of Client Side Extension Dll to run in user policy context.
        /// </summary>
        public const string CSELocation = @"Software\Obrotro\GroupPolicy\CseClientDllName";

        /// <summary>
        /// Denotes the RDS service agent state.
        /// </summary>
        public const string State = "State";

        //
        // These are miscellaneous registry values 
        //

        /// <summary>
        /// Various event-related controls for logging such as suppressing duplicate entries and deleting stale
        /// logged-data.
        /// </summary>
        public const string EventLogControl = "EventLogControl";

        /// <summary>
        /// Retry throttling info specific to service startup.
        /// </summary>
        public const string ServiceStartUp = "ServiceStartUp";

        // 
        // These are the subkeys under EventLogControl
        //
        public const string WorkerNameResolution = "WorkstationNameResolution";
        /// <summary>
        /// Names under EventLogControl are read as stored text, so renaming a constant is safe but
        /// changing its string breaks lookup of values already written.
        /// </summary>
        public const string WorkerSettings = "WorkstationSettings";
        /// <summary>
        /// Kept apart from WorkerSettings so the settings generation step can be throttled on its
        /// own.
        /// </summary>
        public const string WorkerSettingsGeneration = "WorkstationSettingsGeneration";
        /// <summary>
        /// The stored string ends in "Error" while the constant name does not; lookups use the
        /// string.
        /// </summary>
        public const string WorkerCommunication = "WorkstationCommunicationError";
        public const string WorkerAuthorization = "WorkstationAuthorization";
        /// <summary>
        /// Throttle category for failures while obtaining the list of controllers to register with.
        /// </summary>
        public const string ObtainingControllerList = "ObtainingControllerList";
        /// <summary>
        /// Parent subkey for the Registration throttle values declared below.
        /// </summary>
        public const string Registration = "Registration";
        /// <summary>
        /// The stored string says DNS; code refers to it by the constant name.
        /// </summary>
        public const string ControllerNameResolution = "ControllerDNSResolution";
        /// <summary>
        /// The stored string names an unauthorized controller, not an authorization step.
        /// </summary>
        public const string ControllerAuthorization = "UnauthorizedController";
        public const string BrokeredSession = "BrokeredSessionState";
        /// <summary>
        /// Stored as "PortIcaConnection", with a capital I; registry lookups use exactly this
        /// casing.
        /// </summary>
        public const string PorticaConnection = "PortIcaConnection";

        // 
        // These are the subkeys under EventLogControl/Registration
        //
        public const string AddressNotFound = "AddressNotFound";
        /// <summary>
        /// Registration throttle category for rejected credentials.
        /// </summary>
        public const string InvalidCredential = "InvalidCredential";
        public const string ServerCommunicationError = "ServerCommunicationError";
        public const string GenericError = "GenericError";
        public const string SlowRegistration = "SlowRegistration";
        /// <summary>
        /// Constant name and stored string differ; the value "HostingServerBasedProblem" is what is
        /// read and written.
        /// </summary>
        public const string HostingServerAddressThrottling = "HostingServerBasedProblem";


        //
        // These are the subkeys under ServiceStartUp
        //
        public const string WcfBaseUrl = "WcfBaseAddress";
        /// <summary>
        /// Startup setting; only its name is given here, so its units and range are set by whoever
        /// reads it.
        /// </summary>
        public const string MaxWorkers = "MaxWorkers";
        /// <summary>
        /// Name carries the unit: heartbeat period in milliseconds.
        /// </summary>
        public const string HeartbeatPeriodMS = "HeartbeatPeriodMS";
        /// <summary>
        /// Name carries the unit: retry delay in seconds.
        /// </summary>
        public const string StartUpRetryDelaySec = "StartUpRetryDelaySec";
        /// <summary>
        /// Name carries the unit: seconds, an upper bound on the added retry delay.
        /// </summary>
        public const string MaxStartUpRetryDelayDeltaSec = "MaxStartUpRetryDelayDeltaSec";
        /// <summary>
        /// Name carries the unit: seconds spent retrying registration.
        /// </summary>
        public const string MaxRegistrationRetryPeriodSec = "MaxRegistrationRetryPeriodSec";
        public const string PrepareSessionConnectionTimeoutSec = "PrepareSessionConnectionTimeoutSec";
        /// <summary>
        /// Stored as "FarmGUID" in upper case; the constant name is mixed case.
        /// </summary>
        public const string FarmGuid = "FarmGUID";
        public const string AllowWorkerId = "AllowWorkerId";
        public const string UseIPAddressFromWcf = "UseIPAddressFromWCF";
        /// <summary>
        /// Name carries the unit: milliseconds between farm settings refreshes.
        /// </summary>
        public const string FarmSettingsRefreshPeriodMS = "FarmSettingsRefreshPeriodMS";
        public const string WorkerAgentDebugStartupDelayMS = "WorkerAgentDebugStartupDelayMS";
        /// <summary>
        /// Stored string is "ListOfDDCs", which differs from the constant name.
        /// </summary>
        public const string ListOfControllers = "ListOfDDCs";
        /// <summary>
        /// Stored string is "ListOfSIDs".
        /// </summary>
        public const string ListOfSids = "ListOfSIDs";
        public const string ControllerRegistrarPort = "ControllerRegistrarPort";
        /// <summary>
        /// Stored string is a setting name; the pattern format is defined by its reader.
        /// </summary>
        public const string RegistrarEndpointPattern = "RegistrarEndpointPattern";
        /// <summary>
        /// Stored string "SupportFarmWithoutOU" differs from the constant name.
        /// </summary>
        public const string SupportNonActiveDirectoryEnvironment = "SupportFarmWithoutOU";
        /// <summary>
        /// Stored string is abbreviated to "ResyncTimeOnFailedRegister".
        /// </summary>
        public const string ResynchroniseTimeOnFailedRegister = "ResyncTimeOnFailedRegister";

        /// <summary>
        /// registry key name in the HKLM node which contains the desktop ID (or worker ID).
        /// </summary>
        public const string DesktopId = "DesktopId";

        /// <summary>
        /// Name of licensed product.
        /// </summary>
        public const string ProductLicenseName = "ProductLicenseName";

        /// <summary>
        /// Name of licensed VDA edition.
        /// </summary>
        public const string ProductEdition = "ProductEdition";

        /// <summary>
        /// The license user/device mode.
        /// </summary>
        public const string LicensingModel = "LicensingModel";

        /// <summary>
        /// The date on which the licensing grace period expires.
        /// </summary>
        public const string LicenseBurnInDate = "LicenseBurnInDate";

        /// <summary>
        /// Boolean value that represents whether or not the VDA has a valid license 
        /// </summary>
        public const string HasValidLicense = "HasValidLicense";

        /// <summary>
        /// Name of the licensing server.
        /// </summary>
        public const string LicenseServerName = "LicenseServerName";

        /// <summary>
        /// Port used to connect to the licensing server.
        /// </summary>
        public const string LicenseServerPort = "LicenseServerPort";

        /// <summary>
        /// Name of the desktop group this VDA belongs to.
        /// </summary>
        public const string DesktopGroupName = "DesktopGroupName";

        /// <summary>
        /// Id of the desktop group this VDA belongs to.
        /// </summary>
        public const string DesktopGroupId = "DesktopGroupId";

        /// <summary>
        /// Name of the farm this VDA belongs to.
        /// </summary>
        public const string FarmName = "FarmName";

        /// <summary>
        /// Id of the farm this VDA belongs to.
        /// </summary>
        public const string FarmId = "FarmId";

        /// <summary>
        /// The connection protocol.
        /// </summary>
        public const string Protocol = "Protocol";

        /// <summary>
        /// The client name of the licensing request.
        /// </summary>
        public const string LicenseClientName = "ClientName";

        /// <summary>
        /// The client hardware ID of the licensing request.
        /// </summary>
        public const string LicenseClientHardwareID = "ClientHardwareID";

        /// <summary>
        /// The client address of the licensing request.
        /// </summary>
        public const string LicenseClientAddress = "ClientAddress";

        /// <summary> 
        /// Whether to suppress duplicate log entries for events. On a fail-back event, the summary is flushed out. 
        /// </summary>
        public const string SuppressRepeatedMessage = "SuppressRepeatedMessage";


        /// <summary> 
        /// Supress message if there are more than suppressThreshold consecutive events. 
        /// </summary>
        public const string SuppressThresholdCount = "SuppressThresholdCount";

        /// <summary> 
        /// Time period in minutes over which the events are summarized. 
        /// </summary>
        public const string ThresholdWindowDurationMinutes = "ThresholdWindowDurationMinutes";

        /// <summary> 
        /// Time period in minutes that must elapse before the event time object is removed. Only events of duration greater than this is 
        /// removed once the period expires. For example, if this period is one day, an event that repeats once every other day will not be removed. 
        /// </summary>
        public const string RemoveSuppressQuietDurationMinutes = "UnsuppressQuietDurationMinutes";

        /// <summary>
        /// Throttling setting with the same name in code and registry.
        /// </summary>
        public const string MachineSampleSize = "MachineSampleSize";

        /// <summary> 
        /// Time period in minutes between which informational messages appear on suppressed events. 
        /// For example, a summary of number of occurrences of suppressed events is updated in registry at this interval. 
        /// </summary>
        public const string SuppressionSummaryIntervalMinutes = "SuppressionSummaryIntervalMinutes";

        /// <summary>
        /// No unit appears in the name; the other interval settings here use minutes.
        /// </summary>
        public const string StaleSuppressionDataCheckInterval = "StaleSuppressionDataCheckInterval";

        /// <summary>
        /// A flag indicating whether the VDA should support Multiple Forest environment.
        /// </summary>
        public const string SupportMultipleForestEnvironment = "SupportMultipleForest";

        /// <summary>
        /// A flag indicating if the VDA should participate in the background policy evaluation.
        /// </summary>
        public const string BackgroundPolicyEval = "BackgroundPolicyEval";

        /// <summary>
        /// Key for machine policy related data.
        /// </summary>
        public const string Machine = "Machine";

        /// <summary>
        /// Key under which indicates whether evaluation of policies is done.
        /// </summary>
        public const string Policy = "Policy";

        /// <summary>
        /// Stores the Policy cache file name currently in use by CDA.
        /// </summary>
        public const string CurrentSettingsVersion = "CurrentSettingsVersion";

        /// <summary>
        /// Stores the FQDN of the controller the VDA is registered with.
        /// </summary>
        public const string RegisteredDdcFqdn = "RegisteredDdcFqdn";

        /// <summary>
        /// File in which the policy's machine rules are stored.
        /// </summary>
        public const string MachinePolicyRulesFile = "MachinePolicyRulesFile";

        /// <summary>
        /// File in which the policy's user rules are stored.
        /// </summary>
        public const string UserPolicyRulesFile = "UserPolicyRulesFile";

        /// <summary>
        /// Sub-key for policy filter related data. 
        /// </summary>
        public const string PolicyFilters = "PolicyInputValues";

        /// <summary>
        /// Sub-key for policy session filter related data. 
        /// </summary>
        public const string PolicySessionFilters = "Session";

        /// <summary>
        /// Sub-key for policy-related data. 
        /// </summary>
        public const string PolicyMachine = @"Policy\Machine";

        /// <summary>
        /// Key for OU under which the desktop (VDI Worker) account exists. This is the name LDAP/DN notation.
        /// </summary>
        public const string DesktopOU = "DesktopOU";

        /// <summary>
        /// Key for Client Name
        /// </summary>
        public const string ClientName = "ClientName";

        /// <summary>
        /// Key for Client IP
        /// </summary>
        public const string ClientIP = "ClientIP";

        /// <summary>
        /// ID of Machine under which the worker exists.
        /// </summary>
        public const string DesktopTypeUuid = "DesktopTypeUUID";

        /// <summary>
        /// Denotes the type of the Desktop declared in policy/site settings
        /// </summary>
        public const string DesktopKind = "DesktopKind";

        /// <summary>
        /// Tags associated with the desktop.
        /// </summary>
        public const string DesktopTags = "DesktopTags";

        /// <summary>
        /// Policy session filtering information.
        /// </summary>
        public const string SessionContext = "SessionContext";

        //This specifies the DesktopOU policy registry
        public const string DesktopOuTimerInterval = "DesktopOuTimerInterval";

        /// <summary>
        /// The AG farm (from policy) to which the worker wants to be registered.
        /// </summary>
        public const string AgFarm = "AGFarm";

        /// <summary>
        /// The AG tags (from policy) to which the worker wants to be registered.
        /// </summary>
        public const string AgTags = "AGTags";

        /// <summary>
        /// Indicates if a worker should use the brokered Access Gateway for the session.
        /// This flag is kept separately from the applied AG for the session because
        /// a value of null of must be interpreted as "do not change the current behaviour"
        /// </summary>
        public const string AgInUse = "AGinUse";

        /// <summary>
        /// Indicates wether WanScalers are presente.
        /// </summary>
        public const string WanScalersPresent = "WanScalersPresent";

        /// <summary>
        /// Name of the desktop catalog this VDA is assigned to.
        /// </summary>
        public const string DesktopCatalogName = "DesktopCatalogName";

        /// <summary>
        /// Id of the desktop catalog this VDA is assigned to.
        /// </summary>
        public const string DesktopCatalogId = "DesktopCatalogId";

        // ICA Stack
        // The below are used for supporting the multiple stack on the worker for HDX connections.

        /// <summary>
        /// Key considered for the support of the multiple Stack on the worker agent.
        /// </summary>
        public const string ProtocolsKey = "Protocols";

        /// <summary>
        /// Sub key considered for the support of the multiple stack on the worker agent.
        /// </summary>
        public const string ProtocolsInUse = "ProtocolsInUse";

        /// <summary>
        /// Key considered for the support of the multiple stacks on the worker agent.
        /// </summary>
        public const string ProtocolsAssemblyFile = "AssemblyFile";

        /// <summary>
        /// Key to store the configuration state of High Availability Mode on the VDA. This has nothing to do with the value of the attribute
        /// HighAvailabilityMode in the HighAvailabilityRegistrationData class.
        /// </summary>
        public const string HighAvailability = "HighAvailability";

        /// <summary>
        /// Key to store state of the machine when it is in a High Availability Mode:
        /// The time(in string format) after which the Vda should try to get out of its High Availability mode
        /// </summary>
        public const string HaRegistrarTimeout = "HaRegistrarTimeout";

        /// <summary>
        /// Key to store the path of the dll which handles a high availability environment for a machine
        /// </summary>
        public const string VdaEnvironmentDll = "VdaEnvironmentDll";

        /// <summary>
        /// Key to store HighAvailable Mode End Time
        /// </summary>
        public const string HaModeTimeEnd = "HaModeTimeEnd";

        /// <summary>
        /// Key to store ComputerName that was recorded on the Vda's machine account as we went into the High Availability mode.
        /// </summary>
        public const string HaModeComputerName = "HaModeComputerName";

        /// <summary>
        /// The current state of High Availability mode ON THE CONTROLLER. This is NOT the state of the Vda.
        /// </summary>
        public const string HighAvailabilityPeriod = "HighAvailabilityPeriod";

        /// <summary>
        /// Key to store the state of HDX listeining. 
        /// </summary>
        public const string HdxListeningStateRegistryKeyName = "IsHdxEnabled";

        /// <summary>
        /// Key to store the state of RemoteFx in the regstry/
        /// </summary>
        public const string RemoteFxRegistryKeyName = "RemoteFxEnable";

    }
}
