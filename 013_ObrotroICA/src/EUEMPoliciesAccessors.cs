/*
 * Exposes three machine-phase settings under the EUEMPolicies path as typed properties, each read
 * through FindSetting from PolicySettingsBase. A process-wide instance is built once by Initialize
 * and published in Settings, while the public constructors build separate instances for an
 * explicit session or chosen locking and caching. Every construction path sets its options before
 * calling Init.
 */
using System;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    public class EUEMPoliciesAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static EUEMPoliciesAccessors Settings { get; private set; }

        #region Startup

        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // A second call throws, so Initialize must run exactly once per process.
            if (Settings != null)
                throw new System.InvalidOperationException("EUEMPoliciesAccessors.Initialize called repeatedly");
            Settings = new EUEMPoliciesAccessors();
            // Caching is assigned before Init is called, so preload mode is already set when
            // initialization runs.
            if (preload)
                Settings.Caching = CacheSetting.Preload;
            Settings.Init();
        }

        public EUEMPoliciesAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public EUEMPoliciesAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;

            Init();
        }

        /// <summary>
        /// Being private, this constructor is reached only through Initialize, which calls Init
        /// itself.
        /// </summary>
        private EUEMPoliciesAccessors()
        {
        }

        #endregion

        #region Policy Settings Accessors

        [PolicySetting(Phase = Phase.Machine, Path = "EUEMPolicies", Value = "IcaRoundTripCheckEnabled", Default = true)]
        public bool IcaRoundTripCheckEnabled
        {
            get
            {
                // The stored value is read as an integer, and any nonzero value, such as 2, yields
                // true.
                return FindSetting<int>("IcaRoundTripCheckEnabled") != 0;
            }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "EUEMPolicies", Value = "IcaRoundTripCheckPeriod", Default = 15)]
        public int IcaRoundTripCheckPeriod
        {
            get
            {
                // The value is returned as stored, with no range check here.
                return FindSetting<int>("IcaRoundTripCheckPeriod");
            }
        }

        [PolicySetting(Phase = Phase.Machine, Path = "EUEMPolicies", Value = "IcaRoundTripCheckWhenIdle", Default = false)]
        public bool IcaRoundTripCheckWhenIdle
        {
            get
            {
                return FindSetting<int>("IcaRoundTripCheckWhenIdle") != 0;
            }
        }

        #endregion
    }
}
