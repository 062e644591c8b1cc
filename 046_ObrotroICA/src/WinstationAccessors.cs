/*
 * Exposes machine-phase policy values from the "Winstation" path under Software\Obrotro\Ica as
 * typed read-only properties, each fetched by name through the inherited FindSetting. One shared
 * instance lives in Settings and is created by Initialize, while the public constructors build
 * separate instances for one session or for chosen locking and caching. Every construction path
 * sets its options first and calls Init last.
 */
namespace Obrotro.ICA
{
    using Obrotro.GroupPolicy.Accessors;

    public class WinstationAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static WinstationAccessors Settings { get; private set; }

        /// <summary>
        /// Same as Initialize(false), so the singleton keeps the base class's default caching.
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // Settings can be created only once, and a second call throws instead of replacing it.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("WinstationAccessors.Initialize called repeatedly");
            }
            Settings = new WinstationAccessors();
            if (preload)
            {
                // Caching is set before Init so that Init runs with preloading in place.
                Settings.Caching= CacheSetting.Preload;
            }
            Settings.Init();
        }

        public WinstationAccessors(int sessionId)
        {
            // The session id is set only on this instance before Init, and the static Settings is
            // left untouched.
            this.ExplicitSession = new int?(sessionId);
            this.Init();
        }

        public WinstationAccessors(LockSetting locking, CacheSetting caching)
        {
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        /// <summary>
        /// This constructor skips Init so that Initialize can adjust caching before calling Init
        /// itself.
        /// </summary>
        private WinstationAccessors() { }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigEnable", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool WsConfigEnable { get { return FindSetting<int>("WsConfigEnable") != 0;} }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigOutputBufferLength", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WsConfigOutputBufferLength { get { return FindSetting<int>("WsConfigOutputBufferLength"); } }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigOutputBufferCount", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WsConfigOutputBufferCount { get { return FindSetting<int>("WsConfigOutputBufferCount"); } }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigOutputBufferDelay", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WsConfigOutputBufferDelay { get { return FindSetting<int>("WsConfigOutputBufferDelay"); } }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigInteractiveDelay", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WsConfigInteractiveDelay { get { return FindSetting<int>("WsConfigInteractiveDelay"); } }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigCount", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WsConfigCount { get { return FindSetting<int>("WsConfigCount"); } }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "WsConfigKeepAliveForcePing", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WsConfigKeepAliveForcePing { get { return FindSetting<int>("WsConfigKeepAliveForcePing"); } }

        [PolicySetting(Phase = Phase.Machine, Path = "Winstation", Value = "LocalhostOnlyAccess", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool LocalhostOnlyAccess { get { return FindSetting<int>("LocalhostOnlyAccess") != 0; } }
    }
}
