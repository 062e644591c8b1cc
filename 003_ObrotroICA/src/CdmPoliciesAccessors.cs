using System;
using System.Linq;

using Obrotro.ICA;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
	/// <summary>
	/// Provides access to the settings of the <c>CDMPolicies</c> computer policy space as defined by the GroupPolicy engine.
	/// </summary>
	/// <seealso cref="PolicySettingsBase"/>
	public class CdmPoliciesAccessors : PolicySettingsBase
	{
		/// <summary>
		/// Publically visible singleton with current machine and user policy settings.
		/// </summary>
		public static CdmPoliciesAccessors Settings { get; private set; }

		/// <summary>
		/// Creates the singleton instance, <c>CdmPoliciesAccessors.Settings</c> and initializes it.<br />
		/// <br />
		/// This method <b>must</b> be called early in the process (usually after logging, if enabled) and
		/// before attempting to access the singleton. An exception thrown anywhere from this method will indicate a GPO
		/// configuration problem, or an unexpected error from GPO API.
		///
		/// </summary>
		/// <seealso cref="Initialize(bool)"/>
		/// <exception cref="Obrotro.GroupPolicy.Accessors.PolicySeriousError">The infrastructure was not properly installed.</exception>
		/// <exception cref="System.Security.SecurityException">The process does not have the basic trust level.</exception>
		/// <exception cref="System.UnauthorizedAccessException">The process does not have systemwide read access to the GroupPolicy store.</exception>
		/// <exception cref="System.IO.IOException">An unexpected error occured while initializing GPMC.</exception>
		public static void Initialize()
		{
			// Defers every policy read until its first access.
			Initialize(false);
		}

		/// <summary>
		/// Creates the singleton instance, <c>CdmPoliciesAccessors.Settings</c> and initializes it.<br />
		/// <br />
		/// This method <b>must</b> be called early in the process (usually after logging, if enabled) and
		/// before attempting to access the singleton. An exception thrown anywhere from this method will indicate a GPO
		/// configuration problem, or an unexpected error from GPO API.
		///
		/// </summary>
		/// <param name="preload">Pass preload==true to preload all policy values when initializing. The default is false.<br />
		/// Using preload reads (and caches) all values now, instead of being deferred until needed. This allows logging all the policy values, and potentially results in fewer hits when accessing values later on, because they are already in cache.<br />
		/// Using preload is recommended only in applications that are quickly going to use many or all the policies. Deferring policy reads until needed allows faster startup because many policies may not be needed at all, so reading them now is a waste.<br />
		/// If preload is false, a policy value is not read (and cached) until it's <i>first</i> accessed; from then on it will be in cache, engage just as quickly as when preloaded.
		///</param>
		/// <seealso cref="Initialize()"/>
		/// <exception cref="Obrotro.GroupPolicy.Accessors.PolicySeriousError">The infrastructure was not properly installed.</exception>
		/// <exception cref="System.Security.SecurityException">The process does not have the basic trust level.</exception>
		/// <exception cref="System.UnauthorizedAccessException">The process does not have systemwide read access to the GroupPolicy store.</exception>
		/// <exception cref="System.IO.IOException">An unexpected error occured while initializing GPMC.</exception>
		public static void Initialize(bool preload)
		{
			// A second call throws rather than replacing the singleton, so callers holding the
			// first instance never see a different object.
			if (CdmPoliciesAccessors.Settings != null)
				throw new InvalidOperationException("CdmPoliciesAccessors.Initialize called repeatedly");

			// The private constructor leaves Init to the caller, so Caching can be set before any
			// values are read.
			Settings = new CdmPoliciesAccessors();

			// Caching must be set before Init runs; setting Preload afterwards would not load
			// values that Init had already skipped.
			if (preload)
				Settings.Caching = CacheSetting.Preload;

			// Settings is assigned before Init, so if Init throws the singleton stays non-null and
			// a retry hits the repeated-call exception instead.
			Settings.Init();
        }

        /// <summary>
        /// Creates an instance of a class to retrieve policies for a session that is already established.
        /// </summary>
        /// <param name="sessionId">The session ID is used to retrieve information that is not available in the client.</param>
        /// <exception cref="Obrotro.GroupPolicy.Accessors.PolicySeriousError">The infrastructure was not properly installed.</exception>
        /// <exception cref="System.Security.SecurityException">The process does not have the basic trust level.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The process does not have systemwide read access to the GroupPolicy store.</exception>
        /// <exception cref="System.IO.IOException">An unexpected error occurred while initializing GPMC.</exception>
        public CdmPoliciesAccessors(int sessionId)
        {
            // The session must be set before Init so that initialization reads the policies for
            // that session.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Creates an instance of a class to read policies and allows customization of the various interelated properties.
        /// </summary>
        /// <param name="locking">Allows locking policy sets when reading.</param>
        /// <param name="caching">Allows caching policy sets at various levels.</param>
        /// <exception cref="Obrotro.GroupPolicy.Accessors.PolicySeriousError">The infrastructure was not properly installed.</exception>
        /// <exception cref="System.Security.SecurityException">The process does not have the basic trust level.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The process does not have systemwide read access to the GroupPolicy store.</exception>
        /// <exception cref="System.IO.IOException">An unexpected error occured while initializing GPMC.</exception>
        public CdmPoliciesAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are applied before Init because Init is the step that uses them.
            this.Locking = locking;
            this.Caching = caching;
            Init();
        }

        /// <summary>
        /// Only Initialize uses this constructor, and it calls Init itself after choosing the
        /// caching mode.
        /// </summary>
        private CdmPoliciesAccessors()
            : base()
        { }
#region CDMPolicies singleton properties

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "AutoConnectDrives", Default = false)]
		public bool AutoConnectDrives
		{
			get
			{
				// Any nonzero stored value counts as enabled; for example 1 and -1 both give true,
				// and only 0 gives false.
				return FindSetting<int>("AutoConnectDrives") != 0;
			}
		} /* AutoConnectDrives */

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "AllowCdromDrives", Default = false)]
		public bool AllowCdromDrives
		{
			get
			{
				return FindSetting<int>("AllowCdromDrives") != 0;
			}
		} /* AllowCdromDrives */

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "AllowFixedDrives", Default = false)]
		public bool AllowFixedDrives
		{
			get
			{
				return FindSetting<int>("AllowFixedDrives") != 0;
			}
		} /* AllowFixedDrives */

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "AllowFloppyDrives", Default = false)]
		public bool AllowFloppyDrives
		{
			get
			{
				return FindSetting<int>("AllowFloppyDrives") != 0;
			}
		} /* AllowFloppyDrives */

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "AllowNetworkDrives", Default = false)]
		public bool AllowNetworkDrives
		{
			get
			{
				return FindSetting<int>("AllowNetworkDrives") != 0;
			}
		} /* AllowNetworkDrives */

		/// <summary>
		/// The property name keeps the spelling of the policy value name it reads, so renaming it
		/// would break lookup by that key.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "AllowRemoveableDrives", Default = false)]
		public bool AllowRemoveableDrives
		{
			get
			{
				return FindSetting<int>("AllowRemoveableDrives") != 0;
			}
		} /* AllowRemoveableDrives */

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "UseAsyncWrites", Default = false)]
		public bool UseAsyncWrites
		{
			get
			{
				// Like the other properties, this reads through the cache chosen at construction,
				// so with Preload it comes from values read at Init.
				return FindSetting<int>("UseAsyncWrites") != 0;
			}
		} /* UseAsyncWrites */

		[PolicySetting(Phase = Phase.User, Path = "CDMPolicies", Value = "ReadOnlyMappedDrive", Default = false)]
		public bool ReadOnlyMappedDrive
		{
			get
			{
				// A nonzero value means mapped drives are read-only; the Allow properties decide
				// which drive kinds are mapped at all.
				return FindSetting<int>("ReadOnlyMappedDrive") != 0;
			}
		} /* ReadOnlyMappedDrive */

		#endregion CDMPolicies singleton properties
	} /* CdmPoliciesAccessors */
} /* Obrotro.ICA */
