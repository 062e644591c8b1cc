/*
 * Declares the workstation agent's shared state contract and the enums that go with it.
 * ProtocolStackState and ProtocolSessionState give names to stack and session conditions, and
 * stackOperations names operations on a stack. IWorkerStateCache is a disposable interface. It
 * exposes configuration values, handles to collaborating components, and a key-based data store
 * with change listeners. It also holds per-session policy XML, high-availability mode values and
 * controller lists. Components that receive this interface share one object, so values set through
 * its setters are seen by every holder of that instance.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel.Description;
using System.Xml;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.DorraZo.EventLogManagement;
#endregion

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Conditions a protocol stack can be reported in; Unknown is the first member and so is the
    /// default value of the enum.
    /// </summary>
    public enum ProtocolStackState
    {
        Unknown,
        Unavailable,
        Listening,
        NotListening
    }

    /// <summary>
    /// Session conditions; Unknown here is not the default, because PreparingNewSession is declared
    /// first and takes the value zero.
    /// </summary>
    public enum ProtocolSessionState
    {
        PreparingNewSession,
        Connected,
        Active,
        Disconnected,
        Reconnecting,
        ConsoleLoggedIn,
        Unknown,
        Available
    }

    /// <summary>
    /// Has a single member, so a value of this type can currently name only session deletion.
    /// </summary>
    public enum stackOperations
    {
        DeleteSession
    }

    /// <summary>
    /// Implementers own disposable resources, so the holder of the cache must dispose it when the
    /// agent stops.
    /// </summary>
    public interface IWorkerStateCache : IDisposable
    {
        string OrganizationalUnitGuid { get; }
        int StartupRetryDelayInSeconds { get; }
        int MaxStartupRetryDelayDeltaInSeconds { get; }
        int MaxRegistrationRetryPeriodInSeconds { get; }
        int DesktopOUTimerInterval { get; }
        ReadOnlyCollection<string> GetInstalledProtocols { get; }
        string GetProtocolAssemblyFile(string protocolName);
        string MachinePolicyRulesFilePath { get; }
        string UserPolicyRulesFilePath { get; }
        /// <summary>
        /// Nullable, so callers must handle the case where no settings version has been recorded.
        /// </summary>
        int? CurrentSettingsVersion { get; set; }
        string RegisteredDdcFqdn { get; set; }
        IList<string> SessionIds { get; }
        bool IsHdxConnectEnabled { get; set; }

        /// <summary>
        /// Handles to the collaborating components, so code that holds the cache can reach monitor,
        /// stack controller, launcher and connection objects without separate wiring.
        /// </summary>
        IWorkerMonitor WorkerMonitor { get; }
        IStackController StackController { get; }
        ILauncher Launcher { get; }
        IControllerConnectionFactory ControllerChannelFactory { get; }
        IADSupportProvider ADProvider { get; set; }
        ISessionIdentityReceiver SessionIdentityReceiver { get; }
        IServerConnectionManager ServerConnectionManager { get; }
        string ComputerDnsName { get; }
        string ComputerIPAddressList { get; }
        string ComputerSID { get; }
        IEventLogManager EventLogManager { get; }

        string BaseOUGuid { get; set; }
        bool SupportMultipleForestEnvironment { get; }
        bool BackgroundPolicyEval { get; }
        bool ResynchroniseTimeOnFailedRegister { get; }
        string VdaOUGuid { get; }
        VdaEnvironmentClass VdaEnvironment { get; }

        /// <summary>
        /// HighAvailabilityActive and InHighAvailabilityMode are separately settable, while the
        /// read-only HighAvailabilitySetting further down is a third value; a change to one does
        /// not by this contract update the others.
        /// </summary>
        bool HighAvailabilityActive { get; set; }
        TimeSpan HighAvailabilityRegistrationTimeout { get; }
        bool InHighAvailabilityMode { get; set; }

        bool SuppressServiceStartupMessages { get; }

        bool SuppressObtainedControllerListMessages { get; }
        bool SuppressFailedToRegisterWithAnyControllerMessages { get; }

        bool SuppressPerControllerRegistrationMessages { get; }
        /// <summary>
        /// Paired with the flag above it: the flag turns per-controller messages off entirely,
        /// while this object carries the time-based suppression settings.
        /// </summary>
        TimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig { get; }

        bool SuppressPerControllerNameResolutionMessages { get; }
        bool SuppressPerControllerAuthorizationMessages { get; }
        TimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig { get; }

        bool SuppressBrokeredSessionMessages { get; }

        bool SuppressPorticaConnectionStatusMessages { get; }

        IRegistryKey RegistryKey { get; }

        /// <summary>
        /// Generic key-value store; QueryData returns a dictionary of matches for a query string,
        /// while GetData looks up one key.
        /// </summary>
        object GetData(string key);
        IDictionary<string, object> QueryData(string query);
        void SetData(string key, object value);
        void SetData(IList<DataEntry> data);
        void DeleteData(string key);
        /// <summary>
        /// Takes the same four arguments as RemoveDataChangedListener, including keyElementIndex
        /// and an opaque object that the handler's registration carries along.
        /// </summary>
        void AddDataChangedListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData);
        void RemoveDataChangedListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData);
        void Clear();

        void AddService(ServiceDescription service);
        IEnumerable<ServiceDescription> Services { get; }

        string ServerConnectionWorkerId { get; set; }

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "XmlElement is what we want to do use here")]
        void AddPolicyConfiguration(string session, XmlElement settings);

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "XmlElement is what we want to do use here")]
        XmlElement GetPolicyConfiguration(string session);
        void ClearPolicyConfiguration(string session);

        string AllStateData { get; }

        string VdaEnviromentDllFileSpec { get; }
        bool HighAvailabilitySetting { get; }
        /// <summary>
        /// Nullable end time; it is paired with HaModeComputerName and is settable, unlike
        /// HaModeAvailableTime.
        /// </summary>
        long? HaModeEndTime { get; set; }
        string HaModeComputerName { get; set; }
        TimeSpan HaModeAvailableTime { get; }

        void ResetPolicyKey();

        /// <summary>
        /// Controller sources: hard-coded names and port, grouped DDC lists that
        /// EmptyGroupsOfListOfDdcs clears, and an INI-derived list.
        /// </summary>
        ReadOnlyCollection<string> HardCodedControllers { get; }
        int NumberGroupsOfListOfDdcs { get; }
        void EmptyGroupsOfListOfDdcs();
        int HardCodedControllerPort { get; }
        ReadOnlyCollection<string> HardCodedSids { get; }
        string EndpointPattern { get; }

        ReadOnlyCollection<string> ProcessIniFileListOfDDCs { get; }

        bool FullArmorFarm { get; set; }

        bool RemoteFxEnabled { get; }

        // Save any client information to the registry
        void SaveClientInfoToRegistry(Protocol.Controller.ClientConnectionInfo clientInfo);
    }
}
