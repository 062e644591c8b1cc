/*
 * Holds the names of registry keys and values as compile-time constants, so that code reading or
 * writing settings refers to one shared spelling instead of repeating literals. The constants fall
 * into root key paths, a protocols subkey and value names for state, event log control, worker
 * settings, licensing and message suppression. Because they are const, each value is copied into
 * every assembly that uses it, so changing one needs those callers rebuilt.
 */
namespace Obrotro.Fenvavel.DorraZo
{
    public static class RegistryNames
    {
        /// <summary>
        /// The verbatim @ strings keep the backslashes literal, so each root is a multi-level
        /// subkey path relative to a hive that callers choose.
        /// </summary>
        public const string FenvavelControllerRegistryRoot = @"Software\Obrotro\DesktopServer";
        /// <summary>
        /// Each policy root repeats its matching root with Policies inserted after Software, giving
        /// a parallel key tree for the same product area.
        /// </summary>
        public const string FenvavelControllerPolicyRegistryRoot = @"Software\Policies\Obrotro\DesktopServer";
        public const string WorkstationAgentRegistryRoot = @"Software\Obrotro\VirtualDesktopAgent";
        public const string WorkstationAgentPolicyRegistryRoot = @"Software\Policies\Obrotro\VirtualDesktopAgent";
        public const string PoolManagementRegistryRoot = @"Software\Obrotro\PoolManagement";

        /// <summary>
        /// Has no backslash, so it is a single subkey name meant to be joined to one of the roots.
        /// </summary>
        public const string ProtocolsKey = @"Protocols";

        // Registry State
        public const string State = @"State"; // Returns a string name for the Registry State
        // EventLogControl
        public const string EventLogControl = @"EventLogControl";
        /// <summary>
        /// From here to the end, several constant names differ from the stored names, for example
        /// WorkerNameResolution maps to WorkstationNameResolution, so search by the string value
        /// when matching entries already in the registry.
        /// </summary>
        public const string ServiceStartUp = @"ServiceStartUp";
        public const string WorkerNameResolution = @"WorkstationNameResolution";
        public const string WorkerSettings = @"WorkstationSettings";
        public const string WorkerSettingsGeneration = @"WorkstationSettingsGeneration";
        public const string WorkerCommunication = @"WorkstationCommunicationError";
        public const string WorkerAuthorization = @"WorkstationAuthorization";
        public const string ObtainingControllerList = @"ObtainingControllerList";
        public const string Registration = @"Registration";
        /// <summary>
        /// The stored names here, ControllerDNSResolution and UnauthorizedController, do not follow
        /// the constant names.
        /// </summary>
        public const string ControllerNameResolution = @"ControllerDNSResolution";
        public const string ControllerAuthorization = @"UnauthorizedController";
        public const string BrokeredSession = @"BrokeredSessionState";
        public const string PorticaConnection = @"PortIcaConnection";

        /// <summary>
        /// Short names in this group are plain value names with no prefix, so a caller must pick
        /// the right key to keep them apart.
        /// </summary>
        public const string AddressNotFound = @"AddressNotFound";
        public const string InvalidCredential = @"InvalidCredential";
        public const string ServerCommunicationError = @"ServerCommunicationError";
        public const string GenericError = @"GenericError";
        public const string SlowRegistration = @"SlowRegistration";
        /// <summary>
        /// The stored name is HostingServerBasedProblem, not the constant name.
        /// </summary>
        public const string HostingServerAddressThrottling = @"HostingServerBasedProblem";


        //generic worker settings
        public const string WcfBaseUrl = @"WcfBaseAddress";

        public const string MaxWorkers = @"MaxWorkers";

        /// <summary>
        /// Suffixes such as MS, Sec and Minutes belong to the stored value names themselves.
        /// </summary>
        public const string HeartbeatPeriodMS = @"HeartbeatPeriodMS";
        public const string StartUpRetryDelaySec = @"StartUpRetryDelaySec";
        public const string MaxStartUpRetryDelayDeltaSec = @"MaxStartUpRetryDelayDeltaSec";
        public const string MaxRegistrationRetryPeriodSec = @"MaxRegistrationRetryPeriodSec";
        public const string PrepareSessionConnectionTimeoutSec = @"PrepareSessionConnectionTimeoutSec";
        /// <summary>
        /// Stored as FarmGUID; registry value names are not case-sensitive, so the casing does not
        /// affect lookup.
        /// </summary>
        public const string FarmGuid = @"FarmGUID";
        public const string AllowWorkerId = @"AllowWorkerId";
        public const string UseIPAddressFromWcf = @"UseIPAddressFromWCF";
        public const string FarmSettingsRefreshPeriodMS = @"FarmSettingsRefreshPeriodMS";
        public const string WorkerAgentDebugStartupDelayMS = @"WorkerAgentDebugStartupDelayMS";
        /// <summary>
        /// The stored names ListOfDDCs and ListOfSIDs differ from the constant names.
        /// </summary>
        public const string ListOfControllers = @"ListOfDDCs";
        public const string ListOfSids = @"ListOfSIDs";
        public const string RegistrarEndpointPattern = @"RegistrarEndpointPattern";
        public const string SupportNonActiveDirectoryEnvironment = @"SupportFarmWithoutOU";
        public const string ResynchroniseTimeOnFailedRegister = @"ResyncTimeOnFailedRegister";

        public const string DesktopId = @"DesktopId";
        public const string ProductLicenseName = @"ProductLicenseName";
        public const string ProductEdition = @"ProductEdition";
        public const string LicensingModel = @"LicensingModel";
        public const string LicenseBurnInDate = @"LicenseBurnInDate";
        public const string HasValidLicense = @"HasValidLicense";
        public const string LicenseServerName = @"LicenseServerName";
        public const string LicenseServerPort = @"LicenseServerPort";
        public const string DesktopGroupName = @"DesktopGroupName";
        public const string DesktopGroupId = @"DesktopGroupId";
        public const string FarmName = @"FarmName";
        public const string FarmId = @"FarmId";
        public const string Protocol = @"Protocol";

        // Generic suppression settings
        public const string SuppressRepeatedMessage = @"SuppressRepeatedMessage";
        public const string SuppressThresholdCount = @"SuppressThresholdCount";
        public const string ThresholdWindowDurationMinutes = @"ThresholdWindowDurationMinutes";

        /// <summary>
        /// The constant uses Remove while the stored name begins with Unsuppress.
        /// </summary>
        public const string RemoveSuppressQuietDurationMinutes = @"UnsuppressQuietDurationMinutes";
        public const string MachineSampleSize = @"MachineSampleSize";
        public const string SuppressionSummaryIntervalMinutes = @"SuppressionSummaryIntervalMinutes";
        public const string StaleSuppressionDataCheckInterval = @"StaleSuppressionDataCheckInterval";

        public const string SupportMultipleForestEnvironment = @"SupportMultipleForest";

        public const string ProtocolsInUse = @"ProtocolsInUse";
        /// <summary>
        /// Stored simply as AssemblyFile, a generic name that is only meaningful under the
        /// protocols key.
        /// </summary>
        public const string ProtocolsAssemblyFile = @"AssemblyFile";
    }
}
