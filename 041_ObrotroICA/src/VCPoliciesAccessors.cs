/*
 * Exposes user-phase group policy values under the "VCPolicies" path as typed read-only
 * properties: bandwidth limits as ints, redirection switches as bools, and one list of USB device
 * rules. Each property carries a PolicySetting attribute giving its path, value name and default,
 * and its getter passes that same name to the inherited FindSetting. A single process-wide
 * instance is created through Initialize, which can switch caching to preload before calling Init.
 * The public constructors instead build separate instances, for one session or with chosen locking
 * and caching, and they also call Init last.
 */
using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

#region general setting class

namespace Obrotro.ICA
{
	public class VCPoliciesAccessors : PolicySettingsBase
	{
		/// <summary>
		/// Publically visible singleton with current machine and user policy settings.
		/// </summary>
		public static VCPoliciesAccessors Settings { get; private set; }

		/// <summary>
		/// Same as Initialize(false), so the shared instance keeps its default caching.
		/// </summary>
		public static void Initialize()
		{
			Initialize(false);
		}

		public static void Initialize(bool preload)
		{
			// A second call throws instead of replacing Settings, and nothing here clears it, so
			// Initialize may succeed only once per process.
			if (Settings != null)
			{
				throw new InvalidOperationException(
					"VCPoliciesAccessors.Initialize called repeatedly");
			}

			// Uses the private constructor, which skips Init, so Caching can still be changed
			// before Init runs.
			Settings = new VCPoliciesAccessors();
			if (preload == true)
			{
				Settings.Caching = CacheSetting.Preload;
			}
			// Init runs only after the caching choice, so a preload request is already set when it
			// runs.
			Settings.Init();
		}

		/// <summary>
		/// Builds a standalone instance that does not touch the shared Settings; ExplicitSession is
		/// assigned before Init so Init runs with that session set.
		/// </summary>
		public VCPoliciesAccessors( int sessionId ) : base()
		{
			this.ExplicitSession = sessionId;
			Init();
		}

		/// <summary>
		/// Locking and Caching are both set before Init, the same order Initialize follows for
		/// Caching.
		/// </summary>
		public VCPoliciesAccessors( LockSetting locking, CacheSetting caching )
		{
			this.Locking = locking;
			this.Caching = caching;
			Init();
		}

		/// <summary>
		/// Does not call Init; it is used only by Initialize, which calls Init itself once caching
		/// is chosen.
		/// </summary>
		private VCPoliciesAccessors() { }

		#region Settings

		/// <summary>
		/// For every int property in this region, the key passed to FindSetting is the same string
		/// as the attribute's Value, and the declared default is 0, so renaming a setting means
		/// changing both strings together.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitOverallBw", Default = 0)]
		public int LimitOverallBw
		{ get { return FindSetting<int>( "LimitOverallBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitPrinterBw", Default = 0)]
		public int LimitPrinterBw
		{ get { return FindSetting<int>( "LimitPrinterBw" ); } }

		/// <summary>
		/// The Percent settings are read as plain ints, and nothing here checks that they fall
		/// between 0 and 100.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitPrinterBwPercent", Default = 0)]
		public int LimitPrinterBwPercent
		{ get { return FindSetting<int>( "LimitPrinterBwPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitCdmBw", Default = 0)]
		public int LimitCdmBw
		{ get { return FindSetting<int>( "LimitCdmBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitCdmBwPercent", Default = 0)]
		public int LimitCdmBwPercent
		{ get { return FindSetting<int>( "LimitCdmBwPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitLptBw", Default = 0)]
		public int LimitLptBw
		{ get { return FindSetting<int>( "LimitLptBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitLptBwPercent", Default = 0)]
		public int LimitLptBwPercent
		{ get { return FindSetting<int>( "LimitLptBwPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitComBw", Default = 0)]
		public int LimitComBw
		{ get { return FindSetting<int>( "LimitComBw" ); } }

		/// <summary>
		/// This value name is spelled with "BW" in capitals, unlike LimitComBw; the lookup key must
		/// keep exactly this spelling to match the attribute.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitComBWPercent", Default = 0)]
		public int LimitComBWPercent
		{ get { return FindSetting<int>( "LimitComBWPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitClipbdBW", Default = 0)]
		public int LimitClipbdBW
		{ get { return FindSetting<int>( "LimitClipbdBW" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitClipbdBWPercent", Default = 0)]
		public int LimitClipbdBWPercent
		{ get { return FindSetting<int>( "LimitClipbdBWPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitAudioBw", Default = 0)]
		public int LimitAudioBw
		{ get { return FindSetting<int>( "LimitAudioBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitAudioBwPercent", Default = 0)]
		public int LimitAudioBwPercent
		{ get { return FindSetting<int>( "LimitAudioBwPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitTwainBw", Default = 0)]
		public int LimitTwainBw
		{ get { return FindSetting<int>( "LimitTwainBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitTwainBwPercent", Default = 0)]
		public int LimitTwainBwPercent
		{ get { return FindSetting<int>( "LimitTwainBwPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitUSBBw", Default = 0)]
		public int LimitUSBBw
		{ get { return FindSetting<int>( "LimitUSBBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitUSBBwPercent", Default = 0)]
		public int LimitUSBBwPercent
		{ get { return FindSetting<int>( "LimitUSBBwPercent" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitRAVEBw", Default = 0)]
		public int LimitRAVEBw
		{ get { return FindSetting<int>( "LimitRAVEBw" ); } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "LimitRAVEBwPercent", Default = 0)]
		public int LimitRAVEBwPercent
		{ get { return FindSetting<int>( "LimitRAVEBwPercent" ); } }

		/// <summary>
		/// The switches are stored as ints and turned into bools: 0 gives false, and any other
		/// value, such as 1 or 2, gives true. The attribute's default is false.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowAudioRedirection", Default = false)]
		public bool AllowAudioRedirection
		{ get { return FindSetting<int>( "AllowAudioRedirection" ) != 0; } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowComPortRedirection", Default = false)]
		public bool AllowComPortRedirection
		{ get { return FindSetting<int>( "AllowComPortRedirection" ) != 0; } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowDriveRedir", Default = false)]
		public bool AllowDriveRedir
		{ get { return FindSetting<int>( "AllowDriveRedir" ) != 0; } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowLptPortRedirection", Default = false)]
		public bool AllowLptPortRedirection
		{ get { return FindSetting<int>( "AllowLptPortRedirection" ) != 0; } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowPrinterRedir", Default = false)]
		public bool AllowPrinterRedir
		{ get { return FindSetting<int>( "AllowPrinterRedir" ) != 0; } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowClipboardRedir", Default = false)]
		public bool AllowClipboardRedir
		{ get { return FindSetting<int>( "AllowClipboardRedir" ) != 0; } }

		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowUSBSupport", Default = false)]
		public bool AllowUSBSupport
		{ get { return FindSetting<int>( "AllowUSBSupport" ) != 0; } }

		/// <summary>
		/// The only setting that is not a scalar; it is read as a sequence of strings, and its
		/// declared default is an empty string array.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "USBDeviceRules", Default = new string[0])]
		public IEnumerable<string> USBDeviceRules
		{ get { return FindSetting<IEnumerable<string>>( "USBDeviceRules" ); } }

		/// <summary>
		/// Uses the same int-to-bool rule as the other switches, so any nonzero stored value
		/// enables it.
		/// </summary>
		[PolicySetting(Phase = Phase.User, Path = "VCPolicies", Value = "AllowPNPRedirection", Default = false)]
		public bool AllowPNPRedirection
		{ get { return FindSetting<int>( "AllowPNPRedirection" ) != 0; } }

		#endregion

	}
}
#endregion
