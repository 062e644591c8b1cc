namespace Obrotro.ICA
{
    using Obrotro.GroupPolicy.Accessors;

    public class WinstationAccessors : PolicySettingsBase
    {
        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // Initialization runs at most once per process: a second call throws instead of
            // replacing Settings, so callers holding the existing instance keep seeing the same
            // object.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("WinstationAccessors.Initialize called repeatedly");
            }
            Settings = new WinstationAccessors();
            if (preload)
            {
                // Caching is set before Init so that, when preload is true, the first
                // initialization already runs with caching enabled.
                Settings.Caching= CacheSetting.Cache;
            }
            Settings.Init();
        }

        public WinstationAccessors(int sessionId)
        {
            // Pins reads to the given session instead of the current one; Init runs after this so
            // it sees the session.
            this.ExplicitSession = new int?(sessionId);
            this.Init();
        }

        public WinstationAccessors(LockSetting locking, CacheSetting caching)
        {
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        private WinstationAccessors() { }

        /// <summary>
        /// Stored as an integer; any nonzero value reads as true.
        /// </summary>
        public bool WsConfigEnable { get { return FindSetting<int>("WsConfigEnable") != 0;} }

        public int WsConfigOutputBufferLength { get { return FindSetting<int>("WsConfigOutputBufferLength"); } }

        public int WsConfigOutputBufferCount { get { return FindSetting<int>("WsConfigOutputBufferCount"); } }

        public int WsConfigOutputBufferDelay { get { return FindSetting<int>("WsConfigOutputBufferDelay"); } }

        public int WsConfigInteractiveDelay { get { return FindSetting<int>("WsConfigInteractiveDelay"); } }

        public int WsConfigCount { get { return FindSetting<int>("WsConfigCount"); } }

        public int WsConfigKeepAliveForcePing { get { return FindSetting<int>("WsConfigKeepAliveForcePing"); } }

        public bool LocalhostOnlyAccess { get { return FindSetting<int>("LocalhostOnlyAccess") != 0; } }
    }
}
