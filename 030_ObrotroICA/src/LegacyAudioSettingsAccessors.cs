/*
 * Exposes a fixed set of machine-phase policy values for legacy audio, each declared by a
 * PolicySetting attribute and read through the base class's FindSetting. One shared instance is
 * published in the static Settings property by Initialize, which may be called only once. Callers
 * that need another session or other locking and caching settings use the public constructors,
 * which build separate instances and leave Settings untouched. Each constructor path sets its
 * options first and then calls Init.
 */
using System;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
	public class LegacyAudioSettingsAccessors : PolicySettingsBase
	{
		/// <summary>
		/// Publically visible singleton with current machine and user policy settings.
		/// </summary>
		public static LegacyAudioSettingsAccessors Settings { get; private set; }

		/// <summary>
		/// Only Initialize uses this constructor, so the shared instance keeps whatever Locking,
		/// ExplicitSession and Caching defaults the base class gives it, unless preload is
		/// requested.
		/// </summary>
		private LegacyAudioSettingsAccessors()
		{
		}

		public static void Initialize()
		{
			// Calling with no argument means no preload, so Caching keeps its base default.
			Initialize(false);
		}

		public static void Initialize(bool preload)
		{
			// The shared instance can be created only once: a second call throws before the
			// existing Settings is replaced.
			if (Settings != null)
				throw new InvalidOperationException("LegacyAudioSettingsAccessors.Initialize called repeatedly");

			Settings = new LegacyAudioSettingsAccessors();

			// Caching is switched to Preload before Init is called, which is the same order the
			// locking and caching constructor uses.
			if (preload)
				Settings.Caching = CacheSetting.Preload;

			Settings.Init();
		}

		/// <summary>
		/// Builds an independent instance for the given session; it is not stored in Settings, so
		/// it does not affect the shared singleton.
		/// </summary>
		public LegacyAudioSettingsAccessors(Int32 sessionId)
		{
			ExplicitSession = sessionId;
			Init();
		}

		/// <summary>
		/// Builds an independent instance with the caller's locking and caching options, assigned
		/// before Init runs.
		/// </summary>
		public LegacyAudioSettingsAccessors(LockSetting locking, CacheSetting caching)
		{
			Locking = locking;
			Caching = caching;
			Init();
		}


		///////////////////////////////////////////////////////////////////////
		// Public Members
		///////////////////////////////////////////////////////////////////////

		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "MinOutstandingBufferLimit", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 MinOutstandingBufferLimit
		{
			// The string passed to FindSetting matches the attribute's Value, so renaming one
			// without the other breaks the lookup.
			get { return FindSetting<Int32>("MinOutstandingBufferLimit"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "MaxOutstandingBufferLimit", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 MaxOutstandingBufferLimit
		{
			get { return FindSetting<Int32>("MaxOutstandingBufferLimit"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "SndRecSleep", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 SndRecSleep
		{
			get { return FindSetting<Int32>("SndRecSleep"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "FastAcknowledge", BasePath = @"Software\Obrotro\Ica", Default = false)]
		public Boolean FastAcknowledge
		{
			// Flags are read as Int32 and any nonzero value counts as true. For example, a stored
			// 2 gives true and 0 gives false, which matches the attribute's Default of false.
			get { return FindSetting<Int32>("FastAcknowledge") != 0; }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "SendSilence", BasePath = @"Software\Obrotro\Ica", Default = false)]
		public Boolean SendSilence
		{
			get { return FindSetting<Int32>("SendSilence") != 0; }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "CallbackDelta", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 CallbackDelta
		{
			get { return FindSetting<Int32>("CallbackDelta"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "EnableAdaptiveBuffer", BasePath = @"Software\Obrotro\Ica", Default = false)]
		public Boolean EnableAdaptiveBuffer
		{
			get { return FindSetting<Int32>("EnableAdaptiveBuffer") != 0; }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "EnablePCMGovernor", BasePath = @"Software\Obrotro\Ica", Default = false)]
		public Boolean EnablePCMGovernor
		{
			get { return FindSetting<Int32>("EnablePCMGovernor") != 0; }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "PCMOutputFormat", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 PCMOutputFormat
		{
			get { return FindSetting<Int32>("PCMOutputFormat"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "PCMSamplesPerSec", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 PCMSamplesPerSec
		{
			get { return FindSetting<Int32>("PCMSamplesPerSec"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "PCMChannels", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 PCMChannels
		{
			get { return FindSetting<Int32>("PCMChannels"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "PCMBitsPerSample", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 PCMBitsPerSample
		{
			get { return FindSetting<Int32>("PCMBitsPerSample"); }
		}
		[PolicySetting(Phase = Phase.Machine, Path = "LegacyAudioSettings", Value = "MaxOutstandingMillisecs", BasePath = @"Software\Obrotro\Ica", Default = 0)]
		public Int32 MaxOutstandingMillisecs
		{
			get { return FindSetting<Int32>("MaxOutstandingMillisecs"); }
		}
	}
}
