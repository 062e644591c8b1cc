/*
 * Exposes session-phase policy values under the Session path as typed read-only properties, each
 * looking its value up through the inherited FindSetting with the same name given in its
 * PolicySetting attribute. Initialize publishes a shared instance through the static Settings
 * property and can succeed only once. Further instances can be built for an explicit session or
 * with chosen locking and caching. The constructors that take arguments set their options first
 * and then call Init, while the parameterless constructor leaves Init to the caller.
 */
namespace Obrotro.Ica
{
    using Obrotro.GroupPolicy.Accessors;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Policy settings accessors for the Session Parameters category.
    /// </summary>
    public class SessionParametersAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static SessionParametersAccessors Settings { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionParametersAccessors"/> class.
        /// </summary>
        public SessionParametersAccessors()
        {
        }

        /// <summary>
        /// Initializes a new instance for the given session.
        /// </summary>
        /// <param name="sessionId">The session whose settings are read.</param>
        public SessionParametersAccessors(int sessionId)
        {
            // The session id is stored before Init runs, so it is already in place during
            // initialization; an instance built this way is separate from the shared Settings
            // instance.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Initializes a new instance with the given locking and caching.
        /// </summary>
        public SessionParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both options are assigned before Init, as in the session constructor, so they are
            // already set when Init runs.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Initializes settings.
        /// </summary>
        public static void Initialize()
        {
            // Passes false for preload, so this overload goes through the same single-use guard as
            // the other one and a second call of either throws.
            Initialize(false);
        }

        /// <summary>
        /// Initializes accessors for policy settings.
        /// </summary>
        /// <param name="preload">Preload flag; not used by this category.</param>
        /// <exception cref="InvalidOperationException">Initialize() is called repeatedly.</exception>
        public static void Initialize(bool preload)
        {
            // Settings is assigned only in this method, so a non-null value means an earlier call
            // already reached the assignment; the published instance is never replaced.
            if (Settings != null)
            {
                throw new InvalidOperationException("SessionParametersAccessors.Initialize called repeatedly");
            }

            // Settings is published before Init runs; if Init throws, Settings stays set, so a
            // later call to Initialize throws instead of retrying.
            Settings = new SessionParametersAccessors();
            Settings.Init();
        }

        /// <summary>
        /// Gets the AppNames setting.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "AppNames", BasePath = @"Software\Obrotro\Ica", Default = new string[0])]
        public IEnumerable<string> AppNames
        {
            get
            {
                // The key passed to FindSetting is the same text as the attribute's Value, as in
                // every property below; keep the two identical when renaming a setting. The
                // declared default is an empty string array.
                return this.FindSetting<IEnumerable<string>>("AppNames");
            }
        } // AppNames

        // The connection values of the session (copied from the PICA session parameters).
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientName { get { return this.FindSetting<string>("ClientName"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientAddress", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientAddress { get { return this.FindSetting<string>("ClientAddress"); } }

        /// <summary>
        /// Numeric settings here declare 0 as their default and return the int from FindSetting
        /// without conversion.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientBuildNumber", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientBuildNumber { get { return this.FindSetting<int>("ClientBuildNumber"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientVersion", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string ClientVersion { get { return this.FindSetting<string>("ClientVersion"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientHardwareId", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientHardwareId { get { return this.FindSetting<int>("ClientHardwareId"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientAddressFamily", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientAddressFamily { get { return this.FindSetting<int>("ClientAddressFamily"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ClientProductId", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ClientProductId { get { return this.FindSetting<int>("ClientProductId"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "EncryptionLevel", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int EncryptionLevel { get { return this.FindSetting<int>("EncryptionLevel"); } }

        /// <summary>
        /// HRes and VRes are returned as plain ints with a declared default of 0; this class
        /// applies no range check or scaling to them.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "HRes", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int HRes { get { return this.FindSetting<int>("HRes"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "VRes", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int VRes { get { return this.FindSetting<int>("VRes"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WorkDirectory", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string WorkDirectory { get { return this.FindSetting<string>("WorkDirectory"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIModuleVersionH", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIModuleVersionH { get { return this.FindSetting<int>("UIModuleVersionH"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIModuleFlags", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIModuleFlags { get { return this.FindSetting<int>("UIModuleFlags"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UIPreferredIconBPP", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int UIPreferredIconBPP { get { return this.FindSetting<int>("UIPreferredIconBPP"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "PublishedName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string PublishedName { get { return this.FindSetting<string>("PublishedName"); } }

        /// <summary>
        /// The stored value is read as an int and turned into a bool by comparing it with zero, so
        /// 1 or any other nonzero value gives true and 0 gives false. The attribute's declared
        /// default is the bool false rather than an int.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "WanScalersPresent", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool WanScalersPresent { get { return this.FindSetting<int>("WanScalersPresent") != 0; } }

        /// <summary>
        /// Same int-to-bool conversion as WanScalersPresent: a stored 1 makes IsPublishedApp true,
        /// and a stored 0 makes it false.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "IsPublishedApp", BasePath = @"Software\Obrotro\Ica", Default = false)]
        public bool IsPublishedApp { get { return this.FindSetting<int>("IsPublishedApp") != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "InitialProgram", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string InitialProgram { get { return this.FindSetting<string>("InitialProgram"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "DesktopName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string DesktopName { get { return this.FindSetting<string>("DesktopName"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "OEMID", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string OEMID { get { return this.FindSetting<string>("OEMID"); } }

        /// <summary>
        /// String settings such as UserName declare an empty string as their default and are
        /// returned just as FindSetting gives them.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "UserName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string UserName { get { return this.FindSetting<string>("UserName"); } }

        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "DomainName", BasePath = @"Software\Obrotro\Ica", Default = "")]
        public string DomainName { get { return this.FindSetting<string>("DomainName"); } }

        /// <summary>
        /// This is the last setting of the category. Like the others it uses Phase.Session, the
        /// Session path and the same base path, and a new property should copy these along with a
        /// key that matches its Value.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Session", Value = "ProtocolType", BasePath = @"Software\Obrotro\Ica", Default = 0)]
        public int ProtocolType { get { return this.FindSetting<int>("ProtocolType"); } }
    } // SessionParametersAccessors
} // Obrotro.Ica
