/*
 * Exposes a per-session stack-control service to remote SDK clients and forwards each request to
 * process-wide singletons: the stack manager, session manager, configuration manager, hot cache
 * and server. The constructor captures the session id, callback and channel from the current
 * operation context, hooks the channel's lifecycle events and registers the instance with the
 * server. The channel is aborted if the server refuses the registration. A closing or faulted
 * channel unregisters the session again. Listening changes issue a stack command and then block on
 * the server's state manager until the expected substate arrives or a timeout expires, and
 * configuration exceptions are turned into typed faults for the client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using System.Reflection;
using Obrotro.Utils.Diagnostics;


namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// One instance is created per client session, and reentrant concurrency lets an operation in
    /// progress call back to the client while other messages are processed; the binding must also
    /// guarantee ordered delivery.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant, Namespace = "http://sdk.example/PortICA")]
    [DeliveryRequirements(RequireOrderedDelivery = true)]
    public class SdkImplementation : IStackControl
    {
        /// <summary>
        /// Role that every operation carrying a PrincipalPermission demand checks against the
        /// caller's principal before its body runs.
        /// </summary>
        public const string SdkRoleName = "Portica SDK Users";
        /// <summary>
        /// Milliseconds to wait for the stack to reach the listening substate after a start, or a
        /// stopped substate after a stop.
        /// </summary>
        int ListenChangeResponseTimeout = 5000;
        //maximum time to wait (ms) for the stack close to complete successfully
        int StackCloseWaitTimeout = 10000;

        /// <summary>
        /// Cached once in the constructor, because OperationContext.Current is only available while
        /// an operation or session setup is being dispatched.
        /// </summary>
        IStackControlCallback m_callback;
        // Local performance optimization
        IContextChannel m_channel;
        // Allow for bookkeeping on clients ie sessions
        readonly string m_sessionId;

        /// <summary>
        /// Must run inside a service operation context, since every field is read from
        /// OperationContext.Current; the session id is used both as the registration key and as the
        /// identifier in every log line.
        /// </summary>
        public SdkImplementation()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);

            // Setup all the local variables
            m_sessionId = OperationContext.Current.SessionId;
            // Optimize for how we use the callback below
            m_callback = OperationContext.Current.GetCallbackChannel<IStackControlCallback>();
            m_channel = OperationContext.Current.Channel;

            //Channel Faulted
            OperationContext.Current.Channel.Faulted += new EventHandler(Channel_Faulted);
            // Closing and Faulted both unregister the session, so a graceful close and a broken
            // connection clean up the server's bookkeeping the same way; Closed only traces.
            OperationContext.Current.Channel.Closing += new EventHandler(Channel_Closing);
            OperationContext.Current.Channel.Closed += new EventHandler(Channel_Closed);

            // Registration returns false while the server is shutting down, and the new channel is
            // aborted rather than closed so that the client is dropped immediately.
            if (!Single<SdkServer>.instance.RegisterConnection(m_sessionId, this))
            {
                // We are closing down; reject all new connections.
                trace.Log(FunctionTraceLevel.Summary, "Server closing, so aborting the new client connection {0}", m_sessionId);
                m_channel.Abort();
            }

            trace.Exit();
        }

        /// <summary>
        /// Only records the close in the trace; unregistering already happened in Channel_Closing.
        /// </summary>
        void Channel_Closed(object sender, EventArgs e)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "Session ID: {0}", m_sessionId);
            trace.Exit();
        }

        /// <summary>
        /// Removes this session from the server's connection table as soon as the channel starts
        /// closing, before the close completes.
        /// </summary>
        void Channel_Closing(object sender, EventArgs e)
        {
            Trace.WriteLine(string.Format("Channel closing: {0}", m_sessionId), "Trace5");
            Single<SdkServer>.instance.UnregisterConnection(m_sessionId);
        }

        /// <summary>
        /// A faulted channel never reaches a normal close, so unregistering here keeps the server
        /// from holding a dead session.
        /// </summary>
        void Channel_Faulted(object sender, EventArgs e)
        {
            Trace.WriteLine(string.Format("Channel to client session {0} faulted.", m_sessionId), "Trace1");
            Single<SdkServer>.instance.UnregisterConnection(m_sessionId);
        }

        /// <summary>
        /// True only while the cached channel is in the Opened state; a disposed channel is
        /// reported as not running instead of raising an exception.
        /// </summary>
        internal bool IsRunning
        {
            get
            {
                FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
                bool retVal = false;
                try
                {
                    retVal = m_channel.State == CommunicationState.Opened;
                }
                catch (ObjectDisposedException) { } // intentionally left as an empty catch block
                trace.Exit();
                return retVal;
            }
        }

        internal IStackControlCallback Callback
        {
           get { return m_callback; }
        }

        internal string SessionId
        {
           get { return m_sessionId; }
        }

        /// <summary>
        /// Applies client configuration XML unless group policy reports a FullArmor farm, in which
        /// case the XML is ignored and only the local default frame rate is written.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void SetIcaConfig(IcaConfig icaConfig)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                // Policy values are read with automatic locking and no caching, so the FullArmor
                // flag reflects the current policy store on every call.
                Obrotro.ICA.PicaSessionParametersAccessors pspAccessors = new Obrotro.ICA.PicaSessionParametersAccessors(GroupPolicy.Accessors.LockSetting.Automatic, GroupPolicy.Accessors.CacheSetting.No);

                if (pspAccessors.FullArmorFarm == false) //Save the ICA config only if it is not a Full Armor farm.
                {
                    trace.Log(FunctionTraceLevel.Summary, "NOT in FullArmor farm; DO process Config XML.");
                    // Update loads the new XML and MapConfiguration then applies it; the mapping
                    // step depends on the update having succeeded first.
                    Single<Configuration.ConfigurationManager>.instance.Update(icaConfig.Xml);
                    Single<Configuration.ConfigurationManager>.instance.MapConfiguration();
                }
                else //Special handling for Full Armor farms, which push their own settings; only the frame rate default is fixed here.
                {
                    trace.Log(FunctionTraceLevel.Summary, "In FullArmor farm; do not process Config XML.");

                    Obrotro.ICA.GraphicsPoliciesAccessors graphicsPoliciesAccessors = new Obrotro.ICA.GraphicsPoliciesAccessors(GroupPolicy.Accessors.LockSetting.Automatic, GroupPolicy.Accessors.CacheSetting.No);
                    // Writes 24 as the local default for FramesPerSecond; the value is then read
                    // back and traced at full level to confirm what policy now reports.
                    GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(graphicsPoliciesAccessors, "FramesPerSecond", 24);
                    trace.Log(FunctionTraceLevel.Full, "graphicsPoliciesAccessors.FramesPerSecond {0} ", graphicsPoliciesAccessors.FramesPerSecond);
                }
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                // Configuration failures reach the client as a typed ConfigurationError fault; any
                // other exception propagates unchanged.
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
            finally 
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Returns true when the stack reached the requested listening state, or when no change was
        /// needed, and false on a failed or timed-out wait.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public bool SetListening(bool isListening)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "Enable listener={0}", isListening);
            try
            {
                if (isListening)
                    return StartListener();
                else
                    return StopListener();
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Compares the current local date against the constant year, month and day field by field
        /// and returns isExpired. It has no role demand, unlike the other operations.
        /// </summary>
        public bool IsTimeLicensed()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            const int evaluationExpireAfterYear = 2013;
            const int evaluationExpireAfterMonth = 6; //June
            const int evaluationExpireAfterDay = 30;
            DateTime systemTime = DateTime.Now;
            bool isExpired = false;

            // An earlier year, an earlier month in the same year, or the same month up to and
            // including the cutoff day all set the flag; any later date leaves it false.
            if (systemTime.Year < evaluationExpireAfterYear)
            {
                isExpired = true;
            }
            else if (systemTime.Year == evaluationExpireAfterYear)
            {
                if (systemTime.Month < evaluationExpireAfterMonth)
                {
                    isExpired = true;
                }
                else if (systemTime.Month == evaluationExpireAfterMonth && systemTime.Day <= evaluationExpireAfterDay)
                {
                    isExpired = true;
                }
            }

            if (isExpired == false)
            {
                trace.Log("Evaluation License has expired");
            }

            return isExpired;
        }

        /// <summary>
        /// From Idle, starts the stack and waits for StackListening. From Shutdown, first waits up
        /// to StackCloseWaitTimeout for StackIdle, then starts and waits the same way. Any other
        /// state only logs an error and returns true.
        /// </summary>
        private bool StartListener()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool retSuccess = true;
            // The state is sampled once, so a transition that happens after this read is not seen
            // by the branch choice below.
            StackManager.StackState stackState = Single<StackManager>.instance.State;

            if (stackState == StackManager.StackState.Idle)  //SDK manages startup in READY state
            {
                //the stack manager always returns to the READY state after stopping or failure
                Single<StackManager>.instance.Start();  
                
                SdkStateManager stateManager = Single<SdkServer>.instance.StateManager;
                StackManager.StackState expected = StackManager.StackState.Listening;
                bool timedOut;
                // Blocks up to ListenChangeResponseTimeout for the listening substate; timedOut
                // separates a timeout from another failure of the wait.
                retSuccess = stateManager.WaitForStackState((SdkStateManager.Substates.StackListening), 
                            ListenChangeResponseTimeout, ref expected, out timedOut);

                if (!retSuccess)
                {
                    trace.Log(FunctionTraceLevel.Error, "SetListener failed.");
                    
                    if (timedOut)
                    {
                        trace.Log(FunctionTraceLevel.Error, "SetListener failed due to timeout.");
                        // Only a timeout aborts the listener, cancelling the start that never
                        // completed; other failures are just logged.
                        Single<StackManager>.instance.AbortListener();
                    }
                }
            }
            else //incompatible state or initializing/closing.  Wait for idle substate if the latter and re-test.
            {
                trace.Log(FunctionTraceLevel.Error, "Incorrect Stack manager state:{0}", stackState);

                // A stack that is shutting down is given time to reach idle before a fresh start
                // is attempted.
                if (stackState == StackManager.StackState.Shutdown)
                {
                    SdkStateManager stateManager = Single<SdkServer>.instance.StateManager;

                    //wait for stack to idle, since we're supposed to be READY when in SHUTDOWN stackState
                    StackManager.StackState expected = StackManager.StackState.Listening;
                    // Uses the longer close timeout of 10000 ms because a stack close may take
                    // longer than a listen change; if idle is never reached, the method returns
                    // false without starting.
                    retSuccess = stateManager.WaitForStackState((SdkStateManager.Substates.StackIdle), 
                                StackCloseWaitTimeout, ref expected);  
                    
                    if (retSuccess)  
                    {
                        // Same start-and-wait sequence as the Idle branch, now that the stack has
                        // closed.
                        Single<StackManager>.instance.Start();
                        bool timedOut;
                        retSuccess = stateManager.WaitForStackState((SdkStateManager.Substates.StackListening),
                                    ListenChangeResponseTimeout, ref expected, out timedOut);

                        if (!retSuccess)
                        {
                            trace.Log(FunctionTraceLevel.Error, "SetListener failed.");

                            if (timedOut)
                            {
                                trace.Log(FunctionTraceLevel.Error, "SetListener failed due to timeout.");
                                Single<StackManager>.instance.AbortListener();
                            }
                        }
                        
                    }
                }
            }

            trace.Exit();
            return retSuccess;
        }
        /// <summary>
        /// Stops the stack only when it is listening, then waits for it to leave that state; in any
        /// other state it does nothing and returns true.
        /// </summary>
        private bool StopListener()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool retSuccess = true;
            StackManager.StackState stackState = Single<StackManager>.instance.State;

            if (stackState == StackManager.StackState.Listening)
            {
                Single<StackManager>.instance.Stop();

                // The ACR cookie is cleared right after the stop request, before waiting on the
                // state change.
                Single<StackManager>.instance.Acr.ClearAcrCookie(); //clear out ACR since we're closing the stack
                                    
                // The substate flags are combined, so the wait succeeds as soon as the stack
                // reaches any of idle, connected or shutdown.
                SdkStateManager.Substates expected = (SdkStateManager.Substates.StackIdle | SdkStateManager.Substates.StackConnected | SdkStateManager.Substates.StackShutdown);
                SdkStateManager stateManager = Single<SdkServer>.instance.StateManager;
                StackManager.StackState preState = StackManager.StackState.Listening;
                // Returns false if none of those substates is reached within
                // ListenChangeResponseTimeout.
                retSuccess = stateManager.WaitForStackState(expected, ListenChangeResponseTimeout, ref preState);
                
            }
            else
            {
                trace.Log(FunctionTraceLevel.Full, "Stack manager already not listening: {0}", stackState);
            }

            trace.Exit();
            return retSuccess;
        }

        /// <summary>
        /// A false result from the session manager is reported to the client as a LogoffError fault
        /// with no further detail.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void LogoffUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                if (Single<SessionManager>.instance.LogoffUser() == false)
                {
                    LogoffError error = new LogoffError();
                    throw new FaultException<LogoffError>(error);
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Disconnects the ICA user and then stops the listener, in that order; StopListener's
        /// result is not returned, and it has no effect unless the stack is listening.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void DisconnectIcaUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                Single<SessionManager>.instance.DisconnectIcaUser();

                // Portica should not start listening once
                // the disconnect request is received.
                StopListener();
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Shows a message box in the active ICA session. Without an active session, or when the
        /// native send returns a nonzero code, a SendMessageError fault is thrown with a matching
        /// reason.
        /// </summary>
        [CLSCompliant(false)]
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void SendMessage(MessageDetails message)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                if (Single<HotCache>.instance.GetIsIcaSessionRunning())
                {
                    uint styleFlags = 0;
                    // An icon value not listed here leaves styleFlags at 0, so the message is sent
                    // with no icon style.
                    switch (message.Icon)
                    {
                        case MessageDetails.IconType.Error:
                            styleFlags = MessageBoxStyles.MB_ICONERROR;
                            break;
                        case MessageDetails.IconType.Information:
                            styleFlags = MessageBoxStyles.MB_ICONINFORMATION;
                            break;
                        case MessageDetails.IconType.Question:
                            styleFlags = MessageBoxStyles.MB_ICONQUESTION;
                            break;
                        case MessageDetails.IconType.Warning:
                            styleFlags = MessageBoxStyles.MB_ICONWARNING;
                            break;
                    }

                    UInt32 response = 0;

                    // The session id comes from the hot cache, and the message's Timeout is passed
                    // through unchanged; the user's response is written to response but not used
                    // afterwards.
                    uint errorCode = PicaWsAPI.PICASendMessage(IntPtr.Zero, (uint)Single<HotCache>.instance.GetIcaSessionId(),
                        message.MessageTitle, 0, message.MessageText, 0, styleFlags, message.Timeout,
                        ref response, false);

                    // Any nonzero code is reported as GenericFailure; the specific code is not
                    // passed on to the client.
                    if (errorCode != 0)
                    {
                        SendMessageError error = new SendMessageError();
                        error.Reason = SendMessageError.ErrorReason.GenericFailure;
                        throw new FaultException<SendMessageError>(error);
                    }
                }
                else
                {
                    SendMessageError error = new SendMessageError();
                    error.Reason = SendMessageError.ErrorReason.NoActiveIcaSession;
                    throw new FaultException<SendMessageError>(error);
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Delegates the reset entirely to the stack manager; failures propagate as raised, with no
        /// fault conversion.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void ResetIcaStack()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                Single<StackManager>.instance.Reset();
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// The inner try turns configuration failures into a ConfigurationError fault, while the
        /// outer finally closes the trace on every path, including that fault.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void RestoreDefaultIcaConfig()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                try
                {
                    Single<Configuration.ConfigurationManager>.instance.RestoreDefaultIcaConfig();
                }
                catch (Portica.Configuration.ConfigurationException ce)
                {
                    throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Stores the mode on the server singleton, so it is shared by all sessions rather than
        /// held per client.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public void SetPolicyConfigMode(PolicyConfigModeEnum mode)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "Mode={0}", mode);
            try
            {
                Single<SdkServer>.instance.PolicyConfigMode = mode;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Reads the state tracked by the server's state manager; trace.Exit runs on both the
        /// success path and the failure path, and the exception is rethrown unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public IcaStackStateEnum GetCurrentStackState()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                IcaStackStateEnum state = Single<SdkServer>.instance.StateManager.State;
                trace.Exit("Return={0}", state);
                return state;
            }
            catch (Exception e)
            {
                trace.Exit("Call failed with exception, type: {0}, message: {1}", e.GetType(), e.Message);
                throw;
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public User GetCurrentUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                String domain, userName;
                // The session manager fills in the domain and user name through out parameters,
                // and the pair is returned as a new User.
                Single<SessionManager>.instance.GetUser(out domain, out userName);
                trace.Exit("Return={0}\\{1}", domain, userName);
                return new User(domain, userName);
            }
            catch (Exception e)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", e.GetType(), e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns an empty string when no active ICA session is held in the locked container.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetIcaClientName()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                string retval = string.Empty;
                // The using block releases the container's lock once the client name has been
                // read, including when the read throws.
                using (LockedItem<IcaSession> activeSession
                    = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    if (activeSession != null)
                    {
                        retval = activeSession.Item.ClientConfig.ClientName;
                    }
                }

                trace.Exit("Return={0}", retval);
                return retval;
            }
            catch (Exception e)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", e.GetType(), e.Message);
                throw;
            }
        }

        /// <summary>
        /// Schema, default and current configuration reads share one pattern: the returned length
        /// is traced, configuration errors become ConfigurationError faults, and other exceptions
        /// are traced and rethrown.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetConfigSchema()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                string retval = Single<Configuration.ConfigurationManager>.instance.GetConfigSchema();
                trace.Exit("Return schema of length={0}", retval.Length);
                return retval;
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                // The reason and message are logged before conversion, so the trace keeps detail
                // that may not survive in the fault.
                trace.Exit("Expected config exception, reason: {0}, message: {1}", ce.Reason, ce.Message);
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
            catch (Exception e)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", e.GetType(), e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the default configuration text from the configuration manager; the length, not
        /// the content, is traced.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetDefaultConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                string retval = Single<Configuration.ConfigurationManager>.instance.GetDefaultConfiguration();
                trace.Exit("Return config of length={0}", retval.Length);
                return retval;
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                trace.Exit("Expected config exception, reason: {0}, message: {1}", ce.Reason, ce.Message);
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
            catch (Exception e)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", e.GetType(), e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the configuration currently held by the configuration manager; as in the methods
        /// above, trace.Exit runs once on each path instead of in a finally block.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = SdkRoleName)]
        public string GetCurrentConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            try
            {
                string retval = Single<Configuration.ConfigurationManager>.instance.GetCurrentConfiguration();
                trace.Exit("Return config of length={0}", retval.Length);
                return retval;
            }
            catch (Portica.Configuration.ConfigurationException ce)
            {
                trace.Exit("Expected config exception, reason: {0}, message: {1}", ce.Reason, ce.Message);
                throw new FaultException<ConfigurationError>(ce.ConvertToConfigError());
            }
            catch (Exception e)
            {
                trace.Exit("Unexpected exception, type: {0}, message: {1}", e.GetType(), e.Message);
                throw;
            }
        }
    }
}
