using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Read-only typed view of the driver's policy settings; every property performs a fresh
    /// FindSetting lookup by its own name, so the property name and the setting key must stay
    /// identical.
    /// </summary>
    public class WDSettingsAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        // ## Singleton access ##

        public static void Initialize()
        {
            // Without preload, the shared instance keeps the base class's default caching mode.
            Initialize(false);
        }

        /// <summary>
        /// Creates the shared Settings instance exactly once; a second call, with either argument,
        /// throws InvalidOperationException rather than replacing it.
        /// </summary>
        public static void Initialize(bool preload)
        {
            // The check-then-assign is not synchronized, so concurrent first calls can each pass
            // this guard; callers must serialize initialization.
            if (Settings != null)
                throw new InvalidOperationException("WDSettingsAccessors.Initialize called repeatedly");

            // The private constructor leaves Locking, Caching and session at the base defaults, so
            // any preload choice must be applied before Init runs.
            Settings = new WDSettingsAccessors();
            if (preload)
                Settings.Caching = CacheSetting.GetFilledCache;
            Settings.Init();
        }

        // ## Constructors ##

        public WDSettingsAccessors(int sessionId)
            : base()
        {
            // The session must be set before Init so that Init reads settings for this session
            // rather than the default scope.
            base.ExplicitSession = sessionId;
            base.Init(); 
        }

        public WDSettingsAccessors(LockSetting locking, CacheSetting caching)
            : base()
        {
            // Locking and Caching are assigned before Init for the same reason: Init is expected
            // to act on them.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Used only by Initialize, which configures the instance and then calls Init itself.
        /// </summary>
        private WDSettingsAccessors()
        {
        }

        // ## Accessors for Part ##

        public Boolean IMEFileRemap
        {
            // Stored as an integer; any nonzero value, negative included, reads as true and only 0
            // reads as false.
            get { return FindSetting<Int32>("IMEFileRemap") != 0 ? true : false; }
        }

        public Boolean ModifyUnicodeKeyboard
        {
            get { return FindSetting<Int32>("ModifyUnicodeKeyboard") != 0 ? true : false; }
        }

        public Int32 UnicodeInjectionFlags
        {
            get { return FindSetting<Int32>("UnicodeInjectionFlags"); }
        }

        public Int32 ReducerOverrideMask
        {
            get { return FindSetting<Int32>("ReducerOverrideMask"); }
        }

        public Int32 CookieMaxSize
        {
            get { return FindSetting<Int32>("CookieMaxSize"); }
        }

        public Int32 CookieQueryTimeout
        {
            get { return FindSetting<Int32>("CookieQueryTimeout"); }
        }

        public Int32 MaxLargeLVBMemSize
        {
            get { return FindSetting<Int32>("MaxLargeLVBMemSize"); }
        }

        public Int32 MaxLargeLVBMemNum
        {
            get { return FindSetting<Int32>("MaxLargeLVBMemNum"); }
        }

        /// <summary>
        /// Returns the stored list as is; ordering and the format of each entry are defined by the
        /// producer of the setting, not here.
        /// </summary>
        public IEnumerable<String> VirtualChannelPriority
        {
            get { return FindSetting<IEnumerable<String>>("VirtualChannelPriority"); }
        }

        public IEnumerable<String> VirtualChannelBuffering
        {
            get { return FindSetting<IEnumerable<String>>("VirtualChannelBuffering"); }
        }

        /// <summary>
        /// The unit of this timeout is not fixed here; it is passed through unconverted, like the
        /// other flow-control timeouts below.
        /// </summary>
        public Int32 TWFlowCtrlTimeout
        {
            get { return FindSetting<Int32>("TWFlowCtrlTimeout"); }
        }

        public Int32 CDMFlowCtrlTimeout
        {
            get { return FindSetting<Int32>("CDMFlowCtrlTimeout"); }
        }

        public Int32 CPMFlowCtrlTimeout
        {
            get { return FindSetting<Int32>("CPMFlowCtrlTimeout"); }
        }

        public IEnumerable<String> VirtualChannelBandwidthCap
        {
            get { return FindSetting<IEnumerable<String>>("VirtualChannelBandwidthCap"); }
        }

        public Int32 SessionBandwidthCap
        {
            get { return FindSetting<Int32>("SessionBandwidthCap"); }
        }

        /// <summary>
        /// Returned unchanged, with no clamping to 0 through 100.
        /// </summary>
        public Int32 LineLoadingPercent
        {
            get { return FindSetting<Int32>("LineLoadingPercent"); }
        }

        public Int32 MaxICAPacketLength
        {
            get { return FindSetting<Int32>("MaxICAPacketLength"); }
        }

        public Boolean CongestionMonitoring
        {
            get { return FindSetting<Int32>("CongestionMonitoring") != 0 ? true : false; }
        }

        public String ReducerDLL
        {
            get { return FindSetting<String>("ReducerDLL"); }
        }

        /// <summary>
        /// Kept as kilobits per second, as the name says; no unit conversion happens here.
        /// </summary>
        public Int32 V3MediumThresholdKbitsPerSec
        {
            get { return FindSetting<Int32>("V3MediumThresholdKbitsPerSec"); }
        }

        public Int32 V3HeavyThresholdKbitsPerSec
        {
            get { return FindSetting<Int32>("V3HeavyThresholdKbitsPerSec"); }
        }

        public Int32 ActiveLatencyPeriodInSeconds
        {
            get { return FindSetting<Int32>("ActiveLatencyPeriodInSeconds"); }
        }

        public Int32 DriveOptimizeDisable
        {
            get { return FindSetting<Int32>("DriveOptimizeDisable"); }
        }

        public Int32 DirectoryCachingTimeoutInMs
        {
            get { return FindSetting<Int32>("DirectoryCachingTimeoutInMs"); }
        }

        public Int32 MouseClickStopThreshold
        {
            get { return FindSetting<Int32>("MouseClickStopThreshold"); }
        }

        public Int32 MouseClickStartThreshold
        {
            get { return FindSetting<Int32>("MouseClickStartThreshold"); }
        }

        public Int32 EnableMouseFeedback
        {
            get { return FindSetting<Int32>("EnableMouseFeedback"); }
        }

        public Int32 ShortFrameReviewTime
        {
            get { return FindSetting<Int32>("ShortFrameReviewTime"); }
        }

        public Int32 ShortFrameBuildupTime
        {
            get { return FindSetting<Int32>("ShortFrameBuildupTime"); }
        }

        public Int32 LongFrameReviewTime
        {
            get { return FindSetting<Int32>("LongFrameReviewTime"); }
        }

        public Int32 LongFrameBuildupTime
        {
            get { return FindSetting<Int32>("LongFrameBuildupTime"); }
        }

        public Int32 CredentialsQueryTimeout
        {
            get { return FindSetting<Int32>("CredentialsQueryTimeout"); }
        }

        // ## Accessors for Filter ##

        public String WDName
        {
            get { return FindSetting<String>("WDName"); }
        }

        public String WdDLL
        {
            get { return FindSetting<String>("WdDLL"); }
        }

        public Int32 WdFlag
        {
            get { return FindSetting<Int32>("WdFlag"); }
        }

        public String WdPrefix
        {
            get { return FindSetting<String>("WdPrefix"); }
        }

        // ## Accessors for Filter ##

        public String PicaTdTcpPdName
        {
            get { return FindSetting<String>("PicaTdTcpPdName"); }
        }

        public Int32 PicaTdTcpPdClass
        {
            get { return FindSetting<Int32>("PicaTdTcpPdClass"); }
        }

        public String PicaTdTcpPdDLL
        {
            get { return FindSetting<String>("PicaTdTcpPdDLL"); }
        }

        public Int32 PicaTdTcpPdFlag
        {
            get { return FindSetting<Int32>("PicaTdTcpPdFlag"); }
        }

        // ## Accessors for Filter ##

        public String PDCrypt1PdName
        {
            get { return FindSetting<String>("PDCrypt1PdName"); }
        }

        public Int32 PDCrypt1PdClass
        {
            get { return FindSetting<Int32>("PDCrypt1PdClass"); }
        }

        public String PDCrypt1PdDLL
        {
            get { return FindSetting<String>("PDCrypt1PdDLL"); }
        }

        public Int32 PDCrypt1PdFlag
        {
            get { return FindSetting<Int32>("PDCrypt1PdFlag"); }
        }

        // ## Accessors for Filter ##

        public String PDRFramePdName
        {
            get { return FindSetting<String>("PDRFramePdName"); }
        }

        public Int32 PDRFramePdClass
        {
            get { return FindSetting<Int32>("PDRFramePdClass"); }
        }

        public String PDRFramePdDLL
        {
            get { return FindSetting<String>("PDRFramePdDLL"); }
        }

        public Int32 PDRFramePdFlag
        {
            get { return FindSetting<Int32>("PDRFramePdFlag"); }
        }
    }

}
