namespace Obrotro.ICA
{
	using System;
	using Obrotro.GroupPolicy.Accessors;

	/// <summary>Graphics settings accessors.</summary>
	public class GraphicsSettingsAccessors : PolicySettingsBase
	{
		/// <summary>
		/// Publically visible singleton with current machine and user policy settings.
		/// </summary>
		public static GraphicsSettingsAccessors Settings { get; private set; }

		/// <summary>Initialize.</summary>
		public static void Initialize()
		{
			Initialize(false);
		}

		/// <summary>Initialize.</summary>
		/// <param name="preload">Preload.</param>
		public static void Initialize(bool preload)
		{
			// Settings may hold only one global instance, so a second call throws instead of
			// replacing the accessors that other code already reads through Settings.
			if (Settings != null)
			{
				throw new InvalidOperationException("GraphicsSettingsAccessors.Initialize called repeatedly");
			}
			Settings = new GraphicsSettingsAccessors();
			if (preload)
			{
				// Caching has to be set before Init runs, because setting it afterwards would not
				// preload the values.
				Settings.Caching = CacheSetting.Preload;
			}
			Settings.Init();
		}

		/// <summary>Initializes a new instance of the GraphicsSettingsAccessors class.</summary>
		/// <param name="sessionId">Session id.</param>
		public GraphicsSettingsAccessors(int sessionId)
		{
			// The session id is set before Init so that the settings are read for this session.
			this.ExplicitSession = sessionId;
			Init();
		}

		/// <summary>Initializes a new instance of the GraphicsSettingsAccessors class.</summary>
		/// <param name="locking">Locking.</param>
		/// <param name="caching">Caching.</param>
		public GraphicsSettingsAccessors(LockSetting locking, CacheSetting caching)
		{
			Locking = locking;
			Caching = caching;
			Init();
		}

		private GraphicsSettingsAccessors() {}

		/// <summary>Gets SpeedScreen multimedia shadow disable.</summary>
		[PolicySetting(Phase = Phase.Machine, Path = "GraphicsSettings", Value = "SpeedScreenMultimediaShadowDisable", BasePath = @"Software\Obrotro\Ica", Default = false)]
		public bool SpeedScreenMultimediaShadowDisable
		{
			// Any nonzero policy value means the feature is disabled. Zero means multimedia
			// acceleration stays on while the session is shadowed.
			get { return FindSetting<int>("SpeedScreenMultimediaShadowDisable") != 0; }
		}

		/// <summary>Gets the speed browse chunk size.</summary>
		[PolicySetting(Phase = Phase.Machine, Path = "GraphicsSettings", Value = "SpeedBrowseChunkSize", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public int SpeedBrowseChunkSize
		{
			get { return FindSetting<int>("SpeedBrowseChunkSize"); }
		}

		/// <summary>Gets the outstanding data percent.</summary>
		[PolicySetting(Phase = Phase.Machine, Path = "GraphicsSettings", Value = "OutstandingDataPercent", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public int OutstandingDataPercent
		{
			get { return FindSetting<int>("OutstandingDataPercent"); }
		}
	}
}
