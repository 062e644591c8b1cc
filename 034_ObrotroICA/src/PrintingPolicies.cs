/*
 * Exposes the user-phase printing policies as typed read-only properties, each tagged with a
 * PolicySetting attribute that gives the "PrintingPolicies" path, the value name and a default.
 * Callers either call Initialize once to build the shared Settings instance, or construct their
 * own instance for one session or with chosen locking and caching; every path sets its options
 * first and then calls Init. Each getter fetches its value through FindSetting under the same name
 * as the attribute's Value. The enums after the class type the enum-valued settings.
 */
using System.Collections.Generic;

namespace Obrotro.ICA
{
  #region Header
  using System;
  using System.Collections;
  using System.Collections.Generic;

  using Obrotro.GroupPolicy.Accessors;

  #endregion Header

  public class PrintingPoliciesAccessors : PolicySettingsBase
  {
    /// <summary>
    /// Stays null until Initialize runs, and Initialize assigns it at most once.
    /// </summary>
    public static PrintingPoliciesAccessors Settings { get; private set; }
    public static void Initialize()
    {
      // Same as Initialize(false): Caching is left as the private constructor leaves it.
      Initialize(false);
    }
    public static void Initialize(bool preload)
    {
      // A second call throws instead of replacing the instance that earlier callers already hold.
      if (Settings != null)
        throw new InvalidOperationException("PrintingPoliciesAccessors.Initialize called repeatedly");

      // Settings is assigned before Init runs, so if Init throws, Settings stays set and any later
      // Initialize call hits the guard above.
      Settings = new PrintingPoliciesAccessors();
      // Caching must be set before Init so that Init sees the preload choice.
      if (preload)
        Settings.Caching = CacheSetting.Preload;
      Settings.Init();
    }

    /// <summary>
    /// Builds a separate instance for one session; it is not stored in Settings. ExplicitSession is
    /// set before Init for the same ordering reason as in Initialize.
    /// </summary>
    public PrintingPoliciesAccessors(int sessionId)
    {
      this.ExplicitSession = sessionId;
      this.Init();
    }

    /// <summary>
    /// Locking and caching are applied before Init runs.
    /// </summary>
    public PrintingPoliciesAccessors(LockSetting locking, CacheSetting caching)
    {
      this.Locking = locking;
      this.Caching = caching;
      this.Init();
    }

    /// <summary>
    /// Does not call Init itself; Initialize calls Init after it has set any options.
    /// </summary>
    private PrintingPoliciesAccessors() { }

    #region PrintingPolicies Block
    /// <summary>
    /// The default is a one-element array holding an empty string, not an empty sequence.
    /// </summary>
    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"PrinterAssignments", Default = new string[]{ "" })]
    public IEnumerable<string> PrinterAssignments { get { return this.FindSetting<IEnumerable<string>>("PrinterAssignments"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"AutoCreateClientPrinters", Default = AutoCreateClientPrintersEnum.All)]
    public AutoCreateClientPrintersEnum AutoCreateClientPrinters { get { return this.FindSetting<AutoCreateClientPrintersEnum>("AutoCreateClientPrinters"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"ClientPrinterNames", Default = ClientPrinterNamesEnum.StandardPrinterNames)]
    public ClientPrinterNamesEnum ClientPrinterNames { get { return this.FindSetting<ClientPrinterNamesEnum>("ClientPrinterNames"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"RetainPrinterProperties", Default = RetainPrinterPropertiesEnum.FallbackToHost)]
    public RetainPrinterPropertiesEnum RetainPrinterProperties { get { return this.FindSetting<RetainPrinterPropertiesEnum>("RetainPrinterProperties"); } }

    /// <summary>
    /// Boolean policies are read as int and compared with zero, so any nonzero value, such as 1 or
    /// -1, gives true. Here the attribute default is true.
    /// </summary>
    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"AllowDirectConnectToPrintServer", Default = true)]
    public bool AllowDirectConnectToPrintServer { get { return this.FindSetting<int>("AllowDirectConnectToPrintServer") != 0; } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"AllowInboxDriverAutoInstall", Default = true)]
    public bool AllowInboxDriverAutoInstall { get { return this.FindSetting<int>("AllowInboxDriverAutoInstall") != 0; } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"UPDUsage", Default = UPDUsageEnum.FallbackToUPD)]
    public UPDUsageEnum UPDUsage { get { return this.FindSetting<UPDUsageEnum>("UPDUsage"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"DefaultClientPrinter", Default = "ClientDefault")]
    public string DefaultClientPrinter { get { return this.FindSetting<string>("DefaultClientPrinter"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"SessionPrinters", Default = new string[]{ "" })]
    public IEnumerable<string> SessionPrinters { get { return this.FindSetting<IEnumerable<string>>("SessionPrinters"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"DriverMappingList", Default = new string[]{ "" })]
    public IEnumerable<string> DriverMappingList { get { return this.FindSetting<IEnumerable<string>>("DriverMappingList"); } }

    /// <summary>
    /// The value is one string of names separated by semicolons, returned as-is without being
    /// split.
    /// </summary>
    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"UPDDriverPreference", Default = "EMF;XPS;PCL5c;PCL4;PS")]
    public string UPDDriverPreference { get { return this.FindSetting<string>("UPDDriverPreference"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"AutoCreateGenericUPDPrinter", Default = false)]
    public bool AutoCreateGenericUPDPrinter { get { return this.FindSetting<int>("AutoCreateGenericUPDPrinter") != 0; } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"AllowRetainedRestoredClientPrinters", Default = true)]
    public bool AllowRetainedRestoredClientPrinters { get { return this.FindSetting<int>("AllowRetainedRestoredClientPrinters") != 0; } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"ErrorLoggingPreference", Default = ErrorLoggingPreferenceEnum.LogErrorsAndWarnings)]
    public ErrorLoggingPreferenceEnum ErrorLoggingPreference { get { return this.FindSetting<ErrorLoggingPreferenceEnum>("ErrorLoggingPreference"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"UniversalPrintingPreviewPreference", Default = UniversalPrintingPreviewPreferenceEnum.GenericOffAutoCreatedOff)]
    public UniversalPrintingPreviewPreferenceEnum UniversalPrintingPreviewPreference { get { return this.FindSetting<UniversalPrintingPreviewPreferenceEnum>("UniversalPrintingPreviewPreference"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"SynchronousCreate", Default = false)]
    public bool SynchronousCreate { get { return this.FindSetting<int>("SynchronousCreate") != 0; } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"DPILimit", Default = DPILimitEnum.Unlimited)]
    public DPILimitEnum DPILimit { get { return this.FindSetting<DPILimitEnum>("DPILimit"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"ImageCompressionLimit", Default = ImageCompressionTypeEnum.LosslessCompression)]
    public ImageCompressionTypeEnum ImageCompressionLimit { get { return this.FindSetting<ImageCompressionTypeEnum>("ImageCompressionLimit"); } }

    /// <summary>
    /// The value is one string of comma-separated Name=Value pairs, returned unparsed.
    /// </summary>
    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"UPDCompressionDefaults", Default = "ImageCompression=StandardQuality,HeavyweightCompression=False,ImageCaching=True,FontCaching=True,AllowNonAdminsToModify=False")]
    public string UPDCompressionDefaults { get { return this.FindSetting<string>("UPDCompressionDefaults"); } }

    [PolicySetting(Phase = Phase.User, Path = @"PrintingPolicies", Value = @"EMFProcessingMode", Default = EMFProcessingModeTypeEnum.SpoolDirectlyToPrinter)]
    public EMFProcessingModeTypeEnum EMFProcessingMode { get { return this.FindSetting<EMFProcessingModeTypeEnum>("EMFProcessingMode"); } }

    #endregion PrintingPolicies Block
  }


  /// <summary>
  /// Members take the implicit values 0 to 3, so the default All is 3.
  /// </summary>
  public enum AutoCreateClientPrintersEnum
  {
    None,
    DefaultOnly,
    LocalOnly,
    All
  }

  public enum ClientPrinterNamesEnum
  {
    StandardPrinterNames,
    LegacyPrinterNames
  }

  /// <summary>
  /// Unlimited is 0, so a stored zero maps to the default. The other members hold their resolution
  /// as the numeric value, for example MediumResolution is 600.
  /// </summary>
  public enum DPILimitEnum
  {
    Draft=150,
    LowResolution=300,
    MediumResolution=600,
    HighResolution=1200,
    Unlimited=0
  }

  /// <summary>
  /// Values are explicit, and the default SpoolDirectlyToPrinter is 0.
  /// </summary>
  public enum EMFProcessingModeTypeEnum
  {
    ReprocessEMFsForPrinter=1,
    SpoolDirectlyToPrinter=0
  }

  /// <summary>
  /// Implicit values 0 to 2; the default LogErrorsAndWarnings is 1.
  /// </summary>
  public enum ErrorLoggingPreferenceEnum
  {
    LogErrorsOnly,
    LogErrorsAndWarnings,
    DoNotLog
  }

  /// <summary>
  /// NoCompression is -1, which leaves LosslessCompression, the default, at 0. Values then rise
  /// from MinimumCompression at 1 to MaximumCompression at 3.
  /// </summary>
  public enum ImageCompressionTypeEnum
  {
    NoCompression=-1,
    LosslessCompression=0,
    MinimumCompression=1,
    MediumCompression=2,
    MaximumCompression=3
  }

  /// <summary>
  /// Implicit values 0 to 3; the default FallbackToHost is 2.
  /// </summary>
  public enum RetainPrinterPropertiesEnum
  {
    OnClient,
    OnHost,
    FallbackToHost,
    DoNotRetain
  }

  /// <summary>
  /// Implicit values 0 to 3; the default FallbackToUPD is 2.
  /// </summary>
  public enum UPDUsageEnum
  {
    NoUPD,
    UPDOnly,
    FallbackToUPD,
    FallbackToStandard
  }

  /// <summary>
  /// The four members cover every on/off pairing of the generic and auto-created printers. The
  /// default, with both off, is 0.
  /// </summary>
  public enum UniversalPrintingPreviewPreferenceEnum
  {
    GenericOffAutoCreatedOff,
    GenericOffAutoCreatedOn,
    GenericOnAutoCreatedOff,
    GenericOnAutoCreatedOn
  }

}
