/*
 * Exposes one machine-phase policy value, a queue length limit defaulting to 1000, through an
 * accessor built on a shared policy base class. A process-wide instance is created once by
 * Initialize, which can switch caching to preload before calling Init. The public constructors
 * build separate instances for an explicit session or for chosen locking and caching, and call
 * Init themselves.
 */
namespace Obrotro.ICA
{
    public class EUEMSettingsAccessors : global::Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static EUEMSettingsAccessors Settings { get; private set; }

        public static void Initialize()
        {
            Initialize(preload: false);
        }

        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the existing instance.
            if (Settings != null)
                throw new global::System.InvalidOperationException("EUEMSettingsAccessors.Initialize called repeatedly");

            Settings = new EUEMSettingsAccessors();
            if (preload)
            {
                Settings.Caching = global::Obrotro.GroupPolicy.Accessors.CacheSetting.Preload;
            }
            Settings.Init();
        }

        public EUEMSettingsAccessors(int sessionId)
        : base()
        {
            ExplicitSession = sessionId;
            Init();
        }

        public EUEMSettingsAccessors(global::Obrotro.GroupPolicy.Accessors.LockSetting locking, global::Obrotro.GroupPolicy.Accessors.CacheSetting caching)
        : base()
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// This constructor does not call Init, so Initialize can set caching first.
        /// </summary>
        EUEMSettingsAccessors()
        : base()
        {
        }

        [PolicySetting(Phase = Phase.Machine, Path = "EUEM", Value = "SemsProcessingQueueLengthLimit", BasePath = @"Software\Obrotro", Default = 1000)]
        public int SemsProcessingQueueLengthLimit
        {
            get
            {
                // The lookup key is the same string as the attribute's Value.
                return FindSetting<int>("SemsProcessingQueueLengthLimit");
            }
        }
    }
}
