using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// A class with ICA/PICA settings that are using a runtime context.
    /// Derived from Policy Accessors Generator output.
    /// It is modified by a developer (use forwards to member functions and Policy Accessors Generator as a baseclass for settings definition).
    /// </summary>
    public class PicaSessionParametersAccessors : PolicySettingsBase
    {
        /// <summary>
        /// The shared Settings accessor created by Initialize.
        /// </summary>
        public static PicaSessionParametersAccessors Settings { get; private set; }

        /// <summary>
        /// Initializes the static Settings Accessor. It is a convenience method
        /// for using the Settings accessor without creating one.  With this initialization,
        /// the Settings accessor has the machine-level locking (HKLM registry) and caching (SystemPolicyAccessor)
        /// settings.
        /// </summary>
        public static void Initialize()
        {
            // Equivalent to Initialize(false), which keeps the default caching and does not force
            // a preload.
            Initialize(false);
        }

        /// <summary>
        /// Initializes the static Settings Accessor. It is a convenience method
        /// for using the Settings accessor without creating one.  With this initialization,
        /// the Settings accessor has the machine-level locking (HKLM registry) and caching (SystemPolicyAccessor)
        /// settings.
        /// </summary>
        /// <param name="preload">Determines whether the cache is forcefully preloaded.</param>
        public static void Initialize(bool preload)
        {
            // Initialize may run only once per process. A second call throws rather than replacing
            // the shared instance, so code that already holds Settings keeps the same object.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("PicaSessionParametersAccessors.Initialize called repeatedly");
            }

            // Settings is assigned before Init runs. If Init throws, Settings stays set and a
            // later Initialize call throws InvalidOperationException instead of retrying.
            Settings = new PicaSessionParametersAccessors();

            // Caching is set to Preload only when preload is requested. Otherwise the shared
            // instance keeps the caching and locking that the private constructor leaves in place.
            if (preload)
            {
                Settings.Caching = CacheSetting.Preload;
            }

            // Init must run after Caching is chosen, so the cache mode applies from the first
            // load.
            Settings.Init();
        }

        /// <summary>
        /// An Accessor that has the session for the runtime context.
        /// </summary>
        /// <param name="sessionId">The session ID</param>
        public PicaSessionParametersAccessors(int sessionId)
        {
            // The session must be set before Init, so the settings are read for this session and
            // not the current context.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Constructor that allows you to set the locking and caching strategy used in its lifetime.
        /// </summary>
        /// <param name="locking"> One of LockSetting.Automatic, LockSetting.Yes or LockSetting.No</param>
        /// <param name="caching">One of CacheSetting.Automatic, CacheSetting.Preload, CacheSetting.Yes or CacheSetting.No</param>
        public PicaSessionParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are fixed before Init, so they govern the first read and every
            // later read in this instance's lifetime.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Private so that callers must choose a session or a locking and caching strategy. Only
        /// Initialize uses it, to build the shared instance.
        /// </summary>
        private PicaSessionParametersAccessors() { } // ban default ctor.

        /// <summary>
        /// A missing value reads as "Localhost".
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "FarmName", BasePath = @"Software\Obrotro\Ica", Default = "Localhost")]
        public string FarmName { get { return FindSetting<string>("FarmName"); } }

        /// <summary>
        /// Defaults to empty, so an empty string means no GUID was recorded.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "SessionGUID", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string SessionGUID { get { return FindSetting<string>("SessionGUID"); } }

        /// <summary> Specifies the visible user name of the client device. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientName { get { return FindSetting<string>("ClientName"); } }

        /// <summary> Specifies the name of the domain in which a Win32 Broker is registered. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "DomainName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string DomainName { get { return FindSetting<string>("DomainName"); } }

        /// <summary> Specifies the user name of the person to log on to a server. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UserName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string UserName { get { return FindSetting<string>("UserName"); } }

        /// <summary>
        /// The default keeps %UserProfile% unexpanded. Expanding it is left to the caller.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WorkDirectory", BasePath = @"Software\Obrotro\Ica", Default = @"%UserProfile%\Work")]
        public string WorkDirectory { get { return FindSetting<string>("WorkDirectory"); } }

        /// <summary>
        /// Defaults to "ctxlogon.exe" when no initial program is stored.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "InitialProgram", BasePath = @"Software\Obrotro\Ica", Default = "ctxlogon.exe")]
        public string InitialProgram { get { return FindSetting<string>("InitialProgram"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientAddress", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientAddress { get { return FindSetting<string>("ClientAddress"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientDirectory", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientDirectory { get { return FindSetting<string>("ClientDirectory"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientLicense", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientLicense { get { return FindSetting<string>("ClientLicense"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientVersion", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientVersion { get { return FindSetting<string>("ClientVersion"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "AudioDriverName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string AudioDriverName { get { return FindSetting<string>("AudioDriverName"); } }

        /// <summary>
        /// Stored as an integer. Any nonzero value reads as true and 0 reads as false, so for
        /// example 2 gives true.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "INetClient", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool InternetClient { get { return FindSetting<int>("InternetClient") != 0; } }

        /// <summary>
        /// Defaults to 0. This is below PicaMinEncryptionLevelEnum.Basic, which starts at 1.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "EncryptionLevel", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int EncryptionLevel { get { return FindSetting<int>("EncryptionLevel"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientAddressFamily", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientAddressFamily { get { return FindSetting<int>("ClientAddressFamily"); } }

        /// <summary>
        /// Defaults to 0 together with HRes and ColorDepth. Callers must treat 0 as unset rather
        /// than as a display size.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "VRes", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int VRes { get { return FindSetting<int>("VRes"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "HRes", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int HRes { get { return FindSetting<int>("HRes"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ColorDepth", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ColorDepth { get { return FindSetting<int>("ColorDepth"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "SerialNumber", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int SerialNumber { get { return FindSetting<int>("SerialNumber"); } }

        /// <summary>
        /// Defaults to 1, unlike the neighbouring client fields, which default to 0.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ProtocolType", BasePath = @"Software\Obrotro\Ica", Default = 1)]
        public int ProtocolType { get { return FindSetting<int>("ProtocolType"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientBuildNumber", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientBuildNumber { get { return FindSetting<int>("ClientBuildNumber"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientHardwareId", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientHardwareId { get { return FindSetting<int>("ClientHardwareId"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientProductId", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientProductId { get { return FindSetting<int>("ClientProductId"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "OutBufCountHost", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int OutBufCountHost { get { return FindSetting<int>("OutBufCountHost"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "OutBufCountClient", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int OutBufCountClient { get { return FindSetting<int>("OutBufCountClient"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "OutBufLength", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int OutBufLength { get { return FindSetting<int>("OutBufLength"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientCodePage", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientCodePage { get { return FindSetting<int>("ClientCodePage"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIModuleVersionH", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIModuleVersionH { get { return FindSetting<int>("UIModuleVersionH"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIModuleFlags", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIModuleFlags { get { return FindSetting<int>("UIModuleFlags"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIFontSmoothing", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIFontSmoothingType { get { return FindSetting<int>("UIFontSmoothingType"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIPreferredIconBPP", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIPreferredIconBPP { get { return FindSetting<int>("UIPreferredIconBPP"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WDModuleVersionH", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WDModuleVersionH { get { return FindSetting<int>("WDModuleVersionH"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WDICABUfferLength", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int WDICABUfferLength { get { return FindSetting<int>("WDICABUfferLength"); } }

        /// <summary>
        /// Defaults to "Published" when no name is stored.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "PublishedName", BasePath = @"Software\Obrotro\Ica", Default = "Published")]
        public string PublishedName { get { return FindSetting<string>("PublishedName"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "OEMID", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string OEMID { get { return FindSetting<string>("OEMID"); } }

        /// <summary>
        /// Read as an integer, so any nonzero stored value counts as a published application.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "fPublishedApp", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool IsPublishedApp { get { return FindSetting<int>("IsPublishedApp") != 0; } }

        /// <summary> This setting overrides the MaxShadowingType Group policy setting 2. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UserShadowSettings", BasePath = @"Software\Obrotro\Ica", Default = Enum_CTX_Shadow2.Ctx_Shadow_Disable)]
        public Enum_CTX_Shadow2 UserShadowSettings { get { return FindSetting<Enum_CTX_Shadow2>("UserShadowSettings"); } }

        /// <summary> Specifies the file name of the WinStation Extension (.dll) to be loaded in the server. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WsxDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string WsxDLL { get { return FindSetting<string>("WsxDLL"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "CfgDLL", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string CfgDLL { get { return FindSetting<string>("CfgDLL"); } }

        /// <summary>
        /// Defaults to 2048. The explicit int cast keeps the attribute default the same type that
        /// the getter requests.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WdInputBufferLength", BasePath = @"Software\Obrotro\Ica", Default = 2048)]
        public int WdInputBufferLength { get { return FindSetting<int>("WdInputBufferLength"); } }

        /// <summary>
        /// Nonzero hides the title bar. The default of false corresponds to 0.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "HideAppTitleBar", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool HideAppTitleBar { get { return FindSetting<int>("HideAppTitleBar") != 0; } }

        /// <summary>
        /// Read as an integer, so any nonzero value maximizes the application at launch. The
        /// default is true.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "MaximizeAppAtLaunch", BasePath = @"Software\Obrotro\Ica", Default = true)]
        public bool MaximizeAppAtLaunch { get { return FindSetting<int>("MaximizeAppAtLaunch") != 0; } }

        /// <summary>
        /// The default class is 100.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ShadowClass", BasePath = @"Software\Obrotro\Ica", Default = 100)]
        public int ShadowClass { get { return FindSetting<int>("ShadowClass"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "SessionName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string SessionName { get { return FindSetting<string>("SessionName"); } }

        /// <summary>
        /// No BasePath is given here, so this value comes from the accessor's default base location
        /// rather than the Ica key. Nonzero means true.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "AutoClientDrives", Default = true)]
        public bool AutoClientDrives { get { return FindSetting<int>("AutoClientDrives") != 0; } }

        /// <summary>
        /// Each entry has the form "dll,entry point", with the module file before the comma and the
        /// notification function after it. The default lists nine modules in this order.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "PICAShellModules", BasePath = @"Software\Obrotro\Ica", Default = new string[] { "vclipbd.dll,PICAShellVclipbdNotifyEvent", "SpeedScreenSession.dll,PICAShellSpeedBrowseNotifyEvent", "twcds.dll,PICAShellTWCDSNotifyEvent", "tzuser.dll,PICAShellTZUSERNotifyEvent", "icactls.dll,WfshellIcactlsNotify", "mmvd.dll,WfshellMmvdNotify", "euem_App.dll,WfshellEuemAppNotify", "seamls20.dll,PICAShellTWINotifyEvent", "twnmux.dll,WfShellTwnNotify" })]
        public IEnumerable<string> PICAShellModules { get { return FindSetting<IEnumerable<string>>("PICAShellModules"); } }

        /// <summary>
        /// Has no BasePath, like the other logging settings. A relative default such as
        /// "picaSvc.log" resolves against the reader's working directory.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "FileLogPath", Default = "picaSvc.log")]
        public string FileLogPath { get { return FindSetting<string>("FileLogPath"); } }

        /// <summary>
        /// The file log level defaults to 0.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "FileLogLevel", Default = 0)]
        public int FileLogLevel { get { return FindSetting<int>("FileLogLevel"); } }

        /// <summary>
        /// The CDF log level defaults to 5. It is independent of FileLogLevel, so the two logs can
        /// run at different levels.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "CdfLogLevel", Default = 5)]
        public int CdfLogLevel { get { return FindSetting<int>("CdfLogLevel"); } }

        /// <summary>
        /// Milliseconds. The default of 60000 is 60 seconds to connect the pipe.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "PipeConnectTimeout", BasePath = @"Software\Obrotro\Ica", Default = 60000)]
        public int PipeConnectTimeout { get { return FindSetting<int>("PipeConnectTimeout"); } }

        /// <summary>
        /// Milliseconds. The default of 60000 allows 60 seconds per pipe read or write.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "PipeIOTimeout", BasePath = @"Software\Obrotro\Ica", Default = 60000)]
        public int PipeIOTimeout { get { return FindSetting<int>("PipeIOTimeout"); } }

        /// <summary>
        /// Milliseconds. The default of 5000 waits 5 seconds for a thread to stop.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ThreadShutdownTimeout", BasePath = @"Software\Obrotro\Ica", Default = 5000)]
        public int ThreadShutdownTimeout { get { return FindSetting<int>("ThreadShutdownTimeout"); } }

        /// <summary>
        /// Has no BasePath. It defaults to level 1.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "FunctionTraceLevel", Default = 1)]
        public int FunctionTraceLevel { get { return FindSetting<int>("FunctionTraceLevel"); } }

        /// <summary>
        /// Nonzero keeps client drives mapped across a reconnect. The default keeps them.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "LeaveClientDrivesOnReconnect", BasePath = @"Software\Obrotro\Ica", Default = true)]
        public bool LeaveClientDrivesOnReconnect { get { return FindSetting<int>("LeaveClientDrivesOnReconnect") != 0; } }

        /// <summary> Session request type can be DesktopSession or ApplicationSession. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "SessionRequestType", BasePath = @"Software\Obrotro\Ica", Default = "DesktopSession")]
        public string SessionRequestType { get { return FindSetting<string>("SessionRequestType"); } }

        /// <summary>
        /// The default of Basic is the lowest member of PicaMinEncryptionLevelEnum, with the value
        /// 1.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "PicaMinEncryptionLevel", BasePath = @"Software\Obrotro\Ica", Default = PicaMinEncryptionLevelEnum.Basic)]
        public PicaMinEncryptionLevelEnum PicaMinEncryptionLevel { get { return FindSetting<PicaMinEncryptionLevelEnum>("PicaMinEncryptionLevel"); } }

        /// <summary>
        /// Defaults to 300. The cast to int makes the boxed default an int, matching
        /// FindSetting&lt;int&gt;.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "InterConnectionDelay", BasePath = @"Software\Obrotro\Ica", Default = 300)]
        public int InterConnectionDelay { get { return FindSetting<int>("InterConnectionDelay"); } }

        /// <summary>
        /// Nonzero marks the farm. The default is off.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "FullArmorFarm", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool FullArmorFarm { get { return FindSetting<int>("FullArmorFarm") != 0; } }

        /// <summary> Specifies the operational mode of this VDA server or workstation you are configuring. </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "VdaOperationalMode", BasePath = @"Software\Obrotro\Ica", Default = VDAOperationalModeEnum.Brokered)]
        public VDAOperationalModeEnum VdaOperationalMode { get { return FindSetting<VDAOperationalModeEnum>("VdaOperationalMode"); } }

        /// <summary>
        /// The default is the literal text "BrokerVersion", not a version number.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "BrokerVersion", BasePath = @"Software\Obrotro\Ica", Default = "BrokerVersion")]
        public string BrokerVersion { get { return FindSetting<string>("BrokerVersion"); } }

        /// <summary>
        /// Defaults to "CCS".
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "LicensingModel", BasePath = @"Software\Obrotro\Ica", Default = "CCS")]
        public string LicensingModel { get { return FindSetting<string>("LicensingModel"); } }

        /// <summary>
        /// Nonzero means high availability mode. The default is off.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "InHighAvailabilityMode", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool InHighAvailabilityMode { get { return FindSetting<int>("InHighAvailabilityMode") != 0; } }

        /// <summary>
        /// Nonzero means WAN scalers are present. The default is none.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WanScalersPresent", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool WanScalersPresent { get { return FindSetting<int>("WanScalersPresent") != 0; } }

    }

    /// <summary>
    /// Values 0 to 4. Only 0 disables shadowing. Values 1 to 4 combine whether input is accepted
    /// with whether the user is notified.
    /// </summary>
    public enum Enum_CTX_Shadow2 : int
    {
        Ctx_Shadow_Disable = 0 /* Shadowing is Disabled. */,
        Ctx_Shadow_EnableInputNotify = 1 /* Shadowing is enabled. Input is accepted and the user is notified that shadowing is occurring. */,
        Ctx_Shadow_EnableInputNoNotify = 2 /* Shadowing is enabled. Input is accepted and the user is not notified that shadowing is occurring. */,
        Ctx_Shadow_EnableNoInputNotify = 3 /* Shadowing is enabled. Input is not accepted and the user is notified that shadowing is occurring. */,
        Ctx_Shadow_EnableNoInputNoNotify = 4 /* Shadowing is enabled. Input is not accepted and the user is not notified that shadowing is occurring. */
    }

    /// <summary>
    /// Ordered from weakest to strongest, so a higher number demands stronger minimum encryption.
    /// </summary>
    public enum PicaMinEncryptionLevelEnum : int
    {
        Basic = 1 /* Minimum of basic encryption */,
        RC5Login = 2 /* Minimum of RC5 login only encryption */,
        RC540 = 3 /* Minimum of RC5 40-bit encryption */,
        RC556 = 4 /* Minimum of RC5 56-bit encryption */,
        RC5128 = 5 /* Minimum of RC5 128-bit encryption */
    }

    /// <summary>
    /// Numbering starts at 1, so 0 is not a member. The default for VdaOperationalMode is Brokered.
    /// </summary>
    public enum VDAOperationalModeEnum : int
    {
        Brokered = 1,
        BrokeredHA = 2,
        StandAlone = 3,
        HDX = 4,
        Client = 5
    }
}
