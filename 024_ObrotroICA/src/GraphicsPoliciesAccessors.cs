using System;
using Obrotro.GroupPolicy.Accessors;

#region GraphicsPolicies

namespace Obrotro.ICA
{
    /// <summary>
    /// Indicates how images are compressed when using LOSSY ICA build 159.
    /// LOSSY_COMPRESSION_NONE = 0
    /// LOSSY_COMPRESSION_LOW = 1
    /// LOSSY_COMPRESSION_MEDIUM = 2
    /// LOSSY_COMPRESSION_HIGH = 3
    /// </summary>
    public enum EnumLossy : int {
        LOSSY_COMPRESSION_NONE = 0,
        LOSSY_COMPRESSION_LOW = 1,
        LOSSY_COMPRESSION_MEDIUM = 2,
        LOSSY_COMPRESSION_HIGH = 3,
    }

    /// <summary>
    /// Indicates the progressive display state when using ICA build 159.
    /// When the setting is NONE (default), progressive display is turned off.
    /// When the setting is not NONE, it sets the progressive display level to the state selected.
    /// NONE = 0
    /// ULTRAHIGH = 2
    /// VERYHIGH = 3
    /// HIGH = 4
    /// MEDIUM = 5
    /// LOW = 6
    /// </summary>
    public enum EnumProgressiveCompressionLevel : int {
        NONE = 0,
        /// <summary>
        /// No member has the value 1. A value that skips from NONE starts at ULTRAHIGH = 2, so do
        /// not renumber to close the gap.
        /// </summary>
        ULTRAHIGH = 2,
        VERYHIGH = 3,
        HIGH = 4,
        MEDIUM = 5,
        LOW = 6,
    }

    /// <summary>
    /// Specifies the SpeedFlash compression state that the adapter should use.
    /// SPEEDFLASH_OFF = 0
    /// SPEEDFLASH_ON = 1
    /// SPEEDFLASH_LOWBW = 2
    /// </summary>
    public enum EnumSpeedFlash : int {
        SPEEDFLASH_OFF = 0,
        SPEEDFLASH_ON = 1,
        SPEEDFLASH_LOWBW = 2,
    }

    /// <summary>
    /// Specifies the Obrotro Connection Center response to network slowness or data loss.
    /// DEGRADE_COLOR_DEPTH_FIRST = 0,
    /// DEGRADE_RESOLUTION_FIRST = 1,
    /// </summary>
    public enum EnumDisplayDegrade : int {
        DEGRADE_COLOR_DEPTH_FIRST = 0,
        DEGRADE_RESOLUTION_FIRST = 1,

    }

    /// <summary>
    /// Adaptive Display JPEG quality when using ICA build 159
    /// NORMAL = 0,
    /// HIGH
    /// LOW
    /// ULTRAHIGH
    /// VERYHIGH
    /// </summary>
    public enum EnumAdaptiveDisplayJpegQuality : int {
        /// <summary>
        /// Declaration order here does not follow the numbers. The stored policy value is the
        /// number, so keep each name's number when reordering or adding members.
        /// </summary>
        ULTRAHIGH = 3,
        VERYHIGH = 4,
        HIGH = 1,
        NORMAL = 0,
        LOW = 2,
    }

    /// <summary>
    /// Specifies the TWAIN compression state that the adapter should use.
    /// TWAIN_COMPRESSION_NONE = 0
    /// TWAIN_COMPRESSION_LOW = 1
    /// TWAIN_COMPRESSION_MEDIUM = 2
    /// TWAIN_COMPRESSION_HIGH = 3
    /// </summary>
    public enum EnumTWAINCompressionLevel : int {
        NONE = 0,
        LOW = 1,
        MEDIUM = 2,
        HIGH = 3,
    }

    /// <summary>
    /// This class provides properties to get the system policies global settings from the registry.
    /// Check for null before trying to use this singleton.
    /// </summary>
    public class GraphicsPoliciesAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static GraphicsPoliciesAccessors Settings { get; private set; }

        /// <summary>
        /// Will create the settings list. This will run very early in the program loading so it is very important
        /// that we do not issue any assemblies etc other than our own policy settings
        /// </summary>
        public static void Initialize()
        {
            // The parameterless form never preloads. It keeps whatever Caching default the base
            // class gives.
            Initialize( false );
        }

        public static void Initialize( bool preload )
        {
            // Initialize may run only once per process; a second call throws rather than replacing
            // the shared instance. Settings stays null until this runs, so callers reading it
            // early must check for null.
            if( Settings != null ) {
                throw new InvalidOperationException( "GraphicsPoliciesAccessors.Initialize called repeatedly" );
            }

            Settings = new GraphicsPoliciesAccessors();
            // Caching has to be set before Init is called, because the private constructor does
            // not call Init. This gives Init the preload choice before any setting is read.
            if( preload ) {
                Settings.Caching = CacheSetting.Preload;
            }
            // Init is called on the shared instance only after it is assigned to Settings. If Init
            // throws, Settings stays non-null, and a retry of Initialize will throw too.
            Settings.Init();
        }

        /// <summary>
        /// Create an instance of the policy settings that will read user and machine settings
        /// and represent the combined, prioritized, settings.
        /// </summary>
        /// <param name="sessionId"></param>
        public GraphicsPoliciesAccessors(int sessionId)
        {
            // The session has to be recorded before Init, so that reading is tied to this session
            // and not to a default one.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Create an instance of the policy settings that will read user and machine settings
        /// and represent the combined, prioritized, settings.
        /// 
        /// Also gives you caching control.
        /// 
        /// This constructor does not cache user settings for sessions.
        /// 
        /// </summary>
        public GraphicsPoliciesAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and Caching are assigned before Init, so the settings are read under the
            // chosen options.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// This constructor does no reading. Only Initialize uses it, and it calls Init itself once
        /// any Caching override is in place.
        /// </summary>
        private GraphicsPoliciesAccessors()
        {
        }

        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "LossyCompressionLevel", Default = EnumLossy.LOSSY_COMPRESSION_MEDIUM )]
        public EnumLossy LossyCompressionLevel {
            // The string key passed to FindSetting must match the Value named in the attribute
            // above. A mismatch reads a different entry or none.
            get { return FindSetting<EnumLossy>( "LossyCompressionLevel" ); }
        }
     
        /// <summary>
        /// The default is Int32.MaxValue, the largest int. A policy value can only lower this
        /// threshold, never raise it.
        /// </summary>
        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "LossyCompressionThreshold", Default = Int32.MaxValue )]
        public int LossyCompressionThreshold {
            get { return FindSetting<int>( "LossyCompressionThreshold" ); }
        }
      
        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "MovingImageCompressionConfiguration", Default = true )]
        public bool MovingImageCompressionConfiguration {
            // This flag is read as an int, and any nonzero value counts as true. Thus 1, -1 and 5
            // all give true, and only 0 gives false.
            get { return ( FindSetting<int>( "MovingImageCompressionConfiguration" ) != 0 ); }
        }
      
        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "TargetedMinimumFramesPerSecond", Default = 10 )]
        public int TargetedMinimumFramesPerSecond {
            get { return FindSetting<int>( "TargetedMinimumFramesPerSecond" ); }
        }
      
        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "MinimumAdaptiveDisplayJpegQuality", Default = EnumAdaptiveDisplayJpegQuality.NORMAL )]
        public EnumAdaptiveDisplayJpegQuality MinimumAdaptiveDisplayJpegQuality {
            get { return FindSetting<EnumAdaptiveDisplayJpegQuality>( "MinimumAdaptiveDisplayJpegQuality" ); }
        }

        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "ProgressiveCompressionThreshold", Default = Int32.MaxValue )]
        public int ProgressiveCompressionThreshold {
            get { return FindSetting<int>( "ProgressiveCompressionThreshold" ); }
        }

        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "ProgressiveCompressionLevel", Default = EnumProgressiveCompressionLevel.NONE )]
        public EnumProgressiveCompressionLevel ProgressiveCompressionLevel {
            get { return FindSetting<EnumProgressiveCompressionLevel>( "ProgressiveCompressionLevel" ); }
        }

        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "EnableHeavyweightCompression", Default = false )]
        public bool EnableHeavyweightCompression {
            get { return ( FindSetting<int>( "EnableHeavyweightCompression" ) != 0 ); }
        }

        /// <summary>
        /// The default is MEDIUM (2) when no policy value is present.
        /// </summary>
        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "TWAINCompressionLevel", Default = EnumTWAINCompressionLevel.MEDIUM )]
        public EnumTWAINCompressionLevel TWAINCompressionLevel {
            get { return FindSetting<EnumTWAINCompressionLevel>( "TWAINCompressionLevel" ); }
        }

        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "TWAINRedirectionEnable", Default = true )]
        public bool TWAINRedirectionEnable {
            get { return ( FindSetting<int>( "TWAINRedirectionEnable" ) != 0 ); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "AllowQueueandToss", Default = true)]
        public bool AllowQueueandToss {
            get { return (FindSetting<int>("AllowQueueandToss") != 0); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "AllowImageCaching", Default = true)]
        public bool AllowImageCaching {
            get { return (FindSetting<int>("AllowImageCaching") != 0); }
        }

        /// <summary>
        /// The default is 32768 when no policy value is set. No range check is applied here, so
        /// zero or negative values pass through as stored.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "MaxDisplayMemory", Default = 32768 )]
        public int MaxDisplayMemory {
            get { return FindSetting<int>( "MaxDisplayMemory" ); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "DisplayDegradePolicy", Default = EnumDisplayDegrade.DEGRADE_COLOR_DEPTH_FIRST)]
        public EnumDisplayDegrade DisplayDegradePolicy {
            get { return FindSetting<EnumDisplayDegrade>("DisplayDegradePolicy"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "DisplayDegradeNotifyUser", Default = false)]
        public bool DisplayDegradeNotifyUser {
            get { return (FindSetting<int>("DisplayDegradeNotifyUser") != 0); }
        }

        /// <summary>
        /// The default is SPEEDFLASH_LOWBW (2), not SPEEDFLASH_ON.
        /// </summary>
        [PolicySetting(Phase = Phase.User, Path = "GraphicsPolicies", Value = "AllowSpeedFlash", Default = EnumSpeedFlash.SPEEDFLASH_LOWBW)]
        public EnumSpeedFlash AllowSpeedFlash {
            get { return FindSetting<EnumSpeedFlash>("AllowSpeedFlash"); }
        }

        /// <summary>
        /// The default is 3000000 when unset. As with the other int settings, the stored number is
        /// returned without clamping.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "PersistentCache", Default = 3000000)]
        public int PersistentCache {
            get { return FindSetting<int>( "PersistentCache" ); }
        }

        /// <summary>
        /// The default is 24 frames per second. TargetedMinimumFramesPerSecond is read separately
        /// with a default of 10, and nothing here ties the two together.
        /// </summary>
        [PolicySetting(Phase = Phase.User, Path = "GraphicsPolicies", Value = "FramesPerSecond", Default = 24)]
        public int FramesPerSecond {
            get { return FindSetting<int>( "FramesPerSecond" ); }
        }

        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "ExtraColorCompressionThreshold", Default = 8192 )]
        public int ExtraColorCompressionThreshold {
            get { return FindSetting<int>( "ExtraColorCompressionThreshold" ); }
        }
       
        [PolicySetting( Phase = Phase.User, Path = "GraphicsPolicies", Value = "ExtraColorCompression", Default = false)]
        public bool ExtraColorCompression {
            get { return ( FindSetting<int>( "ExtraColorCompression" ) != 0  ); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "GraphicsPolicies", Value = "EnableDynamicPreview", Default = true )]
        public bool EnableDynamicPreview {
            get { return ( FindSetting<int>( "EnableDynamicPreview" ) != 0 ); }
        }
    }
}
#endregion GraphicsPolicies
