using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

#region general setting class

namespace Obrotro.ICA
{
	public class VCPoliciesAccessors : PolicySettingsBase
	{
		public static void Initialize()
		{
			Initialize(false);
		}

		public static void Initialize(bool preload)
		{
			// Only one process-wide Settings instance may exist; a second Initialize call throws,
			// so callers must go through this once at startup.
			if (Settings != null)
			{
				throw new InvalidOperationException(
					"VCPoliciesAccessors.Initialize called repeatedly");
			}

			Settings = new VCPoliciesAccessors();
			// With preload, caching is set to immediate before Init runs, so the setting must be
			// assigned first to take effect during initialization.
			if (preload == true)
			{
				Settings.Caching = CacheSetting.CacheImmediate;
			}
			Settings.Init();
		}

		/// <summary>
		/// Reads policy for the given session rather than the current one; ExplicitSession is set
		/// before Init so initialization sees it.
		/// </summary>
		public VCPoliciesAccessors( int sessionId ) : base()
		{
			this.ExplicitSession = sessionId;
			Init();
		}

		/// <summary>
		/// Locking and caching are assigned before Init, which runs with them already in place.
		/// </summary>
		public VCPoliciesAccessors( LockSetting locking, CacheSetting caching )
		{
			this.Locking = locking;
			this.Caching = caching;
			Init();
		}

		/// <summary>
		/// Used only by the static Initialize, which sets Settings and Init itself.
		/// </summary>
		private VCPoliciesAccessors() { }

		#region Settings

		/// <summary>
		/// Each limit is read from the policy store on access, subject to the base class's caching.
		/// </summary>
		public int LimitOverallBw
		{ get { return FindSetting<int>( "LimitOverallBw" ); } }

		public int LimitPrinterBw
		{ get { return FindSetting<int>( "LimitPrinterBw" ); } }

		public int LimitPrinterBwPercent
		{ get { return FindSetting<int>( "LimitPrinterBwPercent" ); } }

		public int LimitCdmBw
		{ get { return FindSetting<int>( "LimitCdmBw" ); } }

		public int LimitCdmBwPercent
		{ get { return FindSetting<int>( "LimitCdmBwPercent" ); } }

		public int LimitLptBw
		{ get { return FindSetting<int>( "LimitLptBw" ); } }

		public int LimitLptBwPercent
		{ get { return FindSetting<int>( "LimitLptBwPercent" ); } }

		public int LimitComBw
		{ get { return FindSetting<int>( "LimitComBw" ); } }

		public int LimitComBWPercent
		{ get { return FindSetting<int>( "LimitComBWPercent" ); } }

		public int LimitClipbdBW
		{ get { return FindSetting<int>( "LimitClipbdBW" ); } }

		public int LimitClipbdBWPercent
		{ get { return FindSetting<int>( "LimitClipbdBWPercent" ); } }

		public int LimitAudioBw
		{ get { return FindSetting<int>( "LimitAudioBw" ); } }

		public int LimitAudioBwPercent
		{ get { return FindSetting<int>( "LimitAudioBwPercent" ); } }

		public int LimitTwainBw
		{ get { return FindSetting<int>( "LimitTwainBw" ); } }

		public int LimitTwainBwPercent
		{ get { return FindSetting<int>( "LimitTwainBwPercent" ); } }

		public int LimitUSBBw
		{ get { return FindSetting<int>( "LimitUSBBw" ); } }

		public int LimitUSBBwPercent
		{ get { return FindSetting<int>( "LimitUSBBwPercent" ); } }

		public int LimitRAVEBw
		{ get { return FindSetting<int>( "LimitRAVEBw" ); } }

		public int LimitRAVEBwPercent
		{ get { return FindSetting<int>( "LimitRAVEBwPercent" ); } }

		/// <summary>
		/// Stored as an integer; any nonzero value means the redirection is allowed.
		/// </summary>
		public bool AllowAudioRedirection
		{ get { return FindSetting<int>( "AllowAudioRedirection" ) != 0; } }

		public bool AllowComPortRedirection
		{ get { return FindSetting<int>( "AllowComPortRedirection" ) != 0; } }

		public bool AllowDriveRedir
		{ get { return FindSetting<int>( "AllowDriveRedir" ) != 0; } }

		public bool AllowLptPortRedirection
		{ get { return FindSetting<int>( "AllowLptPortRedirection" ) != 0; } }

		public bool AllowPrinterRedir
		{ get { return FindSetting<int>( "AllowPrinterRedir" ) != 0; } }

		public bool AllowClipboardRedir
		{ get { return FindSetting<int>( "AllowClipboardRedir" ) != 0; } }

		public bool AllowUSBSupport
		{ get { return FindSetting<int>( "AllowUSBSupport" ) != 0; } }

		public IEnumerable<string> USBDeviceRules
		{ get { return FindSetting<IEnumerable<string>>( "USBDeviceRules" ); } }

		public bool AllowPNPRedirection
		{ get { return FindSetting<int>( "AllowPNPRedirection" ) != 0; } }

		#endregion

	}
}
#endregion
