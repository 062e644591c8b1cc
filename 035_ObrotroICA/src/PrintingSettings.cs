/*
 * Exposes machine-level printing policy values as typed, read-only properties of a
 * PolicySettingsBase subclass, along with the two compression enums those properties return.
 * Callers either use the shared instance, which Initialize creates once, or build their own
 * instance for an explicit session or with chosen locking and caching. Each getter passes its own
 * property name to FindSetting, and that name matches the Value in its PolicySettingAttribute, so
 * renaming one without the other changes which setting is looked up.
 */
namespace Obrotro.ICA
{
    using System;
    using Obrotro.GroupPolicy.Accessors;
    using System.CodeDom.Compiler;
    
    
    public enum ImageCompressionTypeEnum {

        LoslessCompression = 0,

        MimimumCompression = 1,

        MediumCompression = 2,

        MaximumCompression = 3,
    }
    
    /// <summary>
    /// None is zero and the other levels count downward from -1 to -3; the attribute default for
    /// PrintCompressionLevel is Extreme.
    /// </summary>
    public enum CtxprnCompressionLevelEnum {

        None = 0,

        Standard = -1,

        High = -2,

        Extreme = -3,
    }

    public class PrintingSettingsAccessors: PolicySettingsBase
    {
        /// <summary>
        /// Stays null until Initialize runs, and only Initialize can assign it because the setter
        /// is private.
        /// </summary>
        public static PrintingSettingsAccessors Settings {
            get;
            private set;
        }

        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// Runs only once: a second call throws InvalidOperationException even if it passes a
        /// different preload flag. Caching is switched to Preload before Init is called, so Init
        /// sees the chosen mode; with preload false, caching is left at whatever the base class
        /// sets.
        /// </summary>
        public static void Initialize(bool preload)
        {
            if (Settings != null)
            {
                throw new InvalidOperationException("PrintingSettingsAccessors.Initialize called repeatedly");
            }
            Settings = new PrintingSettingsAccessors();
            if (preload)
            {
                Settings.Caching = CacheSetting.Preload;
            }
            Settings.Init();
        }

        /// <summary>
        /// Builds a standalone instance bound to the given session; the shared Settings instance is
        /// not touched.
        /// </summary>
        public PrintingSettingsAccessors(Int32 sessionId): base()
        {
            this.ExplicitSession = sessionId;
            this.Init();
        }

        /// <summary>
        /// Standalone instance whose locking and caching are both assigned before Init runs.
        /// </summary>
        public PrintingSettingsAccessors(LockSetting locking, CacheSetting caching): base()
        {
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        /// <summary>
        /// Used only by Initialize, which adjusts caching and then calls Init itself; this
        /// constructor leaves Init uncalled.
        /// </summary>
        private PrintingSettingsAccessors()
        {
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="PrintCompressionLevel", BasePath="Software\\Obrotro\\Ica", Default=CtxprnCompressionLevelEnum.Extreme)]
        public CtxprnCompressionLevelEnum PrintCompressionLevel {
            get {
                return this.FindSetting<CtxprnCompressionLevelEnum>("PrintCompressionLevel");
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="ImageCompressionType", BasePath="Software\\Obrotro\\Ica", Default=ImageCompressionTypeEnum.MediumCompression)]
        public ImageCompressionTypeEnum ImageCompressionType {
            get {
                return this.FindSetting<ImageCompressionTypeEnum>("ImageCompressionType");
            }
        }

        /// <summary>
        /// Returned as the raw Int32, with no range check or unit conversion.
        /// </summary>
        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="PrintRequestTimeout", BasePath="Software\\Obrotro\\Ica", Default=54000)]
        public Int32 PrintRequestTimeout {
            get {
                return this.FindSetting<Int32>("PrintRequestTimeout");
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="PrintSessionCloseTimeout", BasePath="Software\\Obrotro\\Ica", Default=60)]
        public Int32 PrintSessionCloseTimeout {
            get {
                return this.FindSetting<Int32>("PrintSessionCloseTimeout");
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="PrintDebugFlags", BasePath="Software\\Obrotro\\Ica", Default=0)]
        public Int32 PrintDebugFlags {
            get {
                return this.FindSetting<Int32>("PrintDebugFlags");
            }
        }

        /// <summary>
        /// Returned as unparsed text; any splitting or validation is left to callers.
        /// </summary>
        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="RequiredPrinterDataKeys", BasePath="Software\\Obrotro\\Ica", Default="")]
        public String RequiredPrinterDataKeys {
            get {
                return this.FindSetting<String>("RequiredPrinterDataKeys");
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="DebugCPViewer", BasePath="Software\\Obrotro\\Ica", Default="")]
        public String DebugCPViewer {
            get {
                return this.FindSetting<String>("DebugCPViewer");
            }
        }

        /// <summary>
        /// Read as an Int32 where any nonzero number counts as true, so 1, -1 and 5 all enable it
        /// and only 0 disables it. The four properties below follow the same rule.
        /// </summary>
        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="DisableNetworkPrinterAutoConnect", BasePath="Software\\Obrotro\\Ica", Default=false)]
        public Boolean DisableNetworkPrinterAutoConnect {
            get {
                return (this.FindSetting<Int32>("DisableNetworkPrinterAutoConnect") != 0);
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="DisableNetworkPrinterDisconnect", BasePath="Software\\Obrotro\\Ica", Default=false)]
        public Boolean DisableNetworkPrinterDisconnect {
            get {
                return (this.FindSetting<Int32>("DisableNetworkPrinterDisconnect") != 0);
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="CreateStandardAndLegacyPrinterPorts", BasePath="Software\\Obrotro\\Ica", Default=false)]
        public Boolean CreateStandardAndLegacyPrinterPorts {
            get {
                return (this.FindSetting<Int32>("CreateStandardAndLegacyPrinterPorts") != 0);
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="CreatePortsForAutoCreatedPrintersOnly", BasePath="Software\\Obrotro\\Ica", Default=false)]
        public Boolean CreatePortsForAutoCreatedPrintersOnly {
            get {
                return (this.FindSetting<Int32>("CreatePortsForAutoCreatedPrintersOnly") != 0);
            }
        }

        /// <summary>
        /// Unlike the other switches in this class, its attribute default is true.
        /// </summary>
        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="AdminsCanManageClientPrinters", BasePath="Software\\Obrotro\\Ica", Default=true)]
        public Boolean AdminsCanManageClientPrinters {
            get {
                return (this.FindSetting<Int32>("AdminsCanManageClientPrinters") != 0);
            }
        }

        [PolicySettingAttribute(Phase=Phase.Machine, Path="PrintingSettings", Value="UsersCanManageClientPrinters", BasePath="Software\\Obrotro\\Ica", Default=false)]
        public Boolean UsersCanManageClientPrinters {
            get {
                return (this.FindSetting<Int32>("UsersCanManageClientPrinters") != 0);
            }
        }
    }
}
