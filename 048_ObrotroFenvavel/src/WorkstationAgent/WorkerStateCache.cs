namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Xml;
    using Microsoft.Win32;
    using Obrotro.Fenvavel.ADSupport;
    using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
    using Obrotro.Fenvavel.DorraZo;
    using Obrotro.Fenvavel.DorraZo.EventLogManagement;

    /// <summary>
    /// The agent's state cache: the dynamic data of this workstation (Workstation.*, Session.*)
    /// in the data store under one worker id, the agent's settings from the registry (the
    /// policy key wins over the agent key) and the agent's components.
    /// </summary>
    public class WorkerStateCache : IWorkerStateCache
    {
        private const string WorkerId = "WorkstationAgent";
        private const int DefaultStartupRetryDelaySec = 60;
        private const int DefaultMaxStartupRetryDelayDeltaSec = 60;
        private const int DefaultMaxRegistrationRetryPeriodSec = 300;
        private const int DefaultDesktopOuTimerIntervalMs = 60 * 60 * 1000;
        private const int DefaultControllerRegistrarPort = 80;
        private const int DefaultHaRegistrarTimeoutSec = 300;
        private const int DefaultHighAvailabilityPeriodSec = 30 * 24 * 3600;

        /// <summary>
        /// The persisted values of Workstation.StateValues, loaded from the State key at start
        /// (cache name, registry name); AgentService writes them back when they change.
        /// </summary>
        private static readonly string[][] PersistedStateValues = new[]
        {
            new[] { KeyName.ProductEdition, RegistryNames.ProductEdition },
            new[] { KeyName.DesktopId, RegistryNames.DesktopId },
            new[] { KeyName.FarmId, RegistryNames.FarmId },
            new[] { KeyName.FarmName, RegistryNames.FarmName },
            new[] { KeyName.DesktopGroupId, RegistryNames.DesktopGroupId },
            new[] { KeyName.DesktopGroupName, RegistryNames.DesktopGroupName },
            new[] { KeyName.ProductLicenseName, RegistryNames.ProductLicenseName },
            new[] { KeyName.LicensingModel, RegistryNames.LicensingModel },
            new[] { KeyName.LicenseBurnInDate, RegistryNames.LicenseBurnInDate },
            new[] { KeyName.LicenseServerName, RegistryNames.LicenseServerName },
            new[] { KeyName.Protocol, RegistryNames.Protocol },
            new[] { "Workstation.StateValues.DesktopCatalogName", RegistryNames.DesktopCatalogName },
            new[] { "Workstation.StateValues.DesktopCatalogId", RegistryNames.DesktopCatalogId },
            new[] { "Workstation.StateValues.DesktopKind", RegistryNames.DesktopKind },
        };

        private readonly IDataStore m_dataStore;
        private readonly IRegistryKey m_agentKey;
        private IRegistryKey m_policyKey;
        private readonly object m_lock = new object();
        private readonly List<ServiceDescription> m_services = new List<ServiceDescription>();
        private readonly Dictionary<string, XmlElement> m_policyConfigurations = new Dictionary<string, XmlElement>();
        private List<ReadOnlyCollection<string>> m_groupsOfListOfDdcs;
        private string m_computerSid;

        public WorkerStateCache(IRegistryKey agentKey, IRegistryKey policyKey)
        {
            m_agentKey = agentKey;
            m_policyKey = policyKey;
            m_dataStore = DataStore.Instance;
            m_dataStore.AddWorkerRegistration(WorkerId, LoadPersistedStateValues(), 0);
        }

        private IList<DataEntry> LoadPersistedStateValues()
        {
            List<DataEntry> entries = new List<DataEntry>();
            using (IRegistryKey stateKey = m_agentKey == null ? null : m_agentKey.OpenSubkey(RegistryNames.State))
            {
                if (stateKey != null)
                {
                    foreach (string[] mapping in PersistedStateValues)
                    {
                        object value = stateKey.GetValue(mapping[1]);
                        if (value != null)
                        {
                            entries.Add(new DataEntry(mapping[0], value));
                        }
                    }
                    object hasValidLicense = stateKey.GetValue(RegistryNames.HasValidLicense);
                    if (hasValidLicense != null)
                    {
                        entries.Add(new DataEntry(KeyName.HasValidLicense, Convert.ToInt32(hasValidLicense, CultureInfo.InvariantCulture) != 0));
                    }
                    object licenseServerPort = stateKey.GetValue(RegistryNames.LicenseServerPort);
                    if (licenseServerPort != null)
                    {
                        entries.Add(new DataEntry(KeyName.LicenseServerPort, Convert.ToInt32(licenseServerPort, CultureInfo.InvariantCulture)));
                    }
                }
            }
            Log.TraceMsg("WorkerStateCache: {0} persisted state values loaded", entries.Count);
            return entries;
        }

        #region Registry settings

        /// <summary>
        /// A value at a path relative to the agent root ("sub\key\Value"): the policy key first,
        /// then the agent key, else the default.
        /// </summary>
        private object ReadValue(string valuePath, object defaultValue)
        {
            int separator = valuePath.LastIndexOf('\\');
            string subkey = separator < 0 ? null : valuePath.Substring(0, separator);
            string name = valuePath.Substring(separator + 1);
            foreach (IRegistryKey root in new[] { m_policyKey, m_agentKey })
            {
                if (root == null)
                {
                    continue;
                }
                object value;
                if (subkey == null)
                {
                    value = root.GetValue(name);
                }
                else
                {
                    using (IRegistryKey key = root.OpenSubkey(subkey))
                    {
                        value = key == null ? null : key.GetValue(name);
                    }
                }
                if (value != null)
                {
                    return value;
                }
            }
            return defaultValue;
        }

        private int ReadInt(string valuePath, int defaultValue)
        {
            return Convert.ToInt32(ReadValue(valuePath, defaultValue), CultureInfo.InvariantCulture);
        }

        private bool ReadBool(string valuePath, bool defaultValue)
        {
            return ReadInt(valuePath, defaultValue ? 1 : 0) != 0;
        }

        private string ReadString(string valuePath)
        {
            object value = ReadValue(valuePath, null);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// A string list: a multi-string value, or a string of names separated by spaces or
        /// commas. Null when the value is absent.
        /// </summary>
        private ReadOnlyCollection<string> ReadList(string valuePath)
        {
            object value = ReadValue(valuePath, null);
            if (value == null)
            {
                return null;
            }
            IEnumerable<string> parts = value as string[] ?? new[] { value.ToString() };
            return parts.SelectMany(part => part.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)).ToList().AsReadOnly();
        }

        private void WriteValue(string name, object value, RegistryValueKind kind)
        {
            if (m_agentKey == null)
            {
                return;
            }
            using (IRegistryKey key = OpenWritableAgentKey(null))
            {
                if (value == null)
                {
                    if (key.GetValue(name) != null)
                    {
                        key.DeleteValue(name);
                    }
                }
                else
                {
                    key.SetValue(name, value, kind);
                }
            }
        }

        /// <summary>
        /// The agent key (or a subkey of it, created when missing) opened for writing; the key
        /// handed to the constructor is read-only.
        /// </summary>
        private IRegistryKey OpenWritableAgentKey(string subkey)
        {
            string path = m_agentKey.Name.Substring(m_agentKey.Name.IndexOf('\\') + 1);
            if (subkey != null)
            {
                path = path + "\\" + subkey;
            }
            IRegistryKey localMachine = new Win32Registry().LocalMachine;
            return localMachine.OpenSubkey(path, true) ?? localMachine.CreateSubkey(path);
        }

        private bool IsGroupSuppressed(string groupName)
        {
            return ReadBool(RegistryNames.EventLogControl + "\\" + groupName + "\\" + RegistryNames.SuppressRepeatedMessage, true);
        }

        private TimeBasedSuppressConfig ReadTimeBasedConfig(string groupName, int count, int windowMinutes, int quietMinutes)
        {
            string root = RegistryNames.EventLogControl + "\\" + groupName + "\\";
            return new TimeBasedSuppressConfig(
                ReadInt(root + RegistryNames.SuppressThresholdCount, count),
                TimeSpan.FromMinutes(ReadInt(root + RegistryNames.ThresholdWindowDurationMinutes, windowMinutes)),
                TimeSpan.FromMinutes(ReadInt(root + RegistryNames.RemoveSuppressQuietDurationMinutes, quietMinutes)));
        }

        public string OrganizationalUnitGuid
        {
            get { return ReadString(RegistryNames.DesktopOU); }
        }

        public int StartupRetryDelayInSeconds
        {
            get { return ReadInt(RegistryNames.StartUpRetryDelaySec, DefaultStartupRetryDelaySec); }
        }

        public int MaxStartupRetryDelayDeltaInSeconds
        {
            get { return ReadInt(RegistryNames.MaxStartUpRetryDelayDeltaSec, DefaultMaxStartupRetryDelayDeltaSec); }
        }

        public int MaxRegistrationRetryPeriodInSeconds
        {
            get { return ReadInt(RegistryNames.MaxRegistrationRetryPeriodSec, DefaultMaxRegistrationRetryPeriodSec); }
        }

        public int DesktopOUTimerInterval
        {
            get { return ReadInt(RegistryNames.DesktopOuTimerInterval, DefaultDesktopOuTimerIntervalMs); }
        }

        /// <summary>
        /// Null when the value is absent: the stack controller then loads RDP and ICA as active.
        /// </summary>
        public ReadOnlyCollection<string> GetInstalledProtocols
        {
            get { return ReadList(RegistryNames.ProtocolsKey + "\\" + RegistryNames.ProtocolsInUse); }
        }

        public string GetProtocolAssemblyFile(string protocolName)
        {
            return ReadString(RegistryNames.ProtocolsKey + "\\" + protocolName + "\\" + RegistryNames.ProtocolsAssemblyFile);
        }

        public string MachinePolicyRulesFilePath
        {
            get { return ReadString(RegistryNames.Policy + "\\" + RegistryNames.MachinePolicyRulesFile) ?? DefaultPolicyFile("MachinePolicyRules.gpf"); }
        }

        public string UserPolicyRulesFilePath
        {
            get { return ReadString(RegistryNames.Policy + "\\" + RegistryNames.UserPolicyRulesFile) ?? DefaultPolicyFile("UserPolicyRules.gpf"); }
        }

        private static string DefaultPolicyFile(string fileName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "GroupPolicy");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        public int? CurrentSettingsVersion
        {
            get
            {
                object value = ReadValue(RegistryNames.CurrentSettingsVersion, null);
                return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            set { WriteValue(RegistryNames.CurrentSettingsVersion, value, RegistryValueKind.DWord); }
        }

        public string RegisteredDdcFqdn
        {
            get { return ReadString(RegistryNames.RegisteredDdcFqdn); }
            set { WriteValue(RegistryNames.RegisteredDdcFqdn, value, RegistryValueKind.String); }
        }

        public bool IsHdxConnectEnabled
        {
            get { return ReadBool(RegistryNames.HdxListeningStateRegistryKeyName, true); }
            set { WriteValue(RegistryNames.HdxListeningStateRegistryKeyName, value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public bool SupportMultipleForestEnvironment
        {
            get { return ReadBool(RegistryNames.SupportMultipleForestEnvironment, false); }
        }

        public bool BackgroundPolicyEval
        {
            get { return ReadBool(RegistryNames.BackgroundPolicyEval, false); }
        }

        public bool ResynchroniseTimeOnFailedRegister
        {
            get { return ReadBool(RegistryNames.ResynchroniseTimeOnFailedRegister, false); }
        }

        public TimeSpan HighAvailabilityRegistrationTimeout
        {
            get { return TimeSpan.FromSeconds(ReadInt(RegistryNames.HaRegistrarTimeout, DefaultHaRegistrarTimeoutSec)); }
        }

        public bool HighAvailabilitySetting
        {
            get { return ReadBool(RegistryNames.HighAvailability, false); }
        }

        public long? HaModeEndTime
        {
            get
            {
                object value = ReadValue(RegistryNames.HaModeTimeEnd, null);
                return value == null ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            set { WriteValue(RegistryNames.HaModeTimeEnd, value, RegistryValueKind.QWord); }
        }

        public string HaModeComputerName
        {
            get { return ReadString(RegistryNames.HaModeComputerName); }
            set { WriteValue(RegistryNames.HaModeComputerName, value, RegistryValueKind.String); }
        }

        public TimeSpan HaModeAvailableTime
        {
            get { return TimeSpan.FromSeconds(ReadInt(RegistryNames.HighAvailabilityPeriod, DefaultHighAvailabilityPeriodSec)); }
        }

        public string VdaEnviromentDllFileSpec
        {
            get { return ReadString(RegistryNames.VdaEnvironmentDll); }
        }

        public bool RemoteFxEnabled
        {
            get { return ReadBool(RegistryNames.RemoteFxRegistryKeyName, false); }
        }

        public bool SuppressServiceStartupMessages
        {
            get { return IsGroupSuppressed(RegistryNames.ServiceStartUp); }
        }

        public bool SuppressObtainedControllerListMessages
        {
            get { return IsGroupSuppressed(RegistryNames.ObtainingControllerList); }
        }

        public bool SuppressFailedToRegisterWithAnyControllerMessages
        {
            get { return IsGroupSuppressed(RegistryNames.Registration); }
        }

        public bool SuppressPerControllerRegistrationMessages
        {
            get { return IsGroupSuppressed(RegistryNames.Registration); }
        }

        public TimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig
        {
            get { return ReadTimeBasedConfig(RegistryNames.Registration, 3, 2, 10); }
        }

        public bool SuppressPerControllerNameResolutionMessages
        {
            get { return IsGroupSuppressed(RegistryNames.ControllerNameResolution); }
        }

        public bool SuppressPerControllerAuthorizationMessages
        {
            get { return IsGroupSuppressed(RegistryNames.ControllerAuthorization); }
        }

        public TimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig
        {
            get { return ReadTimeBasedConfig(RegistryNames.ControllerAuthorization, 3, 2, 10); }
        }

        public bool SuppressBrokeredSessionMessages
        {
            get { return IsGroupSuppressed(RegistryNames.BrokeredSession); }
        }

        public bool SuppressPorticaConnectionStatusMessages
        {
            get { return IsGroupSuppressed(RegistryNames.PorticaConnection); }
        }

        public IRegistryKey RegistryKey
        {
            get { return m_agentKey; }
        }

        /// <summary>
        /// The groups of controllers in ListOfDDCs: each string of a multi-string value is a
        /// group (a plain string is one group), names separated by spaces or commas. Read once
        /// until EmptyGroupsOfListOfDdcs.
        /// </summary>
        private List<ReadOnlyCollection<string>> GroupsOfListOfDdcs
        {
            get
            {
                lock (m_lock)
                {
                    if (m_groupsOfListOfDdcs == null)
                    {
                        m_groupsOfListOfDdcs = new List<ReadOnlyCollection<string>>();
                        object value = ReadValue(RegistryNames.ListOfControllers, null);
                        if (value != null)
                        {
                            foreach (string group in value as string[] ?? new[] { value.ToString() })
                            {
                                var names = group.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (names.Length > 0)
                                {
                                    m_groupsOfListOfDdcs.Add(names.ToList().AsReadOnly());
                                }
                            }
                        }
                    }
                    return m_groupsOfListOfDdcs;
                }
            }
        }

        public ReadOnlyCollection<string> HardCodedControllers
        {
            get
            {
                var groups = GroupsOfListOfDdcs;
                return groups.Count == 0 ? null : groups.SelectMany(group => group).ToList().AsReadOnly();
            }
        }

        public int NumberGroupsOfListOfDdcs
        {
            get { return GroupsOfListOfDdcs.Count; }
        }

        public void EmptyGroupsOfListOfDdcs()
        {
            lock (m_lock)
            {
                m_groupsOfListOfDdcs = null;
            }
        }

        public int HardCodedControllerPort
        {
            get { return ReadInt(RegistryNames.ControllerRegistrarPort, DefaultControllerRegistrarPort); }
        }

        public ReadOnlyCollection<string> HardCodedSids
        {
            get { return ReadList(RegistryNames.ListOfSids); }
        }

        public string EndpointPattern
        {
            get { return ReadString(RegistryNames.RegistrarEndpointPattern); }
        }

        /// <summary>
        /// ListOfDDCs from the [VirtualDesktopAgent] section of Personality.ini in the Windows
        /// folder, for machines provisioned with it; null when there is no such file or entry.
        /// </summary>
        public ReadOnlyCollection<string> ProcessIniFileListOfDDCs
        {
            get
            {
                string iniFile = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? string.Empty, "Personality.ini");
                if (!File.Exists(iniFile))
                {
                    return null;
                }
                StringBuilder value = new StringBuilder(4096);
                WinApi32.GetPrivateProfileString("VirtualDesktopAgent", RegistryNames.ListOfControllers, string.Empty, value, value.Capacity, iniFile);
                var names = value.ToString().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                return names.Length == 0 ? null : names.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Opens the policy key again, so that policy values written since are read.
        /// </summary>
        public void ResetPolicyKey()
        {
            lock (m_lock)
            {
                if (m_policyKey != null)
                {
                    m_policyKey.Close();
                }
                m_policyKey = new Win32Registry().LocalMachine.OpenSubkey(RegistryNames.WorkstationAgentPolicyRegistryRoot);
            }
        }

        public void SaveClientInfoToRegistry(Protocol.Controller.ClientConnectionInfo clientInfo)
        {
            if (m_agentKey == null || clientInfo == null)
            {
                return;
            }
            using (IRegistryKey stateKey = OpenWritableAgentKey(RegistryNames.State))
            {
                stateKey.SetValue(RegistryNames.LicenseClientName, clientInfo.ClientName ?? string.Empty, RegistryValueKind.String);
                stateKey.SetValue(RegistryNames.LicenseClientAddress, clientInfo.ClientAddress ?? string.Empty, RegistryValueKind.String);
                stateKey.SetValue(RegistryNames.LicenseClientHardwareID, clientInfo.ClientHardwareID ?? string.Empty, RegistryValueKind.String);
            }
        }

        #endregion

        #region Components and run-time state

        public IWorkerMonitor WorkerMonitor { get; set; }

        public IStackController StackController { get; set; }

        public ILauncher Launcher { get; set; }

        public IControllerConnectionFactory ControllerChannelFactory { get; set; }

        public IADSupportProvider ADProvider { get; set; }

        public ISessionIdentityReceiver SessionIdentityReceiver { get; set; }

        public IServerConnectionManager ServerConnectionManager { get; set; }

        public IEventLogManager EventLogManager { get; set; }

        public VdaEnvironmentClass VdaEnvironment { get; set; }

        public AppComHost AppComHost { get; set; }

        public string BaseOUGuid { get; set; }

        public string VdaOUGuid { get; set; }

        public bool HighAvailabilityActive { get; set; }

        public bool InHighAvailabilityMode { get; set; }

        public bool FullArmorFarm { get; set; }

        public string ServerConnectionWorkerId { get; set; }

        public string ComputerDnsName
        {
            get { return Dns.GetHostEntry(Dns.GetHostName()).HostName; }
        }

        public string ComputerIPAddressList
        {
            get
            {
                return string.Join(",", Dns.GetHostAddresses(Dns.GetHostName()).Select(address => address.ToString()).ToArray());
            }
        }

        /// <summary>
        /// The SID of this computer's account; empty when the account cannot be resolved.
        /// </summary>
        public string ComputerSID
        {
            get
            {
                if (m_computerSid == null)
                {
                    try
                    {
                        m_computerSid = ADProvider != null
                            ? ADProvider.FindThisComputerSid().ToString()
                            : new NTAccount(Environment.UserDomainName, Environment.MachineName + "$").Translate(typeof(SecurityIdentifier)).ToString();
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("WorkerStateCache: computer SID not found: {0}", e.Message);
                        return string.Empty;
                    }
                }
                return m_computerSid;
            }
        }

        public void AddService(ServiceDescription service)
        {
            lock (m_services)
            {
                m_services.Add(service);
            }
        }

        public IEnumerable<ServiceDescription> Services
        {
            get
            {
                lock (m_services)
                {
                    return m_services.ToArray();
                }
            }
        }

        public void AddPolicyConfiguration(string session, XmlElement settings)
        {
            lock (m_policyConfigurations)
            {
                m_policyConfigurations[session] = settings;
            }
        }

        public XmlElement GetPolicyConfiguration(string session)
        {
            lock (m_policyConfigurations)
            {
                XmlElement settings;
                m_policyConfigurations.TryGetValue(session, out settings);
                return settings;
            }
        }

        public void ClearPolicyConfiguration(string session)
        {
            lock (m_policyConfigurations)
            {
                m_policyConfigurations.Remove(session);
            }
        }

        #endregion

        #region Dynamic data

        /// <summary>
        /// The value at the key; KeyNotFoundException when there is none.
        /// </summary>
        public object GetData(string key)
        {
            object value = m_dataStore.GetWorkerData(WorkerId, key);
            if (value == null)
            {
                throw new KeyNotFoundException(key);
            }
            return value;
        }

        public IDictionary<string, object> QueryData(string query)
        {
            return m_dataStore.Query(WorkerId, query);
        }

        public void SetData(string key, object value)
        {
            m_dataStore.UpdateWorkerData(WorkerId, key, value);
        }

        public void SetData(IList<DataEntry> data)
        {
            m_dataStore.UpdateWorkerData(WorkerId, data);
        }

        /// <summary>
        /// Deletes the key and everything below it; KeyNotFoundException when there is none.
        /// </summary>
        public void DeleteData(string key)
        {
            if (QueryData(key).Count == 0)
            {
                throw new KeyNotFoundException(key);
            }
            m_dataStore.DeleteWorkerData(WorkerId, key);
        }

        public IList<string> SessionIds
        {
            get
            {
                return QueryData(KeyName.Session + ".*").Keys
                    .Select(key => key.Substring(KeyName.Session.Length + 1))
                    .ToList();
            }
        }

        /// <summary>
        /// The event key element is the one that the query's first wildcard stands for, e.g. the
        /// session id for "Session.*.State"; none when the query has no wildcard.
        /// </summary>
        public void AddDataChangedListener(string query, DataStoreEventHandler handler)
        {
            AddDataChangedListener(query, handler, Array.IndexOf(query.Split('.'), "*"), null);
        }

        public void AddDataChangedListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData)
        {
            m_dataStore.AddWorkerEventListener(query, handler, keyElementIndex, opaqueData);
        }

        public void RemoveDataChangedListener(string query, DataStoreEventHandler handler)
        {
            RemoveDataChangedListener(query, handler, Array.IndexOf(query.Split('.'), "*"), null);
        }

        public void RemoveDataChangedListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData)
        {
            m_dataStore.RemoveWorkerEventListener(query, handler, keyElementIndex, opaqueData);
        }

        /// <summary>
        /// Removes all dynamic data of this workstation.
        /// </summary>
        public void Clear()
        {
            foreach (string key in QueryData("*").Keys.ToList())
            {
                m_dataStore.DeleteWorkerData(WorkerId, key);
            }
        }

        public string AllStateData
        {
            get { return m_dataStore.GetAllStateData(WorkerId); }
        }

        #endregion

        public void Dispose()
        {
            if (m_dataStore.WorkerIds.Contains(WorkerId))
            {
                m_dataStore.RemoveWorkerRegistration(WorkerId);
            }
            if (m_policyKey != null)
            {
                m_policyKey.Close();
            }
            if (m_agentKey != null)
            {
                m_agentKey.Close();
            }
        }
    }
}
