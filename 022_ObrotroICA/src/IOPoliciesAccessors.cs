/*
 * Exposes three IO policy flags for sessions: auto-connecting client COM ports, auto-connecting
 * client LPT ports, and mapping to client drive letters. Each flag is read through the base
 * class's setting lookup. Initialize creates a single process-wide instance, optionally with
 * preload caching. The public constructors build separate instances for an explicit session or
 * with chosen locking and caching. Each property reads an integer setting and treats any nonzero
 * value as true.
 */
using System;


namespace Obrotro.ICA
{
    /// <summary>
    /// Accessors for the policy settings defined for session policy category IO.
    /// </summary>
    public class IOPoliciesAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Publically visible singleton with current machine and user policy settings.
        /// </summary>
        public static IOPoliciesAccessors Settings { get; private set; }

        #region public methods

        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// A second call throws because Settings is already non-null, so the shared instance cannot
        /// be replaced.
        /// </summary>
        public static void Initialize(bool preload)
        {
            if (Settings != null)
            {
                throw new InvalidOperationException("IOPoliciesAccessors.Initialize called repeatedly");
            }
            Settings = new IOPoliciesAccessors();
            if (preload)
            {
                // Caching is assigned before Init so that the preload choice is in effect when
                // Init runs.
                Settings.Caching = Obrotro.GroupPolicy.Accessors.CacheSetting.Preload;
            }
            Settings.Init();
        }

        public IOPoliciesAccessors(int sessionId) : base()
        {
            // The session is set before Init, so initialization works against that session.
            this.ExplicitSession = sessionId;
            this.Init();
        }

        public IOPoliciesAccessors(Obrotro.GroupPolicy.Accessors.LockSetting locking, Obrotro.GroupPolicy.Accessors.CacheSetting caching) : base()
        {
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Runs no Init itself, so Initialize can set options on the new instance before calling
        /// Init.
        /// </summary>
        private IOPoliciesAccessors()
        {
        }

        #endregion

        #region public properties

        [PolicySetting(Phase = Phase.User, Path = "IOPolicies", Value = "AutoConnectClientComPorts", Default = false)]
        public bool AutoConnectClientComPorts
        {
            get
            {
                int value = FindSetting<int>("AutoConnectClientComPorts");
                // For example, a stored 2 gives true and a stored 0 gives false.
                return value!=0;
            }
        }

        [PolicySetting(Phase = Phase.User, Path = "IOPolicies", Value = "AutoConnectClientLptPorts", Default = false)]
        public bool AutoConnectClientLptPorts
        {
            get
            {
                int value = FindSetting<int>("AutoConnectClientLptPorts");
                return value!=0;
            }
        }

        [PolicySetting(Phase = Phase.User, Path = "IOPolicies", Value = "TryMapToClientDriveLetter", Default = false)]
        public bool TryMapToClientDriveLetter
        {
            get
            {
                int value = FindSetting<int>("TryMapToClientDriveLetter");
                return value!=0;
            }
        }

        #endregion
    }
}
