using System;

namespace Obrotro.ICA
{
  /// <summary>
  /// Class derived from PolicySettingsBase to expose settings to production code.
  /// </summary>
  ///
  public class SeamlessAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
  {
    /// <summary>
    /// Publically visible singleton with current machine and user policy settings.
    /// </summary>
    public static SeamlessAccessors Settings { get; private set; }

    /// <summary>
    /// Obligatory Initialize method
    /// Generates local Accessors (from the builder, if necessary, then from the registry on the local machine)
    /// </summary>
    ///
    public static void Initialize()
    {
      // Lazy loading: policy is read on the first request for a value, not here.
      Initialize(false);
    }

    /// <summary>
    /// Obligatory Initialize method
    /// Generates local Accessors (from the builder, if necessary, then from the registry on the local machine)
    /// </summary>
    /// <param name="preload">True if you wish to force loading from stored policy xml; false lazy loads the first time you request in Production (indirectly) a value.</param>
    /// 
    public static void Initialize(bool preload)
    {
      // Settings is the single shared instance; a second call would replace state other callers
      // may already hold, so it throws InvalidOperationException instead of reinitializing.
      if (Settings != null)
        throw new System.InvalidOperationException("SeamlessAccessors.Initialize called repeatedly");

      Settings = new SeamlessAccessors();
      // Caching must be set before Init runs, since Init is what acts on the cache mode; setting
      // it afterwards would leave the lazy default in effect.
      if (preload)
        Settings.Caching = Obrotro.GroupPolicy.Accessors.CacheSetting.Preload;
      Settings.Init();
    }

    /// <summary>
    /// Constructor. Look up based upon explicit session id.
    /// </summary>
    /// 
    public SeamlessAccessors(int sessionId)
    {
      // ExplicitSession is assigned before Init so the lookup is bound to this session rather than
      // the calling one.
      ExplicitSession = sessionId;
      Init();
    }

    /// <summary>
    /// Constructor. Specify concurrency options.
    /// </summary>
    /// 
    public SeamlessAccessors(Obrotro.GroupPolicy.Accessors.LockSetting locking, Obrotro.GroupPolicy.Accessors.CacheSetting caching)
    {
      // Locking and caching are both assigned before Init, which reads them.
      Locking = locking;
      Caching = caching;
      Init();
    }

    /// <summary>
    /// Private so the shared instance is only built through Initialize, which calls Init after
    /// choosing the caching mode.
    /// </summary>
    private SeamlessAccessors()
    {
    }


    // ------------------------------------------------------------------------------------------
    /// <summary>
    /// Settings available in this module
    /// </summary>
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "SeamlessFlags", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int SeamlessFlags
    {
      get
      {
        return FindSetting<Int32>("SeamlessFlags");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "LogoffCheckIntervalWin16", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int LogoffCheckIntervalWin16
    {
      get
      {
        return FindSetting<Int32>("LogoffCheckIntervalWin16");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "WorkerFullCheckInterval", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int WorkerFullCheckInterval
    {
      get
      {
        return FindSetting<Int32>("WorkerFullCheckInterval");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "WorkerWaitInterval", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int WorkerWaitInterval
    {
      get
      {
        return FindSetting<Int32>("WorkerWaitInterval");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "LogoffCheckerStartupDelayInSeconds", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int LogoffCheckerStartupDelayInSeconds
    {
      get
      {
        return FindSetting<Int32>("LogoffCheckerStartupDelayInSeconds");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "LogoffCheckSysModules", BasePath = @"Software\Obrotro\Ica", Default = "")]
    public string LogoffCheckSysModules
    {
      get
      {
        return FindSetting<string>("LogoffCheckSysModules");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "PublishedAppCommandLineFlags", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int PublishedAppCommandLineFlags
    {
      get
      {
        return FindSetting<Int32>("PublishedAppCommandLineFlags");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "EnableDesktopWindowMonitoring", BasePath = @"Software\Obrotro\Ica", Default = false)]
    public bool EnableDesktopWindowMonitoring
    {
      get
      {
        // The policy stores this as an integer; any nonzero value, including negatives, reads as
        // true.
        return 0 != FindSetting<Int32>("EnableDesktopWindowMonitoring");
      }
    }
    [PolicySetting(Phase = Phase.Machine, Path = "Seamless", Value = "LogOffLingerDelayInSeconds", BasePath = @"Software\Obrotro\Ica", Default = 0)]
    public int LogOffLingerDelayInSeconds
    {
      get
      {
        return FindSetting<Int32>("LogOffLingerDelayInSeconds");
      }
    }
  }
}
