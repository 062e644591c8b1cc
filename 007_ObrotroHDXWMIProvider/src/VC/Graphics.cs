/*
 * Collects Thinwire graphics data for one session. It combines policy settings with live
 * performance counters queried from the channel driver. The constructor first initialises the
 * channel, then loads policies, and reads component counters only when the channel is present.
 * _Component opens the virtual channel in the way that suits the session type, issues a single
 * query IOCTL into an unmanaged buffer, and copies the result into READ_PERFORMANCE_DATA. Active
 * reports Unknown unless that query succeeded.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.HDX.WMI.Provider.x32;
using Obrotro.HDX.WMI.Provider.Wfapi;
using Obrotro.ICA;

namespace Obrotro.HDX.WMI.Provider.VC
{
	/// <summary>
	/// Each failure in the constructor only writes to LastError, so a partially loaded object can
	/// still be used.
	/// </summary>
	internal class Graphics : VirtualChannel
	{
		#region Objects
		public Graphics._Component Component = new Graphics._Component();
		public Graphics._Policy Policy = new Graphics._Policy();
		#endregion

		public Graphics(UInt32 sessionID)
		{
			try
			{
				// The channel name includes two trailing spaces. Component.Load below is passed
				// the same padded string.
				this.Init("Thinwire", "CTXTW  ", null, sessionID);
			}
			catch(Exception ex)
			{
				this.LastError = ex.Message;
			}

			#region Policy
			try
			{
				this.Policy.Load(sessionID);
			}
			catch(Exception e)
			{
				this.LastError = "Failed to load policy data from Thinwire: " + e.Message;
			}
			#endregion

			#region Component data
			// Component data is skipped when Init did not mark the channel present. In that case
			// Component.IsValid stays false.
			if (this.Present)
			{
				try
				{
					this.Component.Load(sessionID, "CTXTW  ");
				}
				catch(Exception e)
				{
					this.LastError = "Failed to load component data from Thinwire: " + e.Message;
				}
			}
			#endregion
		}
		public override VirtualChannelActivity? Active
		{
			get
			{
				// in some environment, this channel is not applicable
				if (!this.Component.IsValid)
					return VirtualChannelActivity.Unknown;

				return (this.Component.CurrentFramesPerSecond > 0) ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
			}
		}

		public override bool IsAlwaysActive
		{
			get
			{
				// Graphics is only related to Thinwire and Thinwire is always avaible
				// so returning false.
				return false;
			}
		}

		#region Virtual Channel Components
		internal class _Component
		{
			/// <summary>
			/// It is declared as a class, so Marshal.PtrToStructure(IntPtr, object) can fill an
			/// existing instance. Each Boolean marshals as a 4-byte BOOL, so the 13 fields take 52
			/// bytes. The order must match the driver's output.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			[ComVisible(false)]
			internal class READ_PERFORMANCE_DATA
			{
				public UInt32 Reserved = 0;
				public UInt32 MaxFramesPerSecond = 0;
				public UInt32 CurrentFramesPerSecond = 0;
				public UInt32 WdEstimatedBandwidthKbps = 0;
				public Boolean NormalLossyCompressionOperational = false;
				public UInt32 NormalQualitySettingBeingUsed = 0;
				public Boolean ProgressiveCompressionOperational = false;
				public UInt32 ProgressiveQualitySettingBeingUsed = 0;
				public Boolean AdaptiveDisplayOperational = false;

				// introduced for FR1:
				public UInt32 MinFramesPerSecond = 0;
				public UInt32 MaxTransientQuality = 0;
				public UInt32 CurrentTransientQuality = 0;
				public UInt32 MinTransientQuality = 0;
			}

			/// <summary>
			/// This stays null until Load succeeds. Every getter below returns 0 or false while it
			/// is null.
			/// </summary>
			private READ_PERFORMANCE_DATA _data = null;
			public _Component()
			{
				this.IsValid = false;
			}
			public Boolean IsValid
			{
				get;
				private set;
			}
			public UInt32 MaxFramesPerSecond
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.MaxFramesPerSecond;
				}
			}
			public UInt32 CurrentFramesPerSecond
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.CurrentFramesPerSecond;
				}
			}
			public UInt32 WdEstimatedBandwidthKbps
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.WdEstimatedBandwidthKbps;
				}
			}
			public Boolean NormalLossyCompressionOperational
			{
				get
				{
					if (_data == null)
						return false;
					return _data.NormalLossyCompressionOperational;
				}
			}
			public UInt32 NormalQualitySettingBeingUsed
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.NormalQualitySettingBeingUsed;
				}
			}
			public Boolean ProgressiveCompressionOperational
			{
				get
				{
					if (_data == null)
						return false;
					return _data.ProgressiveCompressionOperational;
				}
			}
			public UInt32 ProgressiveQualitySettingBeingUsed
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.ProgressiveQualitySettingBeingUsed;
				}
			}
			public Boolean AdaptiveDisplayOperational
			{
				get
				{
					if (_data == null)
						return false;
					return _data.AdaptiveDisplayOperational;
				}
			}

			// introduced for FR1:
			public UInt32 MinFramesPerSecond
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.MinFramesPerSecond;
				}
			}
			public UInt32 MaxTransientQuality
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.MaxTransientQuality;
				}
			}
			public UInt32 CurrentTransientQuality
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.CurrentTransientQuality;
				}
			}
			public UInt32 MinTransientQuality
			{
				get
				{
					if (_data == null)
						return 0;
					return _data.MinTransientQuality;
				}
			}
			private UInt32 IOCTL_ICA_QUERY_PERFDATA_INFO()
			{
				// The arguments are passed unchanged to Ioctl._ICA_CTL_PRIVATE_CODE, which builds
				// the control code.
				return Ioctl._ICA_CTL_PRIVATE_CODE(101, 3);
			}
			public void Load(UInt32 sessionId, string vcName)
			{
				IntPtr pWsHandle=IntPtr.Zero;
				IntPtr hChannel = IntPtr.Zero;
				IntPtr pIcaDeviceInfo = IntPtr.Zero;

				// xd sessions open the channel through PicaWsAPI and xa sessions through IcaWsAPI.
				// Any other session type leaves the handle zero, and Load throws just below.
				if (Session.Instance.CurrentSessionType == SessionType.xd)
				{
					pWsHandle = PicaWsAPI.PICAVirtualOpen(IntPtr.Zero, sessionId, vcName);
				}
				else if (Session.Instance.CurrentSessionType == SessionType.xa)
				{
					pWsHandle = IcaWsAPI.CtxWSVirtualChannelOpen(IntPtr.Zero, sessionId, vcName);
				}

				if (pWsHandle == IntPtr.Zero)
					throw new Exception("Fail to open virtual channel");

				try
				{
					// On xd the opened handle is used directly for the IOCTL. On xa a file handle
					// has to be fetched from the channel first. A zero handle skips the query
					// without throwing, so IsValid stays false.
					if (Session.Instance.CurrentSessionType == SessionType.xd)
					{
						hChannel = pWsHandle;
					}
					else if (Session.Instance.CurrentSessionType == SessionType.xa)
					{
						hChannel = IcaWsAPI.CtxWSGetFileHandleFromChannel(pWsHandle);
					}

					if (hChannel != IntPtr.Zero)
					{
						READ_PERFORMANCE_DATA data = new READ_PERFORMANCE_DATA();
						// The output buffer is sized to the managed layout. A driver returning
						// more data would fail the call.
						int dataSize = Marshal.SizeOf(data);
						uint outBufferLength = (uint)dataSize;
						uint controlCode = this.IOCTL_ICA_QUERY_PERFDATA_INFO();
						uint bytesReturned = 0;

						pIcaDeviceInfo = Marshal.AllocHGlobal(dataSize);

						// query
						if (
							!Obrotro.Utils.Kernel32.Kernel32.DeviceIoControl(
							hChannel,
							controlCode,
							IntPtr.Zero,
							0,
							pIcaDeviceInfo,
							outBufferLength,
							ref bytesReturned,
							IntPtr.Zero
							))
						{
							throw new Exception("Error on IOCTL: " + Marshal.GetLastWin32Error());
						}
						else
						{
							// The buffer is copied into the existing data object, then stored.
							// IsValid is set only on this success path.
							Marshal.PtrToStructure(pIcaDeviceInfo, data);
						}

						_data = data;
						IsValid = true;
					}
				}
				finally
				{
					// The buffer is freed and the channel closed in finally. The close call
					// matches the open call chosen for the session type, and cleanup runs on both
					// success and failure.
					if (pIcaDeviceInfo != IntPtr.Zero)
						Marshal.FreeHGlobal(pIcaDeviceInfo);
					if (pWsHandle != IntPtr.Zero)
					{
						if (Session.Instance.CurrentSessionType == SessionType.xd)
						{
							Obrotro.Utils.Kernel32.Kernel32.CloseHandle(pWsHandle);
						}
						else if (Session.Instance.CurrentSessionType == SessionType.xa)
						{
							IcaWsAPI.CtxWSVirtualChannelClose(pWsHandle);
						}
					}
				}
			}
		}
		#endregion

		#region Virtual Channel Policies
		internal class _Policy
		{
			public UInt32 LossyCompressionLevel
			{
				get;
				set;
			}
			public bool LossyCompressionEnabled
			{
				get;
				set;
			}
			public bool LossyCompressionThreshold
			{
				get;
				set;
			}
			public UInt32 LossyCompressionThresholdBandwidth
			{
				get;
				set;
			}
			public UInt32 ProgressiveCompressionLevel
			{
				get;
				set;
			}
			public bool ProgressiveCompressionThreshold_Enabled
			{
				get;
				set;
			}
			public UInt32 ProgressiveCompressionThreshold
			{
				get;
				set;
			}
			public bool UseHeavyweightCompression
			{
				get;
				set;
			}
			public bool AllowImageCaching
			{
				get;
				set;
			}
			public bool AllowQueueandToss
			{
				get;
				set;
			}
			public string AllowSpeedFlash
			{
				get;
				set;
			}
			public bool DisplayDegradeNotifyUser
			{
				get;
				set;
			}
			public string DisplayDegradePolicy
			{
				get;
				set;
			}
			public bool EnableHeavyweightCompression
			{
				get;
				set;
			}
			public bool ExtraColorCompression
			{
				get;
				set;
			}
			public int ExtraColorCompressionThreshold
			{
				get;
				set;
			}
			public int MaxDisplayMemory
			{
				get;
				set;
			}
			public int PersistentCache
			{
				get;
				set;
			}
			public int FramesPerSecond
			{
				get;
				set;
			}
			/// <summary>
			/// The session id is cast to int for the accessors. Enum-valued policies are kept as
			/// their name strings.
			/// </summary>
			public void Load(UInt32 sessionID)
			{
				GraphicsPoliciesAccessors accessors = new GraphicsPoliciesAccessors((int)sessionID);

				this.LossyCompressionLevel = (UInt32)accessors.LossyCompressionLevel;
				this.LossyCompressionThresholdBandwidth = (UInt32)accessors.LossyCompressionThreshold;
				// LossyCompressionThreshold is always false here. The bandwidth value is read into
				// LossyCompressionThresholdBandwidth instead.
				this.LossyCompressionThreshold = false;
				this.ProgressiveCompressionLevel = (UInt32)accessors.ProgressiveCompressionLevel;
				this.ProgressiveCompressionThreshold = (UInt32)accessors.ProgressiveCompressionThreshold;
				// Both UseHeavyweightCompression and EnableHeavyweightCompression come from the
				// same accessor value, so they are always equal after Load.
				this.UseHeavyweightCompression = accessors.EnableHeavyweightCompression;
				this.AllowImageCaching = accessors.AllowImageCaching;
				this.AllowQueueandToss = accessors.AllowQueueandToss;
				this.AllowSpeedFlash = accessors.AllowSpeedFlash.ToString();
				this.DisplayDegradeNotifyUser = accessors.DisplayDegradeNotifyUser;
				this.DisplayDegradePolicy = accessors.DisplayDegradePolicy.ToString();
				this.EnableHeavyweightCompression = accessors.EnableHeavyweightCompression;
				this.ExtraColorCompression = accessors.ExtraColorCompression;
				this.ExtraColorCompressionThreshold = accessors.ExtraColorCompressionThreshold;
				this.FramesPerSecond = accessors.FramesPerSecond;
				this.MaxDisplayMemory = accessors.MaxDisplayMemory;
				this.PersistentCache = accessors.PersistentCache;
			}
		}
		#endregion

		#region System-Wide Constants
		/// <summary>
		/// Values run in order: Lossless 0, Minimum 1, Moderate 2, Maximum 3, Undefined 4.
		/// </summary>
		internal enum ImageQuality
		{
			Lossless, // = NONE
			Minimum,  // = LOW
			Moderate, // = MEDIUM
			Maximum,  // = HIGH
			Undefined
		}
		/// <summary>
		/// Ultrahigh is set to 2, so value 1 is unused. The values are None 0, Ultrahigh 2,
		/// Veryhigh 3, High 4, Medium 5, Low 6 and Undefined 7.
		/// </summary>
		internal enum ProgressiveImageQuality
		{
			None,	// = NONE
			Ultrahigh = 2,	// = ULTRAHIGH
			Veryhigh,	// = VERYHIGH
			High,	// = HIGH
			Medium,	// = MEDIUM
			Low,	// = LOW
			Undefined
		}
		#endregion
	}
}
