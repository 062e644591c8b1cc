/*
 * Holds the string keys that name workstation and session values, plus one helper that builds
 * per-session keys. Workstation keys are full dotted paths rooted at Workstation, and many come in
 * pairs: a bare element name and the same name under Workstation.StateValues. Session keys are
 * relative names such as State or Client.Address, and they become full keys only through
 * SessionProperty, which places them under Session and a session id.
 */
using System;
using System.Globalization;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// List of key names that are used in Worker
    /// </summary>
    public static class KeyName
    {
        public const string Workstation = "Workstation";
        public const string WorkstationState = "Workstation.State";
        /// <summary>
        /// Reason and Message nest under this key's path by adding a dot and a segment.
        /// </summary>
        public const string PorticaError = "Workstation.PortIcaError";
        public const string PorticaErrorReason = "Workstation.PortIcaError.Reason";
        public const string PorticaErrorMessage = "Workstation.PortIcaError.Message";

        /// <summary>
        /// Begin: WorkstationStateValue attributes
        /// </summary>
        public const string WorkstationStateValuesElement = "StateValues";
        /// <summary>
        /// Each element name here is the last segment of a full key further down, e.g.
        /// DesktopIdElement "DesktopId" pairs with DesktopId "Workstation.StateValues.DesktopId".
        /// </summary>
        public const string DesktopIdElement = "DesktopId";
        public const string ProductLicenseNameElement = "ProductLicenseName";
        public const string ProductEditionElement = "ProductEdition";
        public const string LicensingModelElement = "LicensingModel";
        public const string LicenseBurnInDateElement = "LicenseBurnInDate";
        public const string HasValidLicenseElement = "HasValidLicense";
        public const string LicenseServerNameElement = "LicenseServerName";
        public const string LicenseServerPortElement = "LicenseServerPort";
        /// <summary>
        /// GroupNameElement and GroupIdElement have the same values as DesktopGroupNameElement and
        /// DesktopGroupIdElement, so either constant of a pair produces the same key.
        /// </summary>
        public const string GroupNameElement = "DesktopGroup";
        public const string FarmNameElement = "FarmName";
        public const string GroupIdElement = "DesktopGroupId";
        public const string FarmIdElement = "FarmId";
        public const string ProtocolElement = "Protocol";
        /// <summary>
        /// Full keys: each is WorkstationStateValues, a dot and the matching element name, so
        /// changing an element name means changing its full key too.
        /// </summary>
        public const string WorkstationStateValues = "Workstation.StateValues";
        public const string DesktopId = "Workstation.StateValues.DesktopId";
        public const string ProductLicenseName = "Workstation.StateValues.ProductLicenseName";
        public const string ProductEdition = "Workstation.StateValues.ProductEdition";
        public const string LicensingModel = "Workstation.StateValues.LicensingModel";
        public const string LicenseBurnInDate = "Workstation.StateValues.LicenseBurnInDate";
        public const string HasValidLicense = "Workstation.StateValues.HasValidLicense";
        public const string LicenseServerName = "Workstation.StateValues.LicenseServerName";
        public const string LicenseServerPort = "Workstation.StateValues.LicenseServerPort";
        /// <summary>
        /// This ends in DesktopGroup, not DesktopGroupName, matching GroupNameElement; only the
        /// string value reaches the key, not the constant's name.
        /// </summary>
        public const string DesktopGroupName = "Workstation.StateValues.DesktopGroup";
        public const string FarmName = "Workstation.StateValues.FarmName";
        public const string DesktopGroupId = "Workstation.StateValues.DesktopGroupId";
        public const string FarmId = "Workstation.StateValues.FarmId";
        public const string Protocol = "Workstation.StateValues.Protocol";
        /// <summary>
        /// End: WorkstationStateValue attributes
        /// </summary>
        public const string Session = "Session";
        /// <summary>
        /// These are relative session property names and carry no Session root or id; pass them to
        /// SessionProperty to get a full key.
        /// </summary>
        public const string SessionState = "State";
        public const string SessionName = "Name";
        public const string SessionUserSid = "UserSid";
        public const string SessionDeviceId = "DeviceID";
        public const string SessionImpersonationToken = "ImpersonationID";
        public const string SessionLogOnTime = "LogonTime";
        /// <summary>
        /// Begin: Attributes for DateSvc to Worker cache synchronization
        /// </summary>
        public const string DesktopTypeUuidElement = "DesktopTypeUUID";
        public const string DesktopKindElement = "DesktopKind";
        public const string DesktopTagsElement = "DesktopTags";
        public const string DesktopOUElement = "DesktopOU";
        public const string DesktopGroupNameElement = "DesktopGroup";
        public const string DesktopGroupIdElement = "DesktopGroupId";
        public const string DesktopCatalogNameElement = "DesktopCatalogName";
        public const string DesktopCatalogIdElement = "DesktopCatalogId";
        /// <summary>
        /// DesktopGroup and DesktopGroupId get no second full form in this block, because
        /// DesktopGroupName and DesktopGroupId above already hold those exact paths.
        /// </summary>
        public const string DesktopTypeUuid = "Workstation.StateValues.DesktopTypeUUID";
        public const string DesktopKind = "Workstation.StateValues.DesktopKind";
        public const string DesktopTags = "Workstation.StateValues.DesktopTags";
        public const string DesktopOU = "Workstation.StateValues.DesktopOU";
        public const string DesktopCatalogName = "Workstation.StateValues.DesktopCatalogName";
        public const string DesktopCatalogId = "Workstation.StateValues.DesktopCatalogId";
        /// <summary>
        /// End: Attributes for DateSvc to Worker cache synchronization
        /// </summary>
        public const string SessionBrokering = "Brokering";
        /// <summary>
        /// Brokering sub-keys are dotted paths under Brokering, so SessionProperty("7",
        /// SessionBrokeredUser) gives "Session.7.Brokering.User".
        /// </summary>
        public const string SessionPublishedEntity = "Brokering.PublishedEntity";
        public const string SessionBrokeredDomainName = "Brokering.Domain";
        public const string SessionBrokeredUser = "Brokering.User";
        public const string SessionBrokeredUserSid = "Brokering.UserSid";
        public const string SessionBrokeringRef = "Brokering.ControllerSessionID";
        /// <summary>
        /// "ClientID" sits beside Client at the session level, not under it as the Client.* keys
        /// do.
        /// </summary>
        public const string SessionClientId = "ClientID";
        public const string SessionClient = "Client";
        public const string SessionClientAddress = "Client.Address";
        public const string SessionClientName = "Client.Name";
        public const string SessionClientHardwareId = "Client.HardwareId";
        public const string SessionClientVersion = "Client.Version";
        public const string SessionClientClientBuildNumber = "Client.ClientBuildNumber";
        public const string SessionDisplay = "Display";
        public const string SessionDisplayHorizontalResolution = "Display.HorizontalResolution";
        public const string SessionDisplayVerticalResolution = "Display.VerticalResolution";
        public const string SessionConnection = "Connection";
        public const string SessionConnectionProtocol = "Connection.Protocol";
        public const string SessionConnectionEncryptionLevel = "Connection.EncryptionLevel";
        public const string SessionApplications = "Applications";
        /// <summary>
        /// "Instances" carries no Applications prefix, so it has to be joined onto
        /// SessionApplications before use as a full relative name.
        /// </summary>
        public const string SessionApplicationsInstances = "Instances";
        /// <summary>
        /// Both session condition keys below start with this text, so a prefix test on a relative
        /// session name separates them from other properties.
        /// </summary>
        public const string ConditionPrefix = "Condition.";
        /// <summary>
        /// Begin: Condition namespace variables 
        /// </summary>
        public const string WorkstationConditionCPU = "Workstation.Condition.CPU";
        public const string SessionConditionICALatency = "Condition.ICALatency";
        public const string SessionConditionUPMLogonTime = "Condition.UPMLogonTime";
        /// <summary>
        /// End: Condition namespace variables
        /// </summary>
        public const string ConnectedViaIP = "ConnectedViaIP";

        /// <summary>
        /// Joins Session, the session id and a relative property name with dots, e.g. ("7",
        /// SessionState) gives "Session.7.State" and ("7", SessionClientAddress) gives
        /// "Session.7.Client.Address".
        /// </summary>
        public static string SessionProperty(string sessionId, string propertyName)
        {
            // The invariant culture keeps the output the same under any thread culture; a null id
            // or name formats as an empty string, so a null id gives "Session..State".
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Session, sessionId, propertyName);
        }
    }
}
