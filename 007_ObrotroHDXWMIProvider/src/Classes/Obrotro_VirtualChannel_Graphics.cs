/*
 * Defines three Graphics WMI classes. The base class's read-only probes expose policy settings and
 * live component values from a VC.Graphics object in _graphics. A singleton is bound to
 * _sessionID, and an enumerated class has one instance per session, keyed by session ID. Policy
 * probes check _graphics and _graphics.Policy, component probes check _graphics and
 * _graphics.Component, and each returns 0, false or null when its check fails. Both constructors
 * assign one VC.Graphics object to _vc and _graphics and copy its LastError. An exception leaves
 * both null and stores its message in _lastError instead.
 */
using System;
using System.Management.Instrumentation;
using System.ServiceProcess;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Base class for Graphics classes.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Graphics_Base")]
    class Obrotro_VirtualChannel_Graphics_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Null when construction threw. Policy and Component can also be null independently, which
        /// is why each probe checks its own sub-object.
        /// </summary>
        protected VC.Graphics _graphics;

        #region Policy Probes

        [ManagementProbe]
        public uint Policy_LossyCompressionLevel
        {
            // The && operator binds tighter than ?:, so the whole null test forms the condition,
            // just as in the parenthesised form used in the Flash base.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.LossyCompressionLevel : 0; }
        }

        [ManagementProbe]
        public bool Policy_LossyCompressionEnabled
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.LossyCompressionEnabled : false; }
        }

        [ManagementProbe]
        public bool Policy_LossyCompressionThreshold
        {
            // Despite its name this probe is a bool; the uint threshold value is published by
            // Policy_LossyCompressionThresholdBandwidth below.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.LossyCompressionThreshold : false; }
        }

        [ManagementProbe]
        public uint Policy_LossyCompressionThresholdBandwidth
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.LossyCompressionThresholdBandwidth : 0; }
        }

        [ManagementProbe]
        public uint Policy_ProgressiveCompressionLevel
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.ProgressiveCompressionLevel : 0; }
        }

        [ManagementProbe]
        public bool Policy_ProgressiveCompressionThresholdEnabled
        {
            // The probe name drops the underscore of the source property
            // ProgressiveCompressionThreshold_Enabled; the paired uint value comes from
            // ProgressiveCompressionThreshold below.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.ProgressiveCompressionThreshold_Enabled : false; }
        }

        [ManagementProbe]
        public uint Policy_ProgressiveCompressionThreshold
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.ProgressiveCompressionThreshold : 0; }
        }

        [ManagementProbe]
        public bool Policy_UseHeavyweightCompression
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.UseHeavyweightCompression : false; }
        }

        [ManagementProbe]
        public bool Policy_AllowImageCaching
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.AllowImageCaching : false; }
        }

        [ManagementProbe]
        public bool Policy_AllowQueueandToss
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.AllowQueueandToss : false; }
        }

        [ManagementProbe]
        public string Policy_AllowSpeedFlash
        {
            // Returned as a string, not a bool, so a missing object yields null rather than false.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.AllowSpeedFlash : null; }
        }

        [ManagementProbe]
        public bool Policy_DisplayDegradeNotifyUser
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.DisplayDegradeNotifyUser : false; }
        }

        [ManagementProbe]
        public string Policy_DisplayDegradePolicy
        {
            // Also a string; null covers both a missing Graphics object and a missing policy.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.DisplayDegradePolicy : null; }
        }

        [ManagementProbe]
        public bool Policy_EnableHeavyweightCompression
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.EnableHeavyweightCompression : false; }
        }

        [ManagementProbe]
        public bool Policy_ExtraColorCompression
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.ExtraColorCompression : false; }
        }

        [ManagementProbe]
        public int Policy_ExtraColorCompressionThreshold
        {
            // From here to PersistentCache the policy values are int, not uint, but they still
            // default to 0.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.ExtraColorCompressionThreshold : 0; }
        }

        [ManagementProbe]
        public int Policy_FramesPerSecond
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.FramesPerSecond : 0; }
        }

        [ManagementProbe]
        public int Policy_MaxDisplayMemory
        {
            // Max display memory and persistent cache are passed through unchanged; this class
            // does no unit conversion.
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.MaxDisplayMemory : 0; }
        }

        [ManagementProbe]
        public int Policy_PersistentCache
        {
            get { return (_graphics != null) && (_graphics.Policy != null) ? _graphics.Policy.PersistentCache : 0; }
        }

        #endregion

        #region Component Probes

        [ManagementProbe]
        public bool Component_IsValid
        {
            // Component probes guard on Component instead of Policy, so they can return real
            // values while the policy probes return defaults, and the reverse.
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.IsValid : false; }
        }

        [ManagementProbe]
        public uint Component_MaxFramesPerSecond
        {
            // The max, current and min frame rates come from the component, separately from the
            // configured Policy_FramesPerSecond; each reads 0 when it is unavailable.
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.MaxFramesPerSecond : 0; }
        }

        [ManagementProbe]
        public uint Component_CurrentFramesPerSecond
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.CurrentFramesPerSecond : 0; }
        }

        [ManagementProbe]
        public uint Component_WdEstimatedBandwidthKbps
        {
            // A returned 0 means either that no component data exists or that the reading is
            // really zero.
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.WdEstimatedBandwidthKbps : 0; }
        }

        [ManagementProbe]
        public bool Component_NormalLossyCompressionOperational
        {
            // The three operational flags (normal lossy, progressive and adaptive display) are
            // read from Component, apart from the matching Policy configuration probes above.
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.NormalLossyCompressionOperational : false; }
        }

        [ManagementProbe]
        public uint Component_NormalQualitySettingBeingUsed
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.NormalQualitySettingBeingUsed : 0; }
        }

        [ManagementProbe]
        public bool Component_ProgressiveCompressionOperational
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.ProgressiveCompressionOperational : false; }
        }

        [ManagementProbe]
        public uint Component_ProgressiveQualitySettingBeingUsed
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.ProgressiveQualitySettingBeingUsed : 0; }
        }

        [ManagementProbe]
        public bool Component_AdaptiveDisplayOperational
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.AdaptiveDisplayOperational : false; }
        }

        [ManagementProbe]
        public uint Component_MinFramesPerSecond
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.MinFramesPerSecond : 0; }
        }

        [ManagementProbe]
        public uint Component_MaxTransientQuality
        {
            // Each of the three transient-quality probes reads Component at the moment WMI queries
            // it; nothing is cached in this class.
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.MaxTransientQuality : 0; }
        }

        [ManagementProbe]
        public uint Component_CurrentTransientQuality
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.CurrentTransientQuality : 0; }
        }

        [ManagementProbe]
        public uint Component_MinTransientQuality
        {
            get { return (_graphics != null) && (_graphics.Component != null) ? _graphics.Component.MinTransientQuality : 0; }
        }
        #endregion
    }

    /// <summary>
    /// Graphics virtual channel monitoring class
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Graphics", Singleton = true)]
    class Obrotro_VirtualChannel_Graphics : Obrotro_VirtualChannel_Graphics_Base
    {
        #region Constructors and Lifetime Management

        /// <summary>
        /// Constructor
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Graphics()
        {
            try
            {
                // This singleton takes no session argument, so _sessionID is whatever value the
                // base class holds.
                _vc = _graphics = new VC.Graphics(_sessionID);
                _lastError = _vc.LastError;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
            }
        }

        #endregion
    }

    /// <summary>
    /// Graphics virtual channel monitoring class
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Graphics_Enum")]
    class Obrotro_VirtualChannel_Graphics_Enum : Obrotro_VirtualChannel_Graphics_Base
    {
        #region Constructors and Lifetime Management

        /// <summary>
        /// Constructor
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Graphics_Enum(uint sessionID)
        {
            // Set before the try so the ManagementKey reports the right session even when
            // VC.Graphics construction fails.
            _sessionID = sessionID;
            try
            {
                // Through the using directive, Graphics resolves to VC.Graphics, the same type the
                // singleton names explicitly.
                _vc = _graphics = new Graphics(sessionID);
                _lastError = _vc.LastError;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
            }
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Find the IDs for all instances of this class
        /// </summary>
        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateIds()
        {
            // Get all sessions
            SessionInfo[] sessions = Session.Instance.GetSessions();
            // A null or empty session list still yields one instance, for the current session.
            if ((sessions != null) && (sessions.Length > 0))
            {
                foreach (SessionInfo session in sessions)
                {
                    // Deferred: each session's instance and its VC.Graphics object are created
                    // only when WMI advances the enumeration.
                    yield return new Obrotro_VirtualChannel_Graphics_Enum(session.SessionID);
                }
            }
            else
            {
                // just return the current session
                yield return new Obrotro_VirtualChannel_Graphics_Enum(Session.Instance.CurrentSessionId);
            }
        }


        #endregion

        #region Probes

        /// <summary>
        /// Which instance - used as key field for this class
        /// </summary>
        [ManagementKey]
        public override uint SessionID
        {
            // The override marks the session ID as the WMI key, so each enumerated instance is
            // identified by its session.
            get { return _sessionID; }
        }

        #endregion
    }
}
