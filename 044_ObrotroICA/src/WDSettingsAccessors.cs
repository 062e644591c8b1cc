/*
 * Exposes a fixed set of machine-phase policy values, all stored under Software\Obrotro\Ica in the
 * WDSettings key, as typed read-only properties on a PolicySettingsBase subclass. Process-wide
 * code uses the static Settings instance, which Initialize creates once. Other code can build its
 * own instance bound to a session, or with chosen locking and caching. Every construction route
 * sets its options on the new object before Init is called. Each property names its value,
 * location and default in a PolicySetting attribute, and reads it through the base class's
 * FindSetting using the same name.
 */
using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Three construction routes exist: the static Initialize pair for the shared instance, a
    /// session-bound public constructor, and one taking explicit locking and caching choices. Each
    /// route ends in a single Init call after its options are set.
    /// </summary>
    public class WDSettingsAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static WDSettingsAccessors Settings { get; private set; }

        // ## Singleton access ##

        public static void Initialize()
        {
            // The parameterless form means no preloading, so Caching keeps whatever value a new
            // instance starts with.
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // Only one shared instance may be created: a second call throws
            // InvalidOperationException whatever preload value it passes. Because the setter is
            // private, nothing here can reset Settings to null to allow another attempt.
            if (Settings != null)
                throw new InvalidOperationException("WDSettingsAccessors.Initialize called repeatedly");

            // Settings is assigned before Init runs, so if Init throws, Settings is already
            // non-null and a later Initialize call hits the repeated-call exception.
            Settings = new WDSettingsAccessors();
            // Caching is set before Init so the option is already in place when Init runs:
            // Initialize(true) gives Caching = Preload and then Init, while Initialize(false)
            // skips the assignment.
            if (preload)
                Settings.Caching = CacheSetting.Preload;
            Settings.Init();
        }

        // ## Constructors ##

        public WDSettingsAccessors(int sessionId)
            : base()
        {
            // ExplicitSession is set first so that the Init call on the next line sees the session
            // id. Such an instance is separate from the shared Settings singleton and never
            // touches it.
            base.ExplicitSession = sessionId;
            base.Init(); 
        }

        public WDSettingsAccessors(LockSetting locking, CacheSetting caching)
            : base()
        {
            // Both options are stored before Init for the same reason as in Initialize, and this
            // instance is also independent of Settings.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Private, so outside code cannot obtain an instance that skipped Init; only Initialize
        /// uses it, and Initialize calls Init itself after the preload choice.
        /// </summary>
        private WDSettingsAccessors()
        {
        }

        // ## Accessors for Part ##

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "IMEFileRemap", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public Boolean IMEFileRemap
        {
            // The value is read as Int32 and any nonzero number counts as true, so 1 or -1 give
            // true and 0 gives false. The lookup name equals the attribute's Value, so renaming
            // one means renaming the other.
            get { return FindSetting<Int32>("IMEFileRemap") != 0 ? true : false; }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "ModifyUnicodeKeyboard", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public Boolean ModifyUnicodeKeyboard
        {
            get { return FindSetting<Int32>("ModifyUnicodeKeyboard") != 0 ? true : false; }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "UnicodeInjectionFlags", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 UnicodeInjectionFlags
        {
            // Returned exactly as read, with no range check here; the attribute declares 0 as the
            // default.
            get { return FindSetting<Int32>("UnicodeInjectionFlags"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "ReducerOverrideMask", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 ReducerOverrideMask
        {
            get { return FindSetting<Int32>("ReducerOverrideMask"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "CookieMaxSize", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 CookieMaxSize
        {
            get { return FindSetting<Int32>("CookieMaxSize"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "CookieQueryTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 CookieQueryTimeout
        {
            get { return FindSetting<Int32>("CookieQueryTimeout"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "MaxLargeLVBMemSize", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 MaxLargeLVBMemSize
        {
            // MaxLargeLVBMemSize and MaxLargeLVBMemNum are read separately, and nothing here
            // checks that both are set together.
            get { return FindSetting<Int32>("MaxLargeLVBMemSize"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "MaxLargeLVBMemNum", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 MaxLargeLVBMemNum
        {
            get { return FindSetting<Int32>("MaxLargeLVBMemNum"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "VirtualChannelPriority", BasePath = @"Software\Obrotro\Ica", Default = new string[0])]
        public IEnumerable<String> VirtualChannelPriority
        {
            // A multi-string value returned as a sequence; the declared default is an empty string
            // array rather than null.
            get { return FindSetting<IEnumerable<String>>("VirtualChannelPriority"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "VirtualChannelBuffering", BasePath = @"Software\Obrotro\Ica", Default = new string[0])]
        public IEnumerable<String> VirtualChannelBuffering
        {
            get { return FindSetting<IEnumerable<String>>("VirtualChannelBuffering"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "TWFlowCtrlTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 TWFlowCtrlTimeout
        {
            get { return FindSetting<Int32>("TWFlowCtrlTimeout"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "CDMFlowCtrlTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 CDMFlowCtrlTimeout
        {
            get { return FindSetting<Int32>("CDMFlowCtrlTimeout"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "CPMFlowCtrlTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 CPMFlowCtrlTimeout
        {
            get { return FindSetting<Int32>("CPMFlowCtrlTimeout"); }
        }

        /// <summary>
        /// Same list-valued pattern as VirtualChannelPriority and VirtualChannelBuffering; these
        /// three are the only properties returning IEnumerable&lt;String&gt;.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "VirtualChannelBandwidthCap", BasePath = @"Software\Obrotro\Ica", Default = new string[0])]
        public IEnumerable<String> VirtualChannelBandwidthCap
        {
            get { return FindSetting<IEnumerable<String>>("VirtualChannelBandwidthCap"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "SessionBandwidthCap", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 SessionBandwidthCap
        {
            // A single Int32 rather than a list like the per-channel cap above, with 0 as its
            // declared default.
            get { return FindSetting<Int32>("SessionBandwidthCap"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "LineLoadingPercent", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 LineLoadingPercent
        {
            // No clamping to a 0–100 range is done here; the stored integer is returned as is.
            get { return FindSetting<Int32>("LineLoadingPercent"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "MaxICAPacketLength", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 MaxICAPacketLength
        {
            get { return FindSetting<Int32>("MaxICAPacketLength"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "CongestionMonitoring", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public Boolean CongestionMonitoring
        {
            // Same nonzero-to-true mapping as IMEFileRemap; IMEFileRemap, ModifyUnicodeKeyboard
            // and CongestionMonitoring are the only Boolean properties.
            get { return FindSetting<Int32>("CongestionMonitoring") != 0 ? true : false; }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "ReducerDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String ReducerDLL
        {
            // String settings declare an empty string as their default, and the getter passes the
            // value on without trimming or validation.
            get { return FindSetting<String>("ReducerDLL"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "V3MediumThresholdKbitsPerSec", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 V3MediumThresholdKbitsPerSec
        {
            get { return FindSetting<Int32>("V3MediumThresholdKbitsPerSec"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "V3HeavyThresholdKbitsPerSec", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 V3HeavyThresholdKbitsPerSec
        {
            get { return FindSetting<Int32>("V3HeavyThresholdKbitsPerSec"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "ActiveLatencyPeriodInSeconds", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 ActiveLatencyPeriodInSeconds
        {
            get { return FindSetting<Int32>("ActiveLatencyPeriodInSeconds"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "DriveOptimizeDisable", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 DriveOptimizeDisable
        {
            // Although the names read like switches, DriveOptimizeDisable and EnableMouseFeedback
            // return the raw Int32 rather than a Boolean, so callers compare against 0 themselves.
            get { return FindSetting<Int32>("DriveOptimizeDisable"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "DirectoryCachingTimeoutInMs", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 DirectoryCachingTimeoutInMs
        {
            get { return FindSetting<Int32>("DirectoryCachingTimeoutInMs"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "MouseClickStopThreshold", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 MouseClickStopThreshold
        {
            get { return FindSetting<Int32>("MouseClickStopThreshold"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "MouseClickStartThreshold", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 MouseClickStartThreshold
        {
            get { return FindSetting<Int32>("MouseClickStartThreshold"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "EnableMouseFeedback", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 EnableMouseFeedback
        {
            get { return FindSetting<Int32>("EnableMouseFeedback"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "ShortFrameReviewTime", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 ShortFrameReviewTime
        {
            // The four frame review and buildup times are read independently, and nothing here
            // relates one to another.
            get { return FindSetting<Int32>("ShortFrameReviewTime"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "ShortFrameBuildupTime", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 ShortFrameBuildupTime
        {
            get { return FindSetting<Int32>("ShortFrameBuildupTime"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "LongFrameReviewTime", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 LongFrameReviewTime
        {
            get { return FindSetting<Int32>("LongFrameReviewTime"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "LongFrameBuildupTime", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 LongFrameBuildupTime
        {
            get { return FindSetting<Int32>("LongFrameBuildupTime"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "CredentialsQueryTimeout", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 CredentialsQueryTimeout
        {
            get { return FindSetting<Int32>("CredentialsQueryTimeout"); }
        }

        // ## Accessors for Filter ##

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "WDName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String WDName
        {
            // Start of the WD group: name, DLL, flag and prefix, each read from the same
            // WDSettings key as the earlier values.
            get { return FindSetting<String>("WDName"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "WdDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String WdDLL
        {
            get { return FindSetting<String>("WdDLL"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "WdFlag", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 WdFlag
        {
            // Like the PdFlag values below, returned without any bit interpretation.
            get { return FindSetting<Int32>("WdFlag"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "WdPrefix", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String WdPrefix
        {
            get { return FindSetting<String>("WdPrefix"); }
        }

        // ## Accessors for Filter ##

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PicaTdTcpPdName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String PicaTdTcpPdName
        {
            // Each of the next three groups holds four values that share a prefix and end in
            // PdName, PdClass, PdDLL and PdFlag; the strings default to empty and the integers to
            // 0.
            get { return FindSetting<String>("PicaTdTcpPdName"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PicaTdTcpPdClass", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 PicaTdTcpPdClass
        {
            get { return FindSetting<Int32>("PicaTdTcpPdClass"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PicaTdTcpPdDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String PicaTdTcpPdDLL
        {
            get { return FindSetting<String>("PicaTdTcpPdDLL"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PicaTdTcpPdFlag", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 PicaTdTcpPdFlag
        {
            get { return FindSetting<Int32>("PicaTdTcpPdFlag"); }
        }

        // ## Accessors for Filter ##

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDCrypt1PdName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String PDCrypt1PdName
        {
            // Same four-value layout as the PicaTdTcp group, under the PDCrypt1 prefix.
            get { return FindSetting<String>("PDCrypt1PdName"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDCrypt1PdClass", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 PDCrypt1PdClass
        {
            get { return FindSetting<Int32>("PDCrypt1PdClass"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDCrypt1PdDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String PDCrypt1PdDLL
        {
            get { return FindSetting<String>("PDCrypt1PdDLL"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDCrypt1PdFlag", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 PDCrypt1PdFlag
        {
            get { return FindSetting<Int32>("PDCrypt1PdFlag"); }
        }

        // ## Accessors for Filter ##

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDRFramePdName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String PDRFramePdName
        {
            // Last group, with the same layout again under the PDRFrame prefix; every accessor in
            // the class reads from Phase.Machine.
            get { return FindSetting<String>("PDRFramePdName"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDRFramePdClass", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 PDRFramePdClass
        {
            get { return FindSetting<Int32>("PDRFramePdClass"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDRFramePdDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public String PDRFramePdDLL
        {
            get { return FindSetting<String>("PDRFramePdDLL"); }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "WDSettings", Value = "PDRFramePdFlag", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public Int32 PDRFramePdFlag
        {
            // Like the other flag values, returned as a raw Int32 with no interpretation here.
            get { return FindSetting<Int32>("PDRFramePdFlag"); }
        }
    }

}
