/*
 * Exposes the client drive mapping policy values as typed read-only properties. Each property
 * carries a PolicySetting attribute naming a machine-phase value under CDMSettings, and reads it
 * through the base class's FindSetting. Callers either use the shared Settings instance, created
 * once by Initialize, or build their own accessor for a session or with explicit locking and
 * caching. Every public construction path sets its options before calling Init. Boolean settings
 * are read as integers and treated as true when nonzero.
 */
namespace Obrotro.ICA
{
    /// <summary>
    /// Accessors for the client drive mapping policy settings.
    /// </summary>
    public class CDMSettingsAccessors : global::Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static CDMSettingsAccessors Settings { get; private set; }


        /// <summary>
        /// Initialize accessors without preloading settings.
        /// </summary>
        public static void Initialize()
        {
            // Passes false, so caching is left at whatever value the base class gives it.
            Initialize(false);
        }

        /// <summary>
        /// Initialize accessors, optionally preloading settings.
        /// </summary>
        /// <param name="preload">True = preload policies</param>
        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the shared instance, and nothing here
            // clears Settings, so the first instance is kept.
            if (Settings != null)
            {
                throw new global::System.InvalidOperationException("CDMSettingsAccessors.Initialize called repeatedly");
            }

            // Uses the private constructor, which does not call Init, so caching can still be
            // changed before initialization.
            Settings = new CDMSettingsAccessors();
            if (preload)
            {
                // Assigned before Init so that the Init call sees the preload choice.
                Settings.Caching = global::Obrotro.GroupPolicy.Accessors.CacheSetting.Preload;
            }

            // Settings is already assigned at this point, so if Init throws, a later call to
            // Initialize hits the guard above and throws InvalidOperationException.
            Settings.Init();

        }

        /// <summary>
        /// Constructs accessor for the session with the specified session id
        /// </summary>
        /// <param name="sessionId"></param>
        public CDMSettingsAccessors(int sessionId)
        {
            // ExplicitSession is set before Init so the accessor is initialized for that session
            // rather than with the base class's default.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Lets callers choose locking and caching; both are assigned before Init for the same
        /// reason as the session constructor.
        /// </summary>
        public CDMSettingsAccessors(global::Obrotro.GroupPolicy.Accessors.LockSetting locking, global::Obrotro.GroupPolicy.Accessors.CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }
        /// <summary>
        /// Performs no initialization; only Initialize uses it, and Initialize calls Init itself
        /// after setting options.
        /// </summary>
        private CDMSettingsAccessors()
        {
        }            /// <summary>
                     /// RequestTimeout
                     /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "RequestTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int RequestTimeout
        {
            // The key passed to FindSetting matches the attribute's Value; each integer property
            // follows this pattern with a declared default of 0.
            get { return FindSetting<int>("RequestTimeout"); }
        }
        /// <summary>
        /// MaxNetCmds
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "MaxNetCmds", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int MaxNetCmds
        {
            get { return FindSetting<int>("MaxNetCmds"); }
        }
        /// <summary>
        /// CacheTimeout
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "CacheTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CacheTimeout
        {
            get { return FindSetting<int>("CacheTimeout"); }
        }
        /// <summary>
        /// DirCacheTimeout
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "DirCacheTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int DirCacheTimeout
        {
            get { return FindSetting<int>("DirCacheTimeout"); }
        }
        /// <summary>
        /// RemovableCacheTimeout
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "RemovableCacheTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int RemovableCacheTimeout
        {
            get { return FindSetting<int>("RemovableCacheTimeout"); }
        }
        /// <summary>
        /// CacheSize
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "CacheSize", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CacheSize
        {
            get { return FindSetting<int>("CacheSize"); }
        }
        /// <summary>
        /// CacheFlags
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "CacheFlags", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int CacheFlags
        {
            // Returned as a raw integer; no individual flag bits are interpreted in this class.
            get { return FindSetting<int>("CacheFlags"); }
        }
        /// <summary>
        /// ExecuteFromMappedDrive
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "ExecuteFromMappedDrive", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool ExecuteFromMappedDrive
        {
            // The value is stored as an integer, so 0 gives false and any other value, for example
            // 1 or -1, gives true.
            get { return (FindSetting<int>("ExecuteFromMappedDrive") != 0); }
        }
        /// <summary>
        /// DisableAsyncRead
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "DisableAsyncRead", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool DisableAsyncRead
        {
            get { return (FindSetting<int>("DisableAsyncRead") != 0); }
        }
        /// <summary>
        /// DisableAsyncWrite
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "DisableAsyncWrite", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool DisableAsyncWrite
        {
            get { return (FindSetting<int>("DisableAsyncWrite") != 0); }
        }
               /// <summary>
        /// ClientPrinterDisableMappingAtLogon
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "ClientPrinterDisableMappingAtLogon", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool ClientPrinterDisableMappingAtLogon
        {
            // Read as an integer like the other flags, so any nonzero stored value yields true.
            get { return (FindSetting<int>("ClientPrinterDisableMappingAtLogon") != 0); }
        }
               /// <summary>
        /// PreferClientFloppy
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "CDMSettings", Value = "PreferClientFloppy", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool PreferClientFloppy
        {
            // Same integer-to-bool conversion: 0 gives false, anything else gives true.
            get { return (FindSetting<int>("PreferClientFloppy") != 0); }
        }
    }
}
