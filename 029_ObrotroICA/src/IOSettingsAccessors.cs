using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// An accessor class for IOSettings
    /// </summary>
    public class IOSettingsAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static IOSettingsAccessors Settings { get; private set; }

        /// <summary>
        /// Call this method to initialize the singleton accessor
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// Call this method to initialize the singleton accessor. Pass in 
        /// true to preload policy data. Otherwise the data will be loaded
        /// as needed.
        /// </summary>
        /// <param name="preload">Whether to preload data into the cache</param>
        public static void Initialize(bool preload)
        {
            // Only one shared accessor may exist. A second call throws rather than replacing it,
            // so callers must make sure initialization happens exactly once.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("IOSettingsAccessors.Initialize called repeatedly");
            }
            // Settings is assigned before Init, so it is already non-null if Init fails. A retry
            // will then throw instead of initializing again.
            Settings = new IOSettingsAccessors();
            if (preload)
            {
                // Caching must be set before Init runs, because Init is where the chosen cache
                // option takes effect. Setting it afterwards would leave the accessor loading on
                // demand.
                Settings.Caching = CacheSetting.Preload;
            }
            Settings.Init();
        }

        /// <summary>
        /// Constructor. Use this if you have an impersonated session id
        /// </summary>
        public IOSettingsAccessors(int sessionId)
        {
            // The session must be set before Init so that the settings are read for that session
            // rather than the caller's own.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Constructor. Pass in locking and caching options
        /// </summary>
        /// <param name="locking">Locking option</param>
        /// <param name="caching">Caching policy option</param>
        public IOSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are assigned before Init for the same reason: Init reads them.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// This constructor does not call Init. Only the static Initialize uses it, and Initialize
        /// calls Init once it has chosen the caching option.
        /// </summary>
        private IOSettingsAccessors()
        {
        }


        /// <summary>
        /// CdmLockAndReadQuota Service policy setting accessor.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "CdmLockAndReadQuota", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CdmLockAndReadQuota
        {
            get
            {
                return FindSetting<int>("CdmLockAndReadQuota");
            }
        }

        /// <summary>
        /// CdmRequestTimeout Service policy setting accessor.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "CdmRequestTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CdmRequestTimeout
        {
            get
            {
                return FindSetting<int>("CdmRequestTimeout");
            }
        }

        /// <summary>
        /// CdmMaxNetCommands Service policy setting accessor.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "CdmMaxNetCommands", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CdmMaxNetCommands
        {
            get
            {
                return FindSetting<int>("CdmMaxNetCommands");
            }
        }

        /// <summary>
        /// CdmMaxThreads Service policy setting accessor.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "CdmMaxThreads", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CdmMaxThreads
        {
            get
            {
                return FindSetting<int>("CdmMaxThreads");
            }
        }

        /// <summary>
        /// Setting accessor for AutoClientComPorts policy setting.
        /// Client serial ports will be automatically mapped to the session
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "AutoClientComPorts", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool AutoClientComPorts
        {
            get
            {
                // A stored value of zero reads as false and any other value as true.
                return FindSetting<int>("AutoClientComPorts")!=0;
            }
        }

        /// <summary>
        /// Setting accessor for InitialClientDriveLetter policy setting.
        /// Client drives will be mapped to the session starting with this drive letter
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "InitialClientDriveLetter", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string InitialClientDriveLetter
        {
            get
            {
                return FindSetting<string>("InitialClientDriveLetter");
            }
        }

        /// <summary>
        /// Setting accessor for VirtualClipboardAdditionalFormats policy setting.
        /// Windows format IDs to support for client-to-session clipboard transfer
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "IOSettings", Value = "VirtualClipboardAdditionalFormats", BasePath = @"Software\Obrotro\Ica", Default = new string[0])]
        public System.Collections.Generic.IEnumerable<string> VirtualClipboardAdditionalFormats
        {
            get
            {
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("VirtualClipboardAdditionalFormats");
            }
        }
    }
}
