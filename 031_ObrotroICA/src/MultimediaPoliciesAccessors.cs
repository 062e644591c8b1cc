/*
 * Exposes multimedia policy values as typed read-only properties, each tagged with an attribute
 * giving its phase (user or machine), path, value name and default, and each read through the base
 * class's FindSetting by a string key. A single shared instance is created through the static
 * Initialize, which throws if called again and can switch caching to Preload before calling Init.
 * Other instances can be built for an explicit session or with chosen locking and caching, and
 * each of those constructors sets its options before calling Init. Boolean settings are fetched as
 * integers, and any non-zero value reads as true.
 */
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
	public class MultimediaPoliciesAccessors : PolicySettingsBase
	{
		/// <summary>
		/// Null until Initialize runs, and only Initialize assigns it.
		/// </summary>
		public static MultimediaPoliciesAccessors Settings { get; private set; }

		public static void Initialize()
		{
			// Forwards with preload false, so Caching keeps the value it already has.
			Initialize(false);
		}

		public static void Initialize(bool preload)
		{
			// Makes Settings a one-time assignment, so a second call throws instead of replacing
			// an instance that readers may already hold.
			if (Settings != null)
			{
				throw new System.InvalidOperationException("MultimediaPoliciesAccessors.Initialize called repeatedly");
			}

			Settings = new MultimediaPoliciesAccessors();
			if (preload)
			{
				// Set before Init runs, the same order the public constructors use for their
				// options.
				Settings.Caching = CacheSetting.Preload;
			}

			Settings.Init();
		}

		public MultimediaPoliciesAccessors(int sessionId)
		{
			// The session id is assigned before Init, as the other constructors do with their
			// options.
			ExplicitSession = sessionId;
			Init();
		}

		public MultimediaPoliciesAccessors(LockSetting locking, CacheSetting caching)
		{
			Locking = locking;
			Caching = caching;

			Init();
		}

		/// <summary>
		/// Used only by Initialize, which sets options and then calls Init itself; this constructor
		/// does not call Init.
		/// </summary>
		private MultimediaPoliciesAccessors()
		{
		}

		[PolicySettingAttribute(Phase = Phase.User,
			Path = "MultimediaPolicies", Value = "SoundQuality", Default = EnumSoundQuality.High)]
		public EnumSoundQuality SoundQuality
		{
			get
			{
				return FindSetting<EnumSoundQuality>("SoundQuality");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			Path = "MultimediaPolicies", Value = "AllowMicrophoneRedir", Default = true)]
		public bool AllowMicrophoneRedir
		{
			get
			{
				// The stored integer is turned into a bool, so 0 reads as false and 1 or 2 both
				// read as true.
				return 0 != FindSetting<int>("AllowMicrophoneRedir");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			Path = "MultimediaPolicies", Value = "EnableAudioPlugNPlay", Default = true)]
		public bool EnableAudioPlugNPlay
		{
			get
			{
				return 0 != FindSetting<int>("EnableAudioPlugNPlay");
			}
		}

		[PolicySettingAttribute(Phase = Phase.Machine,
			Path = "MultimediaPolicies", Value = "EnableRAVE", Default = true)]
		public bool EnableRAVE
		{
			get
			{
				return 0 != FindSetting<int>("EnableRAVE");
			}
		}

		[PolicySettingAttribute(Phase = Phase.Machine,
			Path = "MultimediaPolicies", Value = "RAVEBufferSize", Default = 5)]
		public int RAVEBufferSize
		{
			get
			{
				// Returned as stored, with no range check in this getter.
				return FindSetting<int>("RAVEBufferSize");
			}
		}

		[PolicySettingAttribute(Phase = Phase.Machine,
			Path = "MultimediaPolicies", Value = "UseDefaultBufferSize", Default = false)]
		public bool UseDefaultBufferSize
		{
			get
			{
				// Read the same way as the other flags, where any non-zero value means true.
				return 0 != FindSetting<int>("UseDefaultBufferSize");
			}
		}

		[PolicySettingAttribute(Phase = Phase.Machine,
			Path = "MultimediaPolicies", Value = "EnableConferencing", Default = true)]
		public bool EnableConferencing
		{
			get
			{
				return 0 != FindSetting<int>("EnableConferencing");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			Path = "MultimediaPolicies", Value = "HDXFlashEnable", Default = true)]
		public bool HDXFlashEnable
		{
			get
			{
				return 0 != FindSetting<int>("HDXFlashEnable");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			Path = "MultimediaPolicies", Value = "HDXFlashDefaultBehavior", Default = EnumFlashBehavior.Enable)]
		public EnumFlashBehavior HDXFlashDefaultBehavior
		{
			get
			{
				return FindSetting<EnumFlashBehavior>("HDXFlashDefaultBehavior");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashBackwardsCompatibility", Default = true)]
		public bool HDXFlashBackwardsCompatibility
		{
			get
			{
				return 0 != FindSetting<int>("HDXFlashBackwardsCompatibility");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashEnableLogging", Default = true)]
		public bool HDXFlashEnableLogging
		{
			get
			{
				return 0 != FindSetting<int>("HDXFlashEnableLogging");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashLatencyThreshold", Default = 30)]
		public int HDXFlashLatencyThreshold
		{
			get
			{
				return FindSetting<int>("HDXFlashLatencyThreshold");
			}
		}

		/// <summary>
		/// The attribute's Value is "HDXFlashPerURLBlacklist", but FindSetting is keyed by the
		/// property name "HDXFlashUrlCompatibilityList". The default is a one-element array holding
		/// an empty string, not an empty list.
		/// </summary>
		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashPerURLBlacklist", Default = new string[] { "" })]
		public System.Collections.Generic.IEnumerable<string> HDXFlashUrlCompatibilityList
		{
			get
			{
				return FindSetting<System.Collections.Generic.IEnumerable<string>>("HDXFlashUrlCompatibilityList");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashServerSideContentFetchingWhitelist", Default = new string[] { "" })]
		public System.Collections.Generic.IEnumerable<string> HDXFlashServerSideContentFetchingWhitelist
		{
			get
			{
				// Here the FindSetting key matches both the property name and the attribute's
				// Value.
				return FindSetting<System.Collections.Generic.IEnumerable<string>>("HDXFlashServerSideContentFetchingWhitelist");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashPerURLColorList", Default = new string[] { "" })]
		public System.Collections.Generic.IEnumerable<string> HDXFlashUrlColorList
		{
			get
			{
				// As with the compatibility list, the key is the property name, not the
				// attribute's "HDXFlashPerURLColorList".
				return FindSetting<System.Collections.Generic.IEnumerable<string>>("HDXFlashUrlColorList");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "HDXFlashIntelligentFallback", Default = true)]
		public bool HDXFlashIntelligentFallback
		{
			get
			{
				return 0 != FindSetting<int>("HDXFlashIntelligentFallback");
			}
		}

		[PolicySettingAttribute(Phase = Phase.User,
			 Path = "MultimediaPolicies", Value = "AllowRtpAudio", Default = true)]
		public bool AllowRtpAudio
		{
			get
			{
				return 0 != FindSetting<int>("AllowRtpAudio");
			}
		}

		/// <summary>
		/// Machine-phase setting whose default packs both ends of the port range into one
		/// comma-separated string.
		/// </summary>
		[PolicySettingAttribute(Phase = Phase.Machine,
			 Path = "MultimediaPolicies", Value = "RtpAudioPortRange", Default = "16500,16509")]
		public string RtpAudioPortRange
		{
			get
			{
				// Returned as the raw string, with no splitting or parsing in this getter.
				return FindSetting<string>("RtpAudioPortRange");
			}
		}
	}
}
