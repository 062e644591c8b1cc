namespace Obrotro
{
    using System;
    using System.Collections.Generic;
    using Obrotro.GroupPolicy.Accessors;

    /// <summary>
    ///    Policy editor classes providing types for program access to policies from the ICAPolicies.adm file..
    ///    All policies from the ICAPolicies.adm file are accessed via the ICAPoliciesAccessors.Settings object
    /// </summary>
    /// <example>
    ///    A program can use ICAPoliciesAccessors policy definitions as follows.
    /// </example>
    /// <code>
    ///   ICAPoliciesAccessors.Initialize();
    /// </code>
    /// <code>
    ///   bool value = ICAPoliciesAccessors.Settings.MyPolicyName;
    /// </code>
    /// <summary>
    ///    This class provides access to one or more ICAPolicies.adm policies in the form of properties..
    /// </summary>
    /// <remarks>
    ///    If locking or caching are used via the ICAPoliciesAccessors.Initialize method then all properties in the this class are impacted..
    /// </remarks>
    public class ICAPoliciesAccessors : PolicySettingsBase
    {
        /// <summary>
        /// All properties accessers backed by .adm file policies are available via the Settings object..
        /// </summary>
        public static ICAPoliciesAccessors Settings { get; private set; }

        public static void Initialize()
        {
            // Same as Initialize(false): no preload, and the base class default caching applies.
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // Initialize may run only once per process. A second call throws, whatever value of
            // preload it passes.
            if (Settings != null)
            {
                throw new InvalidOperationException("ICAPoliciesAccessors.Initialize called repeatedly");
            }

            // Settings is assigned before Init runs, so if Init throws, Settings stays non-null
            // and any later Initialize call throws instead of retrying.
            Settings = new ICAPoliciesAccessors();
            // Caching must be set before Init so that Init sees FullyCached when preload is true.
            // Otherwise the base class default caching applies.
            if (preload)
            {
                Settings.Caching = CacheSetting.Preload;
            }

            // The private constructor does not call Init, so this call is the only thing that
            // loads the process-wide instance.
            Settings.Init();
        }

        public ICAPoliciesAccessors(int sessionId)
        {
            // ExplicitSession must be set before Init so that loading reads the given session
            // rather than the process-wide one. This instance is independent of Settings and does
            // not need Initialize.
            this.ExplicitSession = sessionId;
            this.Init();
        }

        public ICAPoliciesAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are applied before Init so that they take effect from the first
            // load. This instance is independent of Settings and does not need Initialize.
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        /// <summary>
        /// Used only by Initialize, which sets caching and then calls Init itself. Do not add an
        /// Init call here, or Initialize's caching change would come after loading.
        /// </summary>
        private ICAPoliciesAccessors()
        {
        }

        /// <summary>
        ///   Provides access to the ConnectionsThatAlwaysPromptForPassword policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: true</para>
        /// <para>The PromptForPassword policy controls whether a user that logs in to a XenApp session using an interactive client is always required to specify a password when logging in.</para>
        /// <para>The policy applies to all clients that log in using the Presentation Server Client. It does not apply to non-interactive clients that are run from web pages or as streamed applications.</para>
        /// <para>If this setting is enabled, a user that has logged in to a session and subsequently exits their client device will be required to specify his or her password again if the session becomes active and the user reconnects to the session..</para>
        /// <para>If this setting is disabled, this prompt is never displayed and a user is reconnected to the session automatically when the session become active. However, if the user's password has expired, the user is prompted for a new password..</para>
        /// <para>The policy applies on to the local IMA data store. This policy has no effect if it is configured on a remote farm..</para>
        /// <para>Note: The policy is equivalent to the registry setting, HKLM\System\CurrentControlSet\Control\Obrotro\WinStations\winstationname\PromptForPassword..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "PromptForPassword",
            Default = true
        )]
        public bool PromptForPassword
        {
           // The stored value is an integer and any non-zero value reads as true. For example, 1
           // and 2 both give true, and only 0 gives false.
           get { return FindSetting<int>("PromptForPassword") != 0; }
        }

        /// <summary>
        ///   Provides access to the MinimumRequestSecurityEncryptionLevel policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: Basic if not configured.</para>
        /// <para>Default Value if Disabled: RC5128 Bit (U.S. and Canada Only)</para>
        /// <para>Default Value if Unset: Basic</para>
        /// <para>The MinimumRequestSecurityEncryptionLevel policy sets the minimum encryption level that clients must meet when making a connection to the server..</para>
        /// <para>Note: The policy is equivalent to the registry setting, MinEncryptionLevel, under the HKey_LocalMachine\System.\CurrentControlSet\ControlObrotro\WinStations\winstationname branch..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "MinEncryptionLevel",
            Default = MinEncryptionLevelEnum.Basic
        )]
        public MinEncryptionLevelEnum MinEncryptionLevel
        {
           // The result is an enum whose named members start at 1. A stored 0 or any number above
           // 5 would come back as an unnamed enum value.
           get { return FindSetting<MinEncryptionLevelEnum>("MinEncryptionLevel"); }
        }

        /// <summary>
        ///   Provides access to the ConnectionLimits policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 0 if not configured.</para>
        /// <para>Default Value if Unset: 0</para>
        /// <para>Valid Range: 0 - 64000</para>
        /// <para>The ConnectionLimits policy sets the number of concurrent sessions a user is allowed to make..</para>
        /// <para>Note: Under normal circumstances, a user can run only one session per server..</para>
        /// <para>However, if users are able to log on to multiple servers in the farm and run a different session on each server, use this policy to limit the number of sessions they can run. For example, suppose this policy is set to 3. Users are (normally) only allowed to have one session on any one server. However, if they log on to multiple servers in the farm, when they have 3 different (concurrent) sessions on 3 different servers, they are not allowed to log on to any more servers..</para>
        /// <para>The policy is equivalent to the registry setting, MaxConnections, under the HKey_LocalMachine\System.\CurrentControlSet\ControlObrotro\WinStations\winstationname branch..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ConcurrentLogonLimit",
            Default = 0
        )]
        public int ConcurrentLogonLimit
        {
           get { return FindSetting<int>("ConcurrentLogonLimit"); }
        }

        /// <summary>
        ///   Provides access to the AutoClientReconnect policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: true</para>
        /// <para>The AutoClientReconnect policy determines whether clients are reconnected to disconnected sessions automatically..</para>
        /// <para>If this setting is enabled, clients are reconnected automatically when users log on. Users can press F5 to cancel a reconnection attempt..</para>
        /// <para>If this setting is disabled, users are asked whether they want to reconnect to the session. However, users do not receive a prompt if the session is still active..</para>
        /// <para>Note: When you enable this setting, users can no longer reconnect to sessions by using the manual reconnect option in the Obrotro online plug-in..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "AllowAutoClientReconnect",
            Default = true
        )]
        public bool AllowAutoClientReconnect
        {
           // The stored value is an integer and any non-zero value counts as allowed, so 0 is the
           // only value that turns automatic reconnection off.
           get { return FindSetting<int>("AllowAutoClientReconnect") != 0; }
        }

        /// <summary>
        ///   Provides access to the LogICAAuthenticationResults policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: DoNotLogACREvents if not configured.</para>
        /// <para>Default Value if Disabled: Do not log Auto Client Reconnection events</para>
        /// <para>Default Value if Unset: Do not log Auto Client Reconnection events</para>
        /// <para>The LogICAAuthenticationResults policy enables logging of automatic client reconnection events in the Windows Application Log. To log the reason a client fails to reconnect to a session automatically, after log on., set this policy to Log ACR events..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "ACRLogEvents",
            Default = ACRLogEventsEnum.DoNotLogACREvents
        )]
        public ACRLogEventsEnum ACRLogEvents
        {
           // The result is an enum with members 0 and 1. Any other stored number yields an unnamed
           // value.
           get { return FindSetting<ACRLogEventsEnum>("ACRLogEvents"); }
        }

        /// <summary>
        ///   Provides access to the RequireICAAuthenticationForAutoClientReconnect policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: DoNotRequireAuth if not configured.</para>
        /// <para>Default Value if Disabled: Do not require matching user credentials on reconnect</para>
        /// <para>Default Value if Unset: Do not require matching user credentials on reconnect</para>
        /// <para>The RequireICAAuthenticationForAutoClientReconnect policy requires a user reconnecting to a session to enter the credentials they used when they first logged on. If the supplied credentials do not match those from when the session was created, users have two further attempts to supply the correct credentials..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "ACRRequireAuth",
            Default = ACRRequireAuthEnum.DoNotRequireAuth
        )]
        public ACRRequireAuthEnum ACRRequireAuth
        {
           // The result is an enum with members 0 and 1. Any other stored number yields an unnamed
           // value.
           get { return FindSetting<ACRRequireAuthEnum>("ACRRequireAuth"); }
        }

        /// <summary>
        ///   Provides access to the IdleTimeoutInMilliseconds policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: DoNotSendKeepAlives if not configured.</para>
        /// <para>Default Value if Disabled: Do not send ICA KeepAlive Messages</para>
        /// <para>Default Value if Unset: Do not send ICA KeepAlive Messages</para>
        /// <para>The SendICAKeepAlives policy causes the server to periodically send an ICA KeepAlive to clients and reset the session idle timer. Earlier releases of some Obrotro clients send ICA KeepAlives, while recent releases ignore it. To use this feature, you must reconfigure the clients to send ICA KeepAlives periodically. Clients can be reconfigured by changing the Controller specified in the Access List configuration. This should also happen when clients are reconnecting back..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "SendICAKeepAlives",
            Default = SendIcaKeepAliveEnum.DoNotSendKeepAlives
        )]
        public SendIcaKeepAliveEnum SendICAKeepAlives
        {
           // The result is an enum with members 0 and 1. Any other stored number yields an unnamed
           // value.
           get { return FindSetting<SendIcaKeepAliveEnum>("SendICAKeepAlives"); }
        }

        /// <summary>
        ///   Provides access to the ICAKeepAliveTimeout policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 60 if not configured.</para>
        /// <para>Default Value if Unset: 60</para>
        /// <para>The ICAKeepAliveTimeout controls the interval between keep alive messages..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "ICAKeepAliveTimeout",
            Default = 60
        )]
        public int ICAKeepAliveTimeout
        {
           get { return FindSetting<int>("ICAKeepAliveTimeout"); }
        }

        /// <summary>
        ///   Provides access to the AllowRemoteShadow policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: true</para>
        /// <para>The AllowRemoteShadow policy allows administrators to view or manage user sessions remotely. Remote control gives the administrator full control of the remote session. In the case where the remote session resides on the same server from which the administrator is working, the remote session is displayed in a window.</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "AllowShadowSession",
            Default = true
        )]
        public bool AllowShadowSession
        {
           // The stored value is an integer and any non-zero value reads as true. For example, a
           // stored 0 gives false.
           get { return FindSetting<int>("AllowShadowSession") != 0; }
        }

        /// <summary>
        ///   Provides access to the ShadowAllowControl policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>If both, the Remote Desktop Server/Terminal Services client's control over user sessions and the ICA server settings permit remote control, the Remote Desktop Server/Terminal Services administrator remotely controls the user session..</para>
        /// <para>This policy specifies whether the administrator can exit from remote control. You can permit or deny remote control of a user session when configuring the ICA connection for XenApp. The Remote Desktop Server/Terminal Services client must also have remote control permissions for the user's session..</para>
        /// <para>The default is Permit..</para>
        /// <para>Note: The policy is equivalent to the registry setting, Keyboard input, under HKLM\Software\Microsoft\Windows NT\CurrentVersion\Terminal Server\<ICA server instance>>..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ShadowAllowInput",
            Default = true
        )]
        public bool ShadowAllowInput
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("ShadowAllowInput") != 0; }
        }

        /// <summary>
        ///   Provides access to the ShadowNotifyUser policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>Notification displays a screen asking the user whether or not to allow the administrator to remotely control their session..</para>
        /// <para>This policies specifies whether the user must be notified and can refuse or allow permission of remote control..</para>
        /// <para>The default is Permit..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ShadowNotifyUser",
            Default = true
        )]
        public bool ShadowNotifyUser
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("ShadowNotifyUser") != 0; }
        }

        /// <summary>
        ///   Provides access to the ShadowLogging policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>This policy specifies whether or not remote control actions are logged to the Remote Desktop Server/Terminal Services Event Log. An example of a remote control event is the start of remote control..</para>
        /// <para>The default is Permit..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ShadowLogging",
            Default = true
        )]
        public bool ShadowLogging
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("ShadowLogging") != 0; }
        }

        /// <summary>
        ///   Provides access to the ShadowAllowList policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>This is an exception list to the Shadowing deny list.</para>
        /// <para>This policy specifies a user or group that will not be restricted from shadowing even if they are included in the Shadowing deny list..</para>
        /// <para>NT domain users may be specified in one of the two formats "DOMAIN\Account" or "user@domain"..</para>
        /// <para>The list must be comma separated and the entire list should not exceed 16k characters..</para>
        /// <para>This policy exists to enable the administrator to restrict shadowing to a subset of users..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ShadowAllowList",
            Default = new string[] {""}
        )]
        public IEnumerable<string> ShadowAllowList
        {
           // The declared default is a one-element list holding an empty string, not an empty
           // list. Callers that iterate the list will see that single empty entry.
           get { return FindSetting<IEnumerable<string>>("ShadowAllowList"); }
        }

        /// <summary>
        ///   Provides access to the ShadowDenyList policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>This policy specifies a user or group that are restricted from shadowing, even if they are included in the Shadowing permit list..</para>
        /// <para>NT domain users may be specified in one of the two formats "DOMAIN\Account" or "user@domain"..</para>
        /// <para>The list must be comma separated and the entire list should not exceed 16k characters..</para>
        /// <para>This policy exists to enable the administrator to restrict shadowing to a subset of users..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ShadowDenyList",
            Default = new string[] {""}
        )]
        public IEnumerable<string> ShadowDenyList
        {
           // The declared default is a one-element list holding an empty string, not an empty
           // list. Callers that iterate the list will see that single empty entry.
           get { return FindSetting<IEnumerable<string>>("ShadowDenyList"); }
        }

        /// <summary>
        ///   Provides access to the MaxColorDepth policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: BitsPerPixel_32 if not configured.</para>
        /// <para>Default Value if Unset: 32 Bits Per Pixel</para>
        /// <para>The MaxColorDepth policy sets the maximum client color depth. It is used to cap color depths of hi-color and RDP client connections, and can also cap the depth of legacy 16-color ICA client connections..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "MaxColorDepth",
            Default = ColorDepthEnum.BitsPerPixel_32
        )]
        public ColorDepthEnum MaxColorDepth
        {
           // The result is an enum whose named values equal bits per pixel. For example, 24 maps
           // to BitsPerPixel_24, and a stored 12 would be an unnamed value.
           get { return FindSetting<ColorDepthEnum>("MaxColorDepth"); }
        }

        /// <summary>
        ///   Provides access to the AcceptSessionReliabilityConnections policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: true</para>
        /// <para>The AcceptSessionReliabilityConnections policy controls whether a XenApp session accepts a connection on TCP port 2598 for sessionReliability clients..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "AcceptSessionReliabilityConnections",
            Default = true
        )]
        public bool AcceptSessionReliabilityConnections
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("AcceptSessionReliabilityConnections") != 0; }
        }

        /// <summary>
        ///   Provides access to the SessionReliabilityPortNumber policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 2598 if not configured.</para>
        /// <para>Default Value if Unset: 2598</para>
        /// <para>Valid Range: 0 - 65535</para>
        /// <para>The SessionReliabilityPortNumber policy specifies the TCP port number that the Obrotro server uses for sessionReliability clients..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "SessionReliabilityPort",
            Default = 2598
        )]
        public int SessionReliabilityPort
        {
           // The declared default is 2598, and the documented range is 0 to 65535.
           get { return FindSetting<int>("SessionReliabilityPort"); }
        }

        /// <summary>
        ///   Provides access to the SessionReliabilityTimeout policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 180 if not configured.</para>
        /// <para>Default Value if Unset: 180</para>
        /// <para>Valid Range: 0 - 3600</para>
        /// <para>The SessionReliablilityTimeout policy specifies the time in seconds after which a session that was passed through sessionReliability closes. The default is 180 seconds = 3 minutes = 1/20th of and hour.</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "SessionReliabilityTimeout",
            Default = 180
        )]
        public int SessionReliabilityTimeout
        {
           get { return FindSetting<int>("SessionReliabilityTimeout"); }
        }

        /// <summary>
        ///   Provides access to the MaximumIdleSessionTimeout policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 0 if not configured.</para>
        /// <para>Default Value if Unset: 0</para>
        /// <para>Valid Range: 0 - 71582788</para>
        /// <para>The MaximumIdleSessionTimeout policy defines the maximum session timeout in minutes..</para>
        /// <para>For example, you can specify automatic logoff of disconnected sessions after two hours..</para>
        /// <para>Specify 0 if you want to use the server's setting for this policy rather than a client-specific setting..</para>
        /// <para>The policy is equivalent to setting, MaxIdleSessionTimeout, under the HKey_LocalMachine\System.\CurrentControlSet\ControlObrotro\WinStations\winstationname branch. Go to Microsoft's Web if you need information about initial program and Microsoft's hidden winstation keys.</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "MaxIdleSessionTimeout",
            Default = 0
        )]
        public int MaxIdleSessionLimit
        {
           get { return FindSetting<int>("MaxIdleSessionLimit"); }
        }

        /// <summary>
        ///   Provides access to the EnableSessionIdleTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: true if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: true</para>
        /// <para>The EnableSessionIdleTimer policy determines whether a session that receives no input from a client is disconnected..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "EnableSessionIdleTimer",
            Default = true
        )]
        public bool EnableSessionIdleTimer
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("EnableSessionIdleTimer") != 0; }
        }

        /// <summary>
        ///   Provides access to the SessionIdleTimerInterval policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 1440 if not configured.</para>
        /// <para>Default Value if Unset: 1440</para>
        /// <para>The SessionIdleTimerInterval policy specifies the number of minutes that a disconnected session remains active on a server before it is ended..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "SessionIdleTimerInterval",
            Default = 1440
        )]
        public int SessionIdleTimerInterval
        {
           get { return FindSetting<int>("SessionIdleTimerInterval"); }
        }

        /// <summary>
        ///   Provides access to the EnableSessionConnectionTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The EnableSessionConnectionTimer policy disconnect sessions after a specified period..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "EnableSessionConnectionTimer",
            Default = false
        )]
        public bool EnableSessionConnectionTimer
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("EnableSessionConnectionTimer") != 0; }
        }

        /// <summary>
        ///   Provides access to the SessionConnectionTimerInterval policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 1440 if not configured.</para>
        /// <para>Default Value if Unset: 1440</para>
        /// <para>The SessionConnectionTimerInterval policy specifies the number of minutes after which a session is disconnected..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "SessionConnectionTimerInterval",
            Default = 1440
        )]
        public int SessionConnectionTimerInterval
        {
           get { return FindSetting<int>("SessionConnectionTimerInterval"); }
        }

        /// <summary>
        ///   Provides access to the EnableSessionDisconnectTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The EnableSessionDisconnectTimer policy disconnect sessions after a period specified in EnableSessionDisconnectTimer..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "EnableSessionDisconnectTimer",
            Default = false
        )]
        public bool EnableSessionDisconnectTimer
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("EnableSessionDisconnectTimer") != 0; }
        }

        /// <summary>
        ///   Provides access to the SessionDisconnectTimerPeriod policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 1440 if not configured.</para>
        /// <para>Default Value if Unset: 1440</para>
        /// <para>The SessionDisconnectTimerPeriod policy specifies the number of minutes after which the session is disconnected..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "SessionDisconnectTimerPeriod",
            Default = 1440
        )]
        public int SessionDisconnectTimerPeriod
        {
           get { return FindSetting<int>("SessionDisconnectTimerPeriod"); }
        }

        /// <summary>
        ///   Provides access to the AllowDesktopLaunchForNonAdmins policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The AllowDesktopLaunchForNonAdmins policy controls whether or not non-administrators are allowed to launch a published desktop when there are one or more available desktops.</para>
        /// <para>Selecting Allow enables non-administrators both to create one or more new desktops.</para>
        /// <para>Selecting Prohibit (the default) prevents non-administrators both from creating new desktops and from connecting to an existing unused desktop (if one already exists)..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "AllowDesktopLaunchForNonAdmins",
            Default = false
        )]
        public bool AllowDesktopLaunchForNonAdmins
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("AllowDesktopLaunchForNonAdmins") != 0; }
        }

        /// <summary>
        ///   Provides access to the ProhibitApplicationLaunch policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The ProhibitApplicationLaunch policy controls whether or not client users are allowed to request an application to be launched..</para>
        /// <para>Select Prohibit if users should not be allowed to launch applications themselves..</para>
        /// <para>Select Allow if users should be allowed to launch applications..</para>
        /// <para>The default is Allow..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "ProhibitApplicationLaunch",
            Default = false
        )]
        public bool ProhibitApplicationLaunch
        {
           // The stored value is an integer and any non-zero value means launching is prohibited.
           // The sense is inverted compared with the Allow... properties.
           get { return FindSetting<int>("ProhibitApplicationLaunch") != 0; }
        }

        /// <summary>
        ///   Provides access to the ICAControllerPortNumber policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 1494 if not configured.</para>
        /// <para>Default Value if Unset: 1494</para>
        /// <para>Valid Range: 0 - 65535</para>
        /// <para>The ICAControllerPortNumber policy specifies the TCP port number used for new ICA connections..</para>
        /// <para>You must configure any ICA connections with new clients for the same port number as that configured with this policy..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "IcaListenerPortNumber",
            Default = 1494
        )]
        public int IcaListenerPortNumber
        {
           // The declared default is 1494, and the documented range is 0 to 65535.
           get { return FindSetting<int>("IcaListenerPortNumber"); }
        }

        /// <summary>
        ///   Provides access to the SocketListenerTimeout policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 120000 if not configured.</para>
        /// <para>Default Value if Unset: 120000</para>
        /// <para>Valid Range: 2000 - 120000</para>
        /// <para>The SocketListenerTimeout policy specifies the time-out interval for opening a socket. A time-out is triggered when the socket cannot be opened within the specified interval..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "StackListenTimeout",
            Default = 120000
        )]
        public int StackListenTimeout
        {
           // The documented range is 2000 to 120000, and the default of 120000 is its upper end.
           get { return FindSetting<int>("StackListenTimeout"); }
        }

        /// <summary>
        ///   Provides access to the LingerDisconnectTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 0 if not configured.</para>
        /// <para>Default Value if Unset: 0</para>
        /// <para>Valid Range: 0 - 71582</para>
        /// <para>The LingerDisconnectTimer policy specifies the length of time in milliseconds that a session remains pending disconnect before it is actually disconnected..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "LingerDisconnectTimerInterval",
            Default = 0
        )]
        public int LingerDisconnectTimerInterval
        {
           get { return FindSetting<int>("LingerDisconnectTimerInterval"); }
        }

        /// <summary>
        ///   Provides access to the LingerTerminateTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 0 if not configured.</para>
        /// <para>Default Value if Unset: 0</para>
        /// <para>Valid Range: 0 - 71582</para>
        /// <para>The LingerTerminateTimer policy specifies the length of time in minutes that a session remains pending logoff before it is actually logged off..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "LingerTerminateTimerInterval",
            Default = 0
        )]
        public int LingerTerminateTimerInterval
        {
           get { return FindSetting<int>("LingerTerminateTimerInterval"); }
        }

        /// <summary>
        ///   Provides access to the PrelaunchDisconnectTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 60 if not configured.</para>
        /// <para>Default Value if Unset: 60</para>
        /// <para>Valid Range: 0 - 71582</para>
        /// <para>The PrelaunchDisconnectTimer policy specifies the length of time in minutes that a prelaunched session remains available before it is actually disconnected..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "PrelaunchDisconnectTimerInterval",
            Default = 60
        )]
        public int PrelaunchDisconnectTimerInterval
        {
           get { return FindSetting<int>("PrelaunchDisconnectTimerInterval"); }
        }

        /// <summary>
        ///   Provides access to the PrelaunchTerminateTimer policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 60 if not configured.</para>
        /// <para>Default Value if Unset: 60</para>
        /// <para>Valid Range: 0 - 71582</para>
        /// <para>The PrelaunchTerminateTimer policy specifies the length of time in minutes that a prelaunched session will stay available before it forces an ICA client to lgoff..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "PrelaunchTerminateTimerInterval",
            Default = 60
        )]
        public int PrelaunchTerminateTimerInterval
        {
           get { return FindSetting<int>("PrelaunchTerminateTimerInterval"); }
        }

        /// <summary>
        ///   Provides access to the MultiStream policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The MultiStream policy specifies whether virtual channels are prioritized into two processes and ICA streams or all virtual channels data use the same ICA protocol stream..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.User,
            Path  = "ICAPolicies",
            Value = "MultiStream",
            Default = false
        )]
        public bool MultiStream
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("MultiStream") != 0; }
        }

        /// <summary>
        ///   Provides access to the MultiStreamPolicy policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The MultiStreamPolicy policy specifies if multi-stream is permitted of prohibited.</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "MultiStreamPolicy",
            Default = false
        )]
        public bool MultiStreamPolicy
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("MultiStreamPolicy") != 0; }
        }

        /// <summary>
        ///   Provides access to the MultiPortPolicy policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: if not configured.</para>
        /// <para>Default Value if Unset: </para>
        /// <para>ICA Multi-Port allows in the field of 4 (4-CGP) or 8 (8-CGP) simultaneous virtual channel streams to be multiplexed over multiple ICA-CGP (TCP port 2598) connections. Using more than one port for the transmission of ICA traffic often provides more predictable performance for delay-sensitive traffic, such as audio and mouse clicks, when sharing a connection with large print jobs. It does this by reducing the incidences of congestion in the overall traffic flow..</para>
        /// <para>NB: This policy is supported in XA650 f1 and onwards..</para>
        /// <para>This policy requires the Obrotro Virtual Channel Multiplexer on both the server and client side. On the server, this policy takes precedence over the ICA-CGP policy, (AcceptSessionReliabilityConnections) and enables the passthrough listener to accept multi-port connections when an ICAMultiportPolicy of AddToPriority<N> or BulkTo<P> directs it to do so..</para>
        /// <para>To add multi-port preferences to an IC/CGP connection from a client, a .ini file called wfclient.ini needs to be modified on the users' devices (usually in a %LocalAppData%\ICAClient\cache folder). The settings used are:-.</para>
        /// <para>[WFClient].</para>
        /// <para>MultiPort=On</para>
        /// <para>CGPPort=<port which client autocreates on>.</para>
        /// <para>&lt;port&gt; can be:-..</para>
        /// <para>2598 = Non multiport (default)..</para>
        /// <para>2597 = 4-CGP..</para>
        /// <para>2596 = 8-CGP..</para>
        /// <para>The policy for multi-port is set by configuring the ICAMultiportPolicy feature in MFAdmin, or the group policy rule editor..</para>
        /// <para>Feature options of AddToPriority1, 2 or 3 in the .adm policy, equate to 2597 = 4-CGP policy. Selecting MultiStream equates to 2596 = 8-CGP policy..</para>
        /// <para>Feature options of BulkTo2597 or BulkTo2596 correspond to the 2597 = 4-CGP and 2596 = 8-CGP policy..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "MultiPortPolicy",
            Default = ""
        )]
        public string MultiPortPolicy
        {
           // The declared default is an empty string, so callers should handle "" as well as any
           // configured value.
           get { return FindSetting<string>("MultiPortPolicy"); }
        }

        /// <summary>
        ///   Provides access to the AcceptWebSocketsConnections policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: false if not configured.</para>
        /// <para>Default Value if Disabled: false</para>
        /// <para>Default Value if Unset: false</para>
        /// <para>The AcceptWebSocketsConnections policy controls whether a XenApp session can be launched via a WebSocket connection from a WebSocket aware client, such as Obrotro Receiver for WebSockets..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "AcceptWebSocketsConnections",
            Default = false
        )]
        public bool AcceptWebSocketsConnections
        {
           // The stored value is an integer and any non-zero value reads as true.
           get { return FindSetting<int>("AcceptWebSocketsConnections") != 0; }
        }

        /// <summary>
        ///   Provides access to the WebSocketsPortNumber policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: 8008 if not configured.</para>
        /// <para>Default Value if Unset: 8008</para>
        /// <para>Valid Range: 1 - 65535</para>
        /// <para>The WebSocketsPortNumber policy specifies the port number to listen to for incoming connections..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "WebSocketsPort",
            Default = 8008
        )]
        public int WebSocketsPort
        {
           // The documented range starts at 1, unlike the other port settings here, which allow 0.
           // The declared default is 8008.
           get { return FindSetting<int>("WebSocketsPort"); }
        }

        /// <summary>
        ///   Provides access to the WebSocketTrustedOrigins policy from the ICAPolicies.adm file.
        /// </summary>
        /// <remarks>
        /// <para>The default value is: * if not configured.</para>
        /// <para>Default Value if Unset: *</para>
        /// <para>Valid Range: 1 - 16000</para>
        /// <para>The WebSocketTrustedOrigins policy specifies a comma-separated list of trusted web servers that host Websocket applications used to build the web browser web socket client.</para>
        /// <para>NB: An * is treated as a single comma-separated list entry expression.</para>
        /// <para>In the form xxx.* however, the *.com is not allowed (ie a minimum of two entries after the *).</para>
        /// <para>URIs matching the rule are considered acceptable as trusted origins..</para>
        /// </remarks>
        [PolicySettingAttribute(
            Phase = PolicySettingsBase.Phase.Machine,
            Path  = "ICAPolicies",
            Value = "WSTrustedOriginServerList",
            Default = "*"
        )]
        public string WSTrustedOriginServerList
        {
           // The declared default is "*", a single entry. Callers split on commas themselves,
           // since this returns the raw string.
           get { return FindSetting<string>("WSTrustedOriginServerList"); }
        }
  
    }

    /// <summary>
    ///   Types exposed by the ICAPolicies.adm policy editor template..
    /// </summary>
    /// <remarks>
    ///   These enums are used with policy settings backed by the ICAPoliciesAccessors class..
    /// </remarks>
    public enum ACRLogEventsEnum
    {
        /// <summary>
        /// 0 is the declared default for ACRLogEvents. Keep the numbers as they are, because stored
        /// policy values map to them.
        /// </summary>
        DoNotLogACREvents = 0,
        LogACREvents = 1
    }

    /// <summary>
    ///   Types exposed by the ICAPolicies.adm policy editor template..
    /// </summary>
    /// <remarks>
    ///   These enums are used with policy settings backed by the ICAPoliciesAccessors class..
    /// </remarks>
    public enum ACRRequireAuthEnum
    {
        /// <summary>
        /// 0 is the declared default for ACRRequireAuth. Keep the numbers as they are, because
        /// stored policy values map to them.
        /// </summary>
        DoNotRequireAuth = 0,
        RequireAuth = 1
    }

    /// <summary>
    ///   Types exposed by the ICAPolicies.adm policy editor template..
    /// </summary>
    /// <remarks>
    ///   These enums are used with policy settings backed by the ICAPoliciesAccessors class..
    /// </remarks>
    public enum ColorDepthEnum
    {
        /// <summary>
        /// Each number equals its bits-per-pixel count, so a member's value can be used directly as
        /// the depth.
        /// </summary>
        BitsPerPixel_8 = 8,
        BitsPerPixel_15 = 15,
        BitsPerPixel_16 = 16,
        BitsPerPixel_24 = 24,
        BitsPerPixel_32 = 32
    }

    /// <summary>
    ///   Types exposed by the ICAPolicies.adm policy editor template..
    /// </summary>
    /// <remarks>
    ///   These enums are used with policy settings backed by the ICAPoliciesAccessors class..
    /// </remarks>
    public enum MinEncryptionLevelEnum
    {
        /// <summary>
        /// The numbers are the stored policy values, not ordinals. There is no member for 0, and
        /// renumbering would change what each stored level maps to.
        /// </summary>
        Basic = 1,
        RC5Login = 2,
        RC540 = 3,
        RC556 = 4,
        RC5128 = 5
    }

    /// <summary>
    ///   Types exposed by the ICAPolicies.adm policy editor template..
    /// </summary>
    /// <remarks>
    ///   These enums are used with policy settings backed by the ICAPoliciesAccessors class..
    /// </remarks>
    public enum SendIcaKeepAliveEnum
    {
        /// <summary>
        /// 0 is the declared default for SendICAKeepAlives. Keep the numbers as they are, because
        /// stored policy values map to them.
        /// </summary>
        DoNotSendKeepAlives = 0,
        SendKeepAlives = 1
    }

}
