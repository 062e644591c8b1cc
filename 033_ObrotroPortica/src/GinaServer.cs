namespace Obrotro.Portica
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    
    using System.Diagnostics;
    using System.Threading;
    using System.Reflection;
    using System.ServiceModel;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using System.Security.AccessControl;
    using System.Security.Principal;

using Obrotro.ICA;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// The GinaServer that allows a C# service to communicate with the C++ GINA.
    /// </summary>
    internal class GinaServer
    {
        /// <summary>
        /// Named pipe over which PICA (this process) receives messages from the GINA.
        /// </summary>
        private const string IncomingPipeServerNameTemplate = @"CTX_PICA_GINA_TO_SVC_{0}";

        /// <summary>
        /// Named pipe over which the GINA receives messages from PICA (this process).
        /// </summary>
        private const string OutgoingPipeServerNameTemplate = @"CTX_PICA_SVC_TO_GINA_{0}";

        /// <summary>
        /// Event used to notify PICA (this process) that the GINA has sent a message.
        /// </summary>
        private const string IncomingNotificationEventTemplate = @"Global\CTX_PICA_GINA_TO_SVC_MSG_{0}";

        /// <summary>
        /// Event used to notify the GINA that PICA (this process) has sent a message.
        /// </summary>
        private const string OutgoingGinaNotificationEventTemplate = @"Global\CTX_PICA_SVC_TO_GINA_MSG_{0}";

        /// <summary>
        /// The currently processing message from the GINA.
        /// </summary>
        private GinaMsgContext<IncomingGinaMsg> m_currMsg = null;

        #region Structures

        /// <summary>
        /// Contains properties of an incoming GINA message.
        /// </summary>
        /// <remarks>
        /// This structure should match the GINA_MSG structure in PortiCredential.h as it will be sent over
        /// the incoming GINA pipe (GINA_TO_PICA) by the GINA.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct IncomingGinaMsg
        {
            /// <summary>
            /// Message type.
            /// </summary>
            public uint MsgType;

            /// <summary>
            /// Sequence id.
            /// </summary>
            public uint SequenceId;

            /// <summary>
            /// Session id.
            /// </summary>
            public uint SessionId;

            /// <summary>
            /// Optional flags.
            /// </summary>
            public uint MsgFlags;

            /// <summary>
            /// Username passed from GINA.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public string UserName;

            /// <summary>
            /// Domain passed from GINA.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public string Domain;
        }

        /// <summary>
        /// Contains the properties for an outgoing GINA message.
        /// </summary>
        /// <remarks>
        /// This structure should match the GINA_MSG structure in PortiCredential.h as it will be sent over
        /// the outgoing GINA pipe (PICA_TO_GINA) to the GINA.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OutgoingGinaMsg
        {
            /// <summary>
            /// Message type.
            /// </summary>
            public uint MsgType;

            /// <summary>
            /// Sequence id.
            /// </summary>
            public uint SequenceId;

            /// <summary>
            /// Flags such as for cancel new session.
            /// </summary>
            public uint MsgFlags;

            /// <summary>
            /// Username in PICA_TO_GINA_AUTOLOGON_MSG.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public string UserName;

            /// <summary>
            /// Domain in PICA_TO_GINA_AUTOLOGON_MSG.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public string Domain;

            /// <summary>
            /// Password in PICA_TO_GINA_AUTOLOGON_MSG.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 528)]
            public byte[] Password;
        }

        #endregion

        #region Enumerations

        /// <summary>
        /// Flags for messages from the GINA.
        /// </summary>
        [Flags]
        enum IncomingMsgFlags : uint
        {
            /// <summary>
            /// The GINA is still waiting to connect to the newly created PICA shell, call SkipShellLaunch to cancel the wait.
            /// </summary>
            WaitingForPicaShellLaunch = 1,

            /// <summary>
            /// The user on the GINA is a member of the RDP Administrators group.
            /// </summary>
            UserInRdpAdminGroup = 2,
        }

        [Flags]
        enum IncomingMsgReplyFlags : uint
        {
            /// <summary>
            /// Specifies that GINA should close the incoming pipe to PicaSvc and continue workstation unlock.
            /// From LaunchPica.cpp (Svc#UserLogon)
            /// There are cases in Svc#UserLogon where we (PicaSvc) determine that we don't need any more info from GINA.
            /// At this point we don't want GINA to continue to extract CSGina, or wait for Pica.exe.  The workstation should just be unlocked.
            /// 1) We're in the case where we're waiting for Vista to connect back the session during preboot phase which means we don't want to hold up workstation unlock.
            /// 2) There was a CLI_MSG_STOP_WAITING_FOR_SHELL in the CTX_RETRY_CONNECT_VCHANNEL_IN_STRUCT so Vista will never connect back the wait thread so we don't need to hold up workstation unlock.
            /// 3) There might've been a CLI_MSG_CANCEL_EXTCONNECTION in the CTX_RETRY_CONNECT_VCHANNEL_IN_STRUCT but GINA will never check for this from the point of RetryConnectSession on.  Hence we force GINA's hand here
            /// and let it know the workstation should just be unlocked.
            /// 4) If we can't trigger an RDP autologon (regardless of whether rdpguest is logged on or not)
            /// </summary>
            SessionAlreadyDestroyed = 1,

            /// <summary>
            /// If the RDP autologon was successfully triggered by NotifyReconnectSession.  Upon seeing this flag GINA will skip the creation process.
            /// </summary>
            RdpAutoLogonTriggered = 2
        }

        /// <summary>
        /// The valid incoming message types that can be sent from the GINA.
        /// </summary>
        enum IncomingMessageTypes : uint
        {
            /// <summary>Specifies that a user has logged into the machine.</summary>
            NotifyLogon = 0,

            /// <summary>Specifies that a user has logged out of the machine.</summary>
            NotifyLogoff = 1,

            /// <summary>Specifies that the machine has become unlocked.</summary> 
            NotifyUnlock = 2,

            /// <summary>
            /// Specifies that GINA was waiting for shell creation (after returning TRUE to NotifyLogon) but it failed to launch.
            /// </summary>
            ShellLaunchFailed = 3,

            /// <summary>Specifies that the GINA needs to cancel its pending Obrotro ICA connection.</summary>
            CancelIcaConnection = 4,

            /// <summary>Specifies that a user has locked the machine.</summary>
            NotifyLock = 5,

            /// <summary>Specifies that a user has initialised the shutdown of the machine.</summary>
            NotifyShutdown = 6,

            /// <summary>Specifies that a user has begun a hibernating the machine.</summary>
            NotifyHibernate = 7,

            /// <summary>Specifies that a user has begun a standby of the machine.</summary>
            NotifyStandby = 8,

            /// <summary>Specifies that a user is restarting the machine.</summary>
            NotifyRestart = 9,

            /// <summary>Specifies that a user has disconnected from an RDP session.</summary>
            NotifyRdpDisconnect = 10,

            /// <summary>Specifies that gina should trigger RDP autologon.</summary>
            TriggerRdpAutoLogon = 11,

            /// <summary>Specifies that a user is trying to logon on a specified session.</summary>
            NotifyVistaPreLogon = 12,

            /// <summary>Specifies that a user has been connected to a session.</summary>
            NotifyWinstationConnect = 13
        }

        /// <summary>
        /// Flags for messages to the GINA.
        /// </summary>
        [Flags]
        enum OutgoingMsgFlags : uint
        {
            /// <summary>The ICA connection was canceled by the server due to client encryption policy issues.</summary>
            CancelReasonClientEncryptionPolicy = 1,

            /// <summary>The ICA connection was canceled by the server because there are no licenses available.</summary>
            CancelReasonNoLicenseAvailable = 2,

            /// <summary>The ICA connection was canceled by the server because of errors.</summary>
            CancelReasonGenericError = 4,

            /// <summary>The ICA connection was canceled by the server because there are no rdp licenses available.</summary>
            CancelReasonNoRdpLicenseAvailable = 8
        }

        /// <summary>
        /// The valid outgoing message types that can be sent to the GINA.
        /// </summary>
        enum OutgoingMessageTypes : uint
        {
            /// <summary>Requests that the GINA perform a single (possibly first) logon.</summary>
            PerformAutoLogon = 0,

            /// <summary>Requests that the GINA perform an ACR approved autologon.</summary>
            PerformAcrAutoLogon = 1,

            /// <summary>Request that the GINA lock the machine.</summary>
            LockWorkstation = 2,

            /// <summary>Request that the GINA log the user off the machine.</summary>
            LogoffUser = 3,

            /// <summary>Request that the GINA permit the shell to be launched.</summary>
            LaunchShell = 4,

            /// <summary>Request that the GINA cancel waiting for a shell to launch.</summary>
            CancelNewSession = 5,

            /// <summary>Request that the GINA skip the shell launch in the logon flow as we're targetting a session that's already logged on and don't need a shell.</summary>
            SkipShellLaunch = 6,

            /// <summary>Request that the GINA respond with its current state.</summary>
            QueryState = 7,

            /// <summary>Informing GINA to log this as a Secure Attention Sequence.</summary>
            SwitchConsoleNotify = 8,

            /// <summary>Request that GINA disconnect this RDP session</summary>
            RdpDisconnectUser = 9,

            /// <summary>PICA svc has detected a logon at initial startup.</summary>
            ServiceDetectedLogon = 10,

            /// <summary>Request that the GINA perform an ACR approved reauthentication.</summary>
            PerformAcrReauthentication = 11,

            /// <summary>
            /// Performs a validation to check if it's a valid sas or not.
            /// </summary>
            SendSASCommand = 12
        }

        /// <summary>
        /// Flags of message replies from the GINA.
        /// </summary>
        [Flags]
        enum ReplyMsgFlags : uint
        {
            /// <summary>No reply flags specified.</summary>
            None = 0,

            /// <summary>Specifies that the workstation was locked.</summary>
            WorkstationLocked = 1,

            /// <summary>Specifies that the workstation will be locked when the appropriate event is recieved.</summary>
            WorkstationLockPending = 2
        }

        /// <summary>
        /// Specifies the reasons for why starting up a new shell can fail which
        /// then affects what response to return on NotifyNewSessionProceed.
        /// </summary>
        public enum ShellLaunchErrors : int
        {
            /// <summary>Client encryption policy prevents the shell from starting.</summary>
            ClientEncryptionPolicyFailed = 0,

            /// <summary>No ICA client licenses are available.</summary>
            NoLicenseAvailable = 1,

            /// <summary>Some other unknown error.</summary>
            GenericError = 2,

            /// <summary>No rdp licenses available.</summary>
            NoRdpLicenseAvailable = 3
        }

        /// <summary>
        /// Flags for the state of the GINA.
        /// </summary>
        [Flags]
        public enum ReplyGinaStates : int
        {
            /// <summary>Specifies that the state of the GINA is not known.</summary>
            Unknown = 0,

            /// <summary>The GINA is in the logged out state.</summary>
            LoggedOut = 1,

            /// <summary>The GINA is in the logged in state.</summary>
            LoggedIn = 2,

            /// <summary>The GINA is in the locked state.</summary>
            Locked = 4,

            /// <summary>The GINA is in the disconnected state.</summary>
            Disconnect = 8,
        }

        #endregion

        #region Thread/Named Pipe State

        /// <summary>
        /// The time to wait for a connection to the PicaGINA pipes before giving up.
        /// </summary>
        uint ConnectTimeout = 60000;

        /// <summary>
        /// The time to wait for a read/write operation to complete on the PicaGINA pipes.
        /// </summary>
        uint IOTimeout = 60000;

        /// <summary>
        /// The time to wait for the GINA to respond to an AUTO_LOGON message before giving up.
        /// </summary>
        uint DefaultAutoLogonTimeout = 120000;

        /// <summary>
        /// The time to wait for the ServerThread to shutdown before violently killing it.
        /// </summary>
        uint ThreadTimeout = 5000;

        #endregion

        /// <summary>
        /// Specifies the name of the incoming named pipe.
        /// </summary>
        readonly string IncomingPipeServerName;
        /// <summary>
        /// Specifies the name of the outgoing named pipe.
        /// </summary>
        readonly string OutgoingPipeServerName;
        /// <summary>
        /// Specifies the name of the incoming notification event.
        /// </summary>
        readonly string IncomingNotificationEvent;
        /// <summary>
        /// Specifies the name of the outgoing notification event.
        /// </summary>
        readonly string OutgoingGinaNotificationEvent;

        /// <summary>
        /// Specifies that the server thread should gracefully shutdown.
        /// </summary>
        bool m_bShutdownServerThread = false;
        /// <summary>
        /// The queue of pending tasks for the server thread.
        /// </summary>
        System.Collections.Generic.LinkedList<ThreadWorkItem> m_workQueue = new System.Collections.Generic.LinkedList<GinaServer.ThreadWorkItem>();
        /// <summary>
        /// A delegate definition for server thread work items.
        /// </summary>
        delegate void ThreadWorkItem();

        /// <summary>
        /// Thread waiting in ServerThread.
        /// </summary>
        Thread m_thread;
        /// <summary>
        /// Event to notify the server thread of an incoming work item.
        /// </summary>
        EventWaitHandle m_eventWorkItem;
        /// <summary>
        /// Event the thread to inform that the workstation was locked
        /// </summary>
        EventWaitHandle m_eventLocked;
        /// <summary>
        /// Event to notify the server thread of a completed GINA message from a different thread.
        /// </summary>
        EventWaitHandle m_eventGinaMsg;
        /// <summary>
        /// Named pipe to receive messages from the GINA.
        /// </summary>
        NamedPipeServer m_pipeFromGina = null;

        /// <summary>
        /// The session id where the GinaServer is running.
        /// </summary>
        uint m_sessionId;

        /// <summary>
        /// Object used to synchronize access to GINA messages.
        /// This lock is held in FireEvent while waiting for the GINA thread to read message contents.
        /// </summary>
        object m_readInProgressLock;

        /// <summary>
        /// The amount of time to wait before we assume the GinaServer has locked the workstation.
        /// </summary>
        int LockReplyTimeout = 10000; // 10 seconds by default

        /// <summary>
        /// GinaServer constructor.
        /// </summary>
        public GinaServer(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Initial legacy - hard-coded values that are overridden by policy if supported (pre-SP4).
            ConnectTimeout = 60000;
            IOTimeout = 60000;
            ThreadTimeout = 5000;

            // Set up the policies.
            Obrotro.ICA.PicaSessionParametersAccessors picaSessParam = new Obrotro.ICA.PicaSessionParametersAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.Yes,
                                                                                                       Obrotro.GroupPolicy.Accessors.CacheSetting.Yes);
            // The hard-coded values above are replaced here straight away by the policy values.
            ConnectTimeout = (uint)picaSessParam.PipeConnectTimeout;
            IOTimeout = (uint)picaSessParam.PipeIOTimeout;
            ThreadTimeout = (uint)picaSessParam.ThreadShutdownTimeout;

            if (PorticaService.DisablePicaSvcGinaTimeouts)
            {
                // The maximum value is used as an unlimited wait. Where it is later cast to int it
                // becomes -1, which the wait APIs read as Infinite.
                ConnectTimeout = uint.MaxValue;
                IOTimeout = uint.MaxValue;
                ThreadTimeout = uint.MaxValue;
            }

            trace.Log("PipeConnectTimeout = {0}", this.ConnectTimeout);
            trace.Log("PipeIOTimeout = {0}", this.IOTimeout);
            trace.Log("ThreadShutdownTimeout = {0}", this.ThreadTimeout);
            
            // Create the GINA handshake objects.
            m_sessionId = sessionId;
            // Every name carries the session id, so each session's GinaServer gets its own pipes
            // and events.
            IncomingPipeServerName = string.Format(IncomingPipeServerNameTemplate, sessionId);
            IncomingNotificationEvent = string.Format(IncomingNotificationEventTemplate, sessionId);
            OutgoingPipeServerName = string.Format(OutgoingPipeServerNameTemplate, sessionId);
            OutgoingGinaNotificationEvent = string.Format(OutgoingGinaNotificationEventTemplate, sessionId);
            m_bShutdownServerThread = false;
            m_readInProgressLock = new object();
        }

        /// <summary>
        /// Initializes GinaServer, starts the ServerThread.
        /// </summary>
        public bool Initialize()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bSuccess = false;

            try
            {
                // Create the objects.
                m_eventWorkItem = new EventWaitHandle(false, EventResetMode.AutoReset);
                m_eventLocked = new EventWaitHandle(false, EventResetMode.AutoReset);

                SecurityIdentifier LocalSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier LocalServiceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

                // Create and populate our event wait security ACL.
                EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
                EventWaitHandleRights eventRights = EventWaitHandleRights.Modify | 
                    EventWaitHandleRights.Delete | EventWaitHandleRights.Synchronize;
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(LocalSystemSid, eventRights, AccessControlType.Allow));
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(LocalServiceSid, eventRights, AccessControlType.Allow));

                // Create and populate our pipe security ACL.
                FileSecurity fileSecurity = new FileSecurity();
                FileSystemRights fileRights = FileSystemRights.ReadData | FileSystemRights.WriteData | 
                    FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | 
                    FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | 
                    FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | 
                    FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
                fileSecurity.AddAccessRule(new FileSystemAccessRule(LocalSystemSid, fileRights, AccessControlType.Allow));
                fileSecurity.AddAccessRule(new FileSystemAccessRule(LocalServiceSid, fileRights, AccessControlType.Allow));

                // FILE_FLAG_FIRST_PIPE_INSTANCE makes creation fail if the pipe name already
                // exists, so a second server for the same session cannot start.
                m_pipeFromGina = NamedPipeServer.Create(
                        IncomingPipeServerName,
                        OPEN_MODE.PIPE_ACCESS_DUPLEX | OPEN_MODE.FILE_FLAG_OVERLAPPED |
                            OPEN_MODE.FILE_FLAG_FIRST_PIPE_INSTANCE, PIPE_MODE.PIPE_TYPE_MESSAGE | PIPE_MODE.PIPE_READMODE_MESSAGE,
                        (uint)Marshal.SizeOf(typeof(IncomingGinaMsg)), fileSecurity);
                m_currMsg = new GinaMsgContext<IncomingGinaMsg>(m_pipeFromGina, (int)ConnectTimeout, (int)IOTimeout);

                // m_currMsg is built before this null check, so it can wrap a null pipe when
                // Initialize returns false.
                if (m_pipeFromGina != null)
                {
                    // Create the event wait.
                    bool bCreated;
                    // This event is opened or created under the ACL above, which grants access to
                    // LocalSystem and LocalService only.
                    m_eventGinaMsg = new EventWaitHandle(false, EventResetMode.AutoReset, IncomingNotificationEvent, out bCreated, eventSecurity);

                    // Start the server thread.
                    m_thread = new Thread(ServerThread);
                    m_thread.Start();

                    // All done initing.
                    bSuccess = true;
                }
            }
            catch (IOException e)
            {
                trace.Log("IOException Reason:{0}", e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                trace.Log("UnauthorizedAccessException Reason:{0}", e.Message);
            }
            catch (WaitHandleCannotBeOpenedException e)
            {
                trace.Log("WaitHandleCannotBeOpenedException Reason:{0}", e.Message);
            }
            catch (ArgumentException e)
            {
                trace.Log("ArgumentException Reason:{0}", e.Message);
            }

            trace.Exit("Return:{0}", bSuccess);

            return bSuccess;
        }

        /// <summary>
        /// Shuts down GinaServer, stops the ServerThread.
        /// </summary>
        public void Shutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log("Shutting down for session = {0}", m_sessionId);

            // Inform the server thread to shutdown.
            if (m_thread == null || !m_thread.IsAlive)
            {
                trace.Exit();
                return;
            }

            // If Shutdown runs on the server thread itself, for example from a work item, it
            // cannot join itself, so it only sets the flag that the loop checks after the current
            // event.
            if (m_thread != Thread.CurrentThread)
            {
                // The shutdown item is queued before CancelIo, so once the thread leaves a blocked
                // receive, the next thing it dequeues throws ThreadShutdownException.
                QueueWorkItem(ThreadShutdown);
                // "Cancel" the incoming GINA pipe to force the server thread out of
                //  WaitAny() and into its ThreadShutdownExceptionExceptionHandler 
                //  if it's waiting for something.
                m_currMsg.CancelIo();
            
                // But give it a chance to shutdown, if that fails abort it.
                if (!m_thread.Join((int)ThreadTimeout))
                {
                    trace.Log("Session shutdown timed out - Aborting thread");
                    // Abort runs only after ThreadTimeout passes. ServerThread catches
                    // ThreadAbortException so CleanInternalObjects still runs.
                    m_thread.Abort();
                }
            }
            else
            {
                // Tell the thread to shut down at its next opportunity.
                m_bShutdownServerThread = true;
            }
            
            trace.Exit();
        }

        /// <summary>
        /// Cleans up the internal objects.
        /// </summary>
        void CleanInternalObjects()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Clean up waits.
            if (m_eventLocked != null)
            {
                m_eventLocked.Close();
            }
            if (m_eventWorkItem != null)
            {
                m_eventWorkItem.Close();
            }
            if (m_eventGinaMsg != null)
            {
                m_eventGinaMsg.Close();
            }

            // Clean up message handling.
            if (m_pipeFromGina != null)
            {
                m_pipeFromGina.Dispose();
            }

            trace.Exit();
        }

        /// <summary>
        /// Send the message to the GINA requesting the workstation to lock.
        /// </summary>
        /// <returns>Whether the request was successfully handled.</returns>
        public bool SendLockMessage()
        {
            return SendLockMessage(true);
        }

        public bool SendLockMessage(bool bWait) 
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ReplyMsgFlags replyFlags = ReplyMsgFlags.None;
            bool success = SendLockMessage(ref replyFlags);

            if (success)
            {
                // The wait happens only when the flags are exactly WorkstationLockPending. If
                // WorkstationLocked is set as well, there is no wait.
                if (replyFlags == ReplyMsgFlags.WorkstationLockPending)
                {
                    if (bWait)
                    {
                        trace.Log("Reply message flags for Lock {0}. Waiting for lock to complete.", replyFlags);

                        // The response indicates the workstation will be locked, wait for up to LockReplyTimeout
                        // for it to complete before proceeding.
                        m_eventLocked.WaitOne(LockReplyTimeout, false);
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Short, "Reply message flags for Lock {0}", replyFlags);
                }
            }

            trace.Exit("Success={0}", success);
            return success;
        }

        public bool SendLockMessageWaitTimeout(int LockWaitTimeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ReplyMsgFlags replyFlags = ReplyMsgFlags.None;

            // Values of zero or less, or above LockReplyTimeout, fall back to LockReplyTimeout
            // (10000 ms), so the wait never goes past 10 seconds.
            if (LockWaitTimeout <= 0 || LockWaitTimeout > LockReplyTimeout)
            {
                LockWaitTimeout = LockReplyTimeout;
            }

            // reset back the state of event not to let it signal by gina for previous case.
            // Ideally GINA should not signal this event if it is not found, since we are not expecting response.
            // But since we do not have control over GINA, this is the only way to control this behavior.
            m_eventLocked.Reset();
            bool success = SendLockMessage(ref replyFlags);

            if (success)
            {
                // Not verifying gina reply flags here. 
                // During session logoff, we can get this message with different flags.
                // But we still need to give opportunity to gina,
                // to handle logoff properly.
                trace.Log("Lock message sentm Waiting for {0}sec for lock to complete.", LockWaitTimeout / 1000);

                    // On this waithandle, wait for given or LockReplyTimeout(10 sec),
                    // with this we will wait for gina to respond since it would get set in gina if its reply message is of lock event.
                m_eventLocked.WaitOne(LockWaitTimeout, false);
            }

            trace.Exit("Success={0}", success);
            return success;
        }

        bool SendLockMessage(ref ReplyMsgFlags ReplyFlags)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            CDE.IcaStressEvent.RequestLockWorkstation(m_sessionId);

            uint flags = 0;
            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            msg.MsgType = (uint)OutgoingMessageTypes.LockWorkstation;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref flags);
            ReplyFlags = (ReplyMsgFlags)flags;

            trace.Exit("Success={0}", success);
            return success;
        }

        public bool SendCtrlAltDelMessage()
        {
            ReplyMsgFlags replyFlags = ReplyMsgFlags.None;
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            uint flags = 0;
            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            msg.MsgType = (uint)OutgoingMessageTypes.SendSASCommand;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref flags);
            replyFlags = (ReplyMsgFlags)flags;

            trace.Exit("Success={0}, ReplyFlags={1}", success, replyFlags);
            return success;
        }

        /// <summary>
        /// Send the message to the GINA requesting the user logged off the workstation.
        /// </summary>
        /// <param name="seqId">The sequence number for validation between older builds of GINA/SRS.</param>
        /// <returns>Whether the request was successfully handled.</returns>
        public bool SendLogoffMessage(uint seqId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;

            msg.SequenceId = seqId;
            msg.MsgType = (uint)OutgoingMessageTypes.LogoffUser;
            bool result = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", result);
            return result;
        }

        /// <summary>
        /// Send the message to the GINA requesting the user to be disconnected from an RDP session.
        /// </summary>
        /// <param name="seqId">The sequence number for validation between older builds of GINA/SRS.</param>
        /// <returns>Whether the request was successfully handled.</returns>
        public bool SendRdpDisconnectMessage(uint seqId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // GINA returns the sequence id as well.
            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;

            msg.SequenceId = seqId;
            msg.MsgType = (uint)OutgoingMessageTypes.RdpDisconnectUser;
            bool result = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", result);
            return result;
        }

        /// <summary>
        /// Send the message to the GINA to notify that we've detected a logon at service startup so EGFilt.exe should be restarted.
        /// </summary>
        /// <returns>Whether the request was successfully handled.</returns>
        public bool SendServiceDetectedLogonMessage(uint sequenceId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint replyFlags = 0;

            msg.SequenceId = sequenceId;
            msg.MsgType = (uint)OutgoingMessageTypes.ServiceDetectedLogon;
            bool result = SendMessageToGina(ref msg, (int)IOTimeout, ref replyFlags);

            trace.Exit("Success={0}", result);
            return result;
        }

        /// <summary>
        /// Send the message to the GINA requesting that the GINA launch the shell.
        /// </summary>
        /// <returns>Whether the GINA successfully launched the shell.</returns>
        public bool SendLaunchShellMessage()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            CDE.IcaStressEvent.RequestShellLaunch(m_sessionId);

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;
            bool success;

            msg.MsgType = (uint)OutgoingMessageTypes.LaunchShell;

            // Set timeout value from autologon
            int replyWaitTimeout = GetAutoLogonReplyWaitTimeoutValue();
            trace.Log("SendLaunchShellMessage: setting timeout to: {0} ", replyWaitTimeout);
            
            success = SendMessageToGina(ref msg, replyWaitTimeout, ref ReplyFlags);
            trace.Exit("Success={0}", success);
            return success;
        }

        /// <summary>
        /// Send the message to the GINA requesting the GINA skip the shell launch as we're targetting a session that's already logged on and we don't need a shell.
        /// </summary>
        /// <returns>Whether the GINA skipped the shell launch.</returns>
        public bool SendSkipShellLaunchMessage(uint seqNumber)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;
            msg.MsgType = (uint)OutgoingMessageTypes.SkipShellLaunch;
            msg.SequenceId = seqNumber;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", success);
            return success;
        }

        /// <summary>
        /// Send the message to the GINA requesting that the GINA cancel waiting for the new shell.
        /// </summary>
        /// <param name="reason">The reason for canceling the reconnect.</param>
        public bool SendCancelNewSessionMessage(ShellLaunchErrors reason)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool returnValue = true;

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;
            msg.MsgType = (uint)OutgoingMessageTypes.CancelNewSession;

            // For the time being, map ICA_STACK_RECONNECTION_RESULT_FAILURE_CLIENT_POLICY (-206), ICA_STACK_RECONNECTION_RESULT_FAILURE_NOLICENSEAVAILABLE(-301), or others
            switch (reason)
            {
                case ShellLaunchErrors.ClientEncryptionPolicyFailed:
                    msg.MsgFlags = (uint)OutgoingMsgFlags.CancelReasonClientEncryptionPolicy;
                    break;

                case ShellLaunchErrors.NoLicenseAvailable:
                    msg.MsgFlags = (uint)OutgoingMsgFlags.CancelReasonNoLicenseAvailable;
                    break;

                case ShellLaunchErrors.NoRdpLicenseAvailable:
                    msg.MsgFlags = (uint)OutgoingMsgFlags.CancelReasonNoRdpLicenseAvailable;
                    break;

                default:
                    msg.MsgFlags = (uint)OutgoingMsgFlags.CancelReasonGenericError;
                    break;
            }

            returnValue = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", returnValue);
            return returnValue;
        }

        public unsafe bool SendAutoLogonMessage(uint seqNumber, ClientCredentials creds)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;

            if (creds != null)
            {
                try
                {
                    OutgoingGinaMsg msg = new OutgoingGinaMsg();
                    msg.MsgType = (uint)OutgoingMessageTypes.PerformAutoLogon;
                    msg.SequenceId = seqNumber;
                    msg.UserName = creds.UserName;
                    msg.Domain = creds.DomainName;

                    // Get the size of the unmanged buffer we need to hold the managed data.
                    using (UnmanagedBuffer msgData = UnmanagedBuffer.AllocCopy(msg, MethodInfo.GetCurrentMethod()))
                    {
                        // Clear the incoming message to get rid of the password.
                        msgData.SecureZeroMem = true;

                        IntPtr passAddress = IntPtr.Zero;
                        UInt32 replyFlags = 0;

                        unsafe
                        {
                            // Get the password address.
                            IntPtr byteOffset = Marshal.OffsetOf(typeof(OutgoingGinaMsg), "Password");
                            // The password field is found by its marshalled offset inside the
                            // unmanaged copy. The managed Password array is null, so the bytes are
                            // written straight into native memory and never pass through a managed
                            // array.
                            passAddress = new IntPtr(((byte*)msgData.Address.ToPointer()) + byteOffset.ToInt64());
                        }

                        if (creds.IsPassValid() && msgData.Address != IntPtr.Zero)
                        {
                            // This copies creds.PassSize bytes into a 528-byte field. It relies on
                            // ClientCredentials keeping PassSize within that size.
                            Kernel32.CopyMemory(passAddress, creds.PassData, creds.PassSize);

                            trace.Private("Pushing creds to gina, domain\\user={0}\\{1}", msg.Domain, msg.UserName);

                            CDE.IcaStressEvent.RequestAutoLogon(m_sessionId);
                            // The reply timeout comes from the registry-derived autologon value,
                            // not IOTimeout, because an autologon can take longer than a plain
                            // pipe operation.
                            returnValue = SendMessageToGina(msgData, GetAutoLogonReplyWaitTimeoutValue(), ref replyFlags);
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.Error, Properties.Resources.Gina_SsoFailedInternalError);
                        }
                    }
                }
                finally
                {
                    // The credentials are disposed here in every path, including failure and
                    // exception. Callers must not use creds after this call.
                    creds.Dispose();
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Short, "Not publishing credentials to gina as there were none available.");
            }

            if (returnValue)
            {
                CDE.IcaStressEvent.AutoLogonProcessed(m_sessionId);
            }

            trace.Exit("Success={0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Read AutoLogonTimeout value from Portica and -UnifiedLogon Policy key.
        /// Replace the returned value from default auto logon Timeout or try looking in UnifiedLogon policy directory. 
        /// </summary>
        private int GetReplyWaitTimeout(string regkeystr)
        {
            int ret = 0;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regkeystr))
                {
                    if (key != null)
                    {
                        // A missing value or one that is not an int throws, and the catch turns
                        // that into 0, meaning not found.
                        int timeout = (int)key.GetValue("AutoLogonTimeout");

                        if (timeout > 0 && timeout < 60 * 60)// 1 hour is max
                        {
                            // The configured value is in seconds and has to be below 3600.
                            // IOTimeout is added on top. For example, 30 seconds with a 60000 ms
                            // IOTimeout gives 90000 ms.
                            ret = (int)(timeout * 1000 + IOTimeout);
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Get Proper TimeOut value from regkey or use default auto logon one.
        /// </summary>
        private int GetAutoLogonReplyWaitTimeoutValue()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The product key is checked before the policy key. Whichever first gives a positive
            // value wins.
            int autoLogonTimeOut = GetReplyWaitTimeout(@"SOFTWARE\Obrotro\Portica");

            if (autoLogonTimeOut > 0)
            {
                trace.Log("autoLogonTimeout value found in PORTICA key - returning {0} ", autoLogonTimeOut);
            }
            else
            {
                autoLogonTimeOut = GetReplyWaitTimeout(@"SOFTWARE\Policies\Obrotro\Portica");
                if (autoLogonTimeOut > 0)
                {
                    trace.Log("autoLogonTimeout value found in Policies key - returning {0} ", autoLogonTimeOut);
                }
            }

            if (autoLogonTimeOut <= 0)
            {
                // Return default autologon timeout value.
                autoLogonTimeOut = (int)(DefaultAutoLogonTimeout + IOTimeout);
                trace.Log("autoLogonTimeout entry was not found in registry. Used default value. Returning {0} ", autoLogonTimeOut);
            }

            trace.Exit("Return:{0}", autoLogonTimeOut);
            return autoLogonTimeOut;
        }

        /// <summary>
        /// Send the message to the GINA requesting that the GINA perform an ACR approved autologon.
        /// </summary>
        /// <param name="seqNumber">The current sequence id which needs to be paired with the response from ACR.</param>
        /// <returns>Whether the GINA successfully got started/completed the autologon.</returns>
        public bool SendAcrAutoLogonMessage(uint seqNumber)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;
            msg.MsgType = (uint)OutgoingMessageTypes.PerformAcrAutoLogon;
            msg.SequenceId = seqNumber;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", success);
            return success;
        }

        /// <summary>
        /// Send the message to the GINA requesting that the GINA perform an ACR approved reauthentication.
        /// </summary>
        /// <param name="seqNumber">The current sequence id which needs to be paired with the response from ACR.</param>
        /// <returns>Whether the GINA successfully got started/completed the reauthentication.</returns>
        public bool SendAcrReauthenticationMessage(uint seqNumber)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;
            msg.MsgType = (uint)OutgoingMessageTypes.PerformAcrReauthentication;
            msg.SequenceId = seqNumber;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", success);
            return success;
        }

        /// <summary>
        /// Request the GINA's current state as well as whether it's still running.
        /// </summary>
        public ReplyGinaStates SendQueryStateMessage(uint seqNumber)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();

            msg.MsgType = (uint)OutgoingMessageTypes.QueryState;
            msg.SequenceId = seqNumber;

            uint ReplyFlags = 0;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);
            // On failure the state is Unknown (0), so callers cannot tell a failed query from a
            // GINA that reported no state.
            ReplyGinaStates state = success ? (ReplyGinaStates)ReplyFlags : ReplyGinaStates.Unknown;

            trace.Exit("Success={0}", success);
            return state;
        }

        public bool SendSwitchConsoleNotify(uint sequenceId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            OutgoingGinaMsg msg = new OutgoingGinaMsg();
            uint ReplyFlags = 0;

            msg.MsgType = (uint)OutgoingMessageTypes.SwitchConsoleNotify;
            msg.SequenceId = sequenceId;
            bool success = SendMessageToGina(ref msg, (int)IOTimeout, ref ReplyFlags);

            trace.Exit("Success={0}", success);
            return success;
        }

        /// <summary>
        /// See if the GINA is still running on the machine.
        /// </summary>
        /// <returns>Whether the GINA is running on the machine.</returns>
        public bool IsGinaRunning()
        {
            bool bSuccess = true;
            EventWaitHandle eventWait = null;

            try
            {
                // Open the event that the GINA opens upon exit.
                eventWait = EventWaitHandle.OpenExisting(OutgoingGinaNotificationEvent);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                bSuccess = false;
            }
            finally
            {
                if (eventWait != null)
                {
                    eventWait.Close();
                }
            }

            return bSuccess;
        }

        #region Message Handling

        /// <summary>
        /// Send a message to the GINA by collapsing its structure to an array of bytes.
        /// </summary>
        /// <param name="msg">The already populated structure ready to be sent to the GINA.</param>
        /// <param name="replyTimeout">The amount of time to wait for a reply.</param>
        /// <param name="ReplyFlags">The received flags from the GINA when sending messages back to PICAsvc.</param>
        /// <returns>Whether the GINA successfully received the message.</returns>
        bool SendMessageToGina(ref OutgoingGinaMsg msg, Int32 replyTimeout, ref uint ReplyFlags)
        {
            // PerformAutoLogon carries a password. This path copies the whole struct into an
            // UnmanagedBuffer that is never disposed or zeroed, so for that type it always returns
            // false, and SendAutoLogonMessage builds its own zeroed buffer instead.
            if (msg.MsgType != (uint)OutgoingMessageTypes.PerformAutoLogon)
            {
                // This buffer is not disposed here.
                UnmanagedBuffer msgData = UnmanagedBuffer.AllocCopy(msg, MethodInfo.GetCurrentMethod());
                return SendMessageToGina(msgData, replyTimeout, ref ReplyFlags);
            }

            return false;
        }

        /// <summary>
        /// Send a message to the GINA.
        /// </summary>
        /// <param name="data">The already filled byte buffer to send.</param>
        /// <param name="replyTimeout">The amount of time to wait for a reply.</param>
        /// <param name="ReplyFlags">The received flags from the GINA when sending messages back to PICAsvc.</param>
        /// <returns>Whether the GINA successfully received the message.</returns>
        unsafe bool SendMessageToGina(UnmanagedBuffer data, Int32 replyTimeout, ref uint ReplyFlags)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bSuccess = false;

            EventWaitHandle eventWait = null;

            // At 300 tries of 100 ms, opening the event and the pipe can retry for about 30
            // seconds, on top of each pipe open's own ConnectTimeout. retryNum is shared by both
            // loops, so failures opening the event use up tries that opening the pipe would
            // otherwise get.
            int retryCount = 300;
            int retryTimeWaitMSec = 100;
            int retryNum = 0;

            if (PorticaService.DisablePicaSvcGinaTimeouts)
            {
                // With timeouts disabled the retries are effectively unlimited, because the
                // counter only reaches int.MaxValue after more than six years at 100 ms a try.
                retryCount = int.MaxValue;
            }
            
            try
            {
                // Ensure no other threads are reading GINA messages
                lock (m_readInProgressLock)
                {
                    // On our way out, let the GINA know we're completed (we need this here in case
                    // only the SendMessageToGina function is called and not the ServerThread).
                    Reply();
                }

                // We may need to retry here due to GINA session-sequencing in the case where:
                // PrepareLogoff sends Logoff message, open event when it doesn't exist
                // Logon completes (gina log files end)
                // Logoff sequence then fails in PrepareLogoff as we don't check session number until after sending the message
                while (true)
                {
                    try
                    {
                        eventWait = EventWaitHandle.OpenExisting(OutgoingGinaNotificationEvent);
                        break;
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        trace.Log(FunctionTraceLevel.Error, "The GINA notification event does not exist.");
                    }
                    catch (IOException)
                    {
                        trace.Log(FunctionTraceLevel.Error, "Failed to open GINA notification event.");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unauthorized to open GINA notification event.");
                    }

                    if (++retryNum >= retryCount)
                    {
                        trace.Log("Failed to open PicaGina event.  Give up.");
                        break;
                    }
                    else
                    {
                        trace.Log("Failed to open PicaGina event.  Wait and try again.");

                        // Keeping retries for 100 ms each
                        Thread.Sleep(retryTimeWaitMSec);
                    }
                }

                // If the event never opened, nothing is sent and the method returns false.
                if (eventWait != null)
                {
                    // Inform the GINA that its event is being set.
                    eventWait.Set();

                    while (true)
                    {
                        // Connect through the named pipe and send a synchronous message.
                        using (NamedPipeClient pipe = NamedPipeClient.Open(OutgoingPipeServerName, PIPE_MODE.PIPE_READMODE_MESSAGE, FILE_FLAGS.FILE_FLAG_OVERLAPPED, (int)ConnectTimeout))
                        {
                            if (pipe != null)
                            {
                                // A failed Write is not checked on its own. The Read result
                                // decides whether bSuccess ends up false. ReplyFlags are updated
                                // only when a reply is read.
                                bSuccess = pipe.Write(data, (int)IOTimeout);

                                OutgoingGinaMsg outMsg = new OutgoingGinaMsg();
                                if (!pipe.Read(ref outMsg, replyTimeout))
                                {
                                    bSuccess = false;
                                }
                                else
                                {
                                    ReplyFlags = outMsg.MsgFlags;
                                }
                                // After a pipe was opened there is exactly one write-and-read
                                // attempt. Only a failure to open the pipe is retried.
                                break;
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.Error, "Unable to open pipe client to GINA.");

                                if (++retryNum >= retryCount)
                                {
                                    trace.Log("Failed to open pipe client.  Give up.");
                                    break;
                                }
                                else
                                {
                                    trace.Log("Failed to open pipe client.  Wait and try again.");

                                    // Keeping retries for 100 ms each
                                    Thread.Sleep(retryTimeWaitMSec);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (eventWait != null)
                {
                    eventWait.Close();
                }
            }
            
            trace.Exit();
            return bSuccess;
        }

        /// <summary>
        /// Send a work item to the server thread that requires special treatment.
        /// </summary>
        /// <param name="workItem">The event to store.</param>
        void QueueWorkItem(ThreadWorkItem workItem)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Short, "WorkItem:{0}", workItem.Method.Name);

            lock (m_workQueue)
            {
                m_workQueue.AddLast(workItem);
            }
            // The event is set after the lock is released, so the server thread never wakes up to
            // find the queue still locked.
            m_eventWorkItem.Set();

            trace.Exit();
        }

        #endregion

        #region Server Thread

        /// <summary>
        /// The waitable events the server thread monitors.
        /// </summary>
        enum ThreadEvent
        {
            /// <summary>Work item queued.</summary>
            WorkItem = 0,

            /// <summary>New message from the GINA.</summary>
            NotifyGinaMsg
        }

        /// <summary>
        /// Processes events on a dedicated (well managed) thread.
        /// </summary>
        void ServerThread()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The order of the array has to match the ThreadEvent values, because the index from
            // WaitAny is cast straight to ThreadEvent.
            EventWaitHandle[] waitArray = new EventWaitHandle[] { m_eventWorkItem, m_eventGinaMsg };

            try
            {
                while (!m_bShutdownServerThread)
                {
                    // This wait has no timeout. Shutdown relies on a queued work item or CancelIo
                    // to wake it.
                    int signalledIndex = WaitHandle.WaitAny(waitArray);

                    ThreadEvent evnt = (ThreadEvent)signalledIndex;

                    switch (evnt)
                    {
                        case ThreadEvent.WorkItem:
                            ProcessWorkQueue();
                            break;
                        case ThreadEvent.NotifyGinaMsg:
                            ProcessGinaMsg();
                            break;
                        default:
                            trace.Log("Unknown event:{0}", signalledIndex);
                            break;
                    }
                }
            }
            catch (ThreadShutdownException)
            {
                trace.Log("Thread Shutdown");
            }
            catch (ThreadAbortException)
            {
                trace.Log("Thread Aborted");
            }

            // Clean up things that exist on the thread.
            CleanInternalObjects();

            trace.Exit();
        }

        /// <summary>
        /// Process the next work item in the queue.
        /// </summary>
        void ProcessWorkQueue()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Empty the queue.
            while (m_workQueue.Count > 0)
            {
                // Get the work item at the head of the queue.
                ThreadWorkItem workItem = null;
                lock (m_workQueue)
                {
                    if (m_workQueue.First != null)
                    {
                        workItem = m_workQueue.First.Value;
                        m_workQueue.RemoveFirst();
                        trace.Log(FunctionTraceLevel.Short, "Dequeue WorkItem:{0}", workItem.Method.Name);
                    }
                }
                if (workItem != null)
                { 
                    // Perform the work item.
                    trace.Log(FunctionTraceLevel.Short, "Process WorkItem:{0}", workItem.Method.Name);
                    // The work item runs outside the lock so that QueueWorkItem is never blocked
                    // by it. ThreadShutdown throws from here to end the server loop.
                    workItem();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Process a message that the GINA sent.
        /// </summary>
        void ProcessGinaMsg()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // This method reads the entirety of the incoming pipe (until another client connects).
            m_currMsg.Reset();

            bool bSuccess = false;
            IncomingGinaMsg msg;

            // Ensure no other threads are reading GINA messages
            // NOTE: m_currMsg.Receive() must remain inside the lock as it updates shared members: m_currMsg and m_pipeFromGina.NextState
            lock (m_readInProgressLock)
            {
                // Receive and the read of Message stay under the same lock so that
                // SendMessageToGina, which also takes this lock before calling Reply, cannot reply
                // to a message half-way through being read.
                bSuccess = m_currMsg.Receive();

                msg = m_currMsg.Message;
            }

            if (bSuccess)
            {
                IncomingMessageTypes incomingMessageType = (IncomingMessageTypes)msg.MsgType;

                trace.Log("Received message of type: {0}", incomingMessageType);

                // Process based on the type of message sent.
                switch (incomingMessageType)
                {
                    case IncomingMessageTypes.NotifyLogon:
                        CDE.IcaStressEvent.LogonUserEvent(m_sessionId);
                        ProcessNotifyLogon(msg);
                        break;

                    case IncomingMessageTypes.NotifyLogoff:
                        CDE.IcaStressEvent.LogoffUserEvent(m_sessionId);

                        // Logoff is asynchronous.
                        Single<SessionManager>.instance.NotifyLogoff(msg.SessionId, msg.SequenceId);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyLock:
                        CDE.IcaStressEvent.WorkstationLock(m_sessionId);
                        // The session id is copied before Reply, and only then is m_eventLocked
                        // set, so a waiter in SendLockMessage wakes after the GINA has been
                        // answered. SessionLock runs last so the GINA is not held up by the
                        // session manager.
                        uint lockSessionId = msg.SessionId;
                        Reply();
                        // Setting this auto-reset event releases at most one waiter in
                        // SendLockMessage or SendLockMessageWaitTimeout. If nobody is waiting it
                        // stays signalled until the next wait, which is why
                        // SendLockMessageWaitTimeout resets it first.
                        m_eventLocked.Set();
                        // Lock is asynchronous, this sets our internal lock state.
                        Single<SessionManager>.instance.SessionLock(lockSessionId);
                        break;

                    case IncomingMessageTypes.NotifyUnlock:
                        CDE.IcaStressEvent.WorkstationUnlock(m_sessionId);
                        uint unlockSessionId = msg.SessionId;
                        Reply();
                        // Unlock is asynchronous, this sets the new active session.
                        Single<SessionManager>.instance.SessionUnlock(unlockSessionId);
                        break;

                    case IncomingMessageTypes.ShellLaunchFailed:
                        uint shellLaunchSessionId = msg.SessionId;
                        Reply();
                        Single<SessionManager>.instance.ShellLaunchFailed(shellLaunchSessionId);
                        break;

                    case IncomingMessageTypes.CancelIcaConnection:
                        Single<SessionManager>.instance.CancelIcaConnection(msg.SessionId);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyShutdown:
                        Single<SessionManager>.instance.MachineShutdown(msg.SessionId);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyHibernate:
                        Single<SessionManager>.instance.MachineHibernate(msg.SessionId);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyStandby:
                        Single<SessionManager>.instance.MachineStandby(msg.SessionId);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyRestart:
                        Single<SessionManager>.instance.MachineRestart(msg.SessionId);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyRdpDisconnect:
                        uint rdpDisconnectSessionId = msg.SessionId;
                        Reply();
                        Single<SessionManager>.instance.NotifyRdpDisconnect(rdpDisconnectSessionId);
                        break;

                    case IncomingMessageTypes.TriggerRdpAutoLogon:

                        // Validate ticket sent from gina
                        ClientCredentials creds = null;
                        bool isTicketValid = Single<SessionManager>.instance.ExchangeTicketForRdp(msg.UserName, msg.Domain, out creds);

                        if (isTicketValid)
                        {
                            // The reply carries RdpAutoLogonTriggered only when the ticket is
                            // valid. Otherwise the reply from Reset has no flags, and the GINA
                            // goes on with its normal creation process.
                            IncomingGinaMsg replyMsg = new IncomingGinaMsg();
                            replyMsg.MsgFlags = (uint)IncomingMsgReplyFlags.RdpAutoLogonTriggered;
                            m_currMsg.ReplyMessage = replyMsg;
                        }
                        
                        // Only reply once - after ticket checked and modified GINAs reply message flags only/if needed
                        Reply();

                        // Trigger the RDP logon only if the ticket is valid
                        if (isTicketValid)
                        {
                            // Logon the user and don't wait for a reply from GINA since it may be waiting for its creds, and it's handling its reply.
                            SendAutoLogonMessage(Single<BizLogic>.instance.GetSequenceId() + 1, creds);
                        }


                        break;

                    case IncomingMessageTypes.NotifyVistaPreLogon:
                        Single<SessionManager>.instance.NotifyVistaPreLogon(msg.SessionId, msg.UserName, msg.Domain);
                        Reply();
                        break;

                    case IncomingMessageTypes.NotifyWinstationConnect:
                        uint winstationConnectSessionId = msg.SessionId;
                        Reply();
                        Single<SessionManager>.instance.NotifyWinstationConnect(winstationConnectSessionId);
                        break;

                    default:
                        Reply();
                        trace.Log(FunctionTraceLevel.Error, "Unknown message type received from the GINA.");
                        break;
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, "Failed to receive a message from the GINA.");
            }

            trace.Exit();
        }
        
        /// <summary>
        /// Process the NotifyLogon command over the GINA.
        /// </summary>
        /// <param name="message">The message to decode.</param>
        void ProcessNotifyLogon(IncomingGinaMsg message)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Extract the message flags.
            IncomingMsgFlags flags = (IncomingMsgFlags)message.MsgFlags;
            string username = message.UserName;
            string domain = message.Domain;
            uint sessionId = message.SessionId;
            uint seqNum = message.SequenceId;
            trace.Private("User:{0} Domain:{1} Session:{2} SequenceId:{3}", username, domain, sessionId, seqNum);

            // Notify the session manager of the logon.
            bool bIsRdpAdmin = ((flags & IncomingMsgFlags.UserInRdpAdminGroup) == IncomingMsgFlags.UserInRdpAdminGroup);
            bool bContinueAutoLogon;
            Single<SessionManager>.instance.NotifyLogon(sessionId, username, domain, seqNum, bIsRdpAdmin, out bContinueAutoLogon);

            bool bFirstTimeLogon = ((flags & IncomingMsgFlags.WaitingForPicaShellLaunch) == IncomingMsgFlags.WaitingForPicaShellLaunch);

            // SessionAlreadyDestroyed is set only when the GINA is waiting for the shell and the
            // session manager chose not to continue the autologon. The GINA then unlocks the
            // workstation instead of waiting for a shell that will not come.
            if (bFirstTimeLogon && !bContinueAutoLogon)
            {
                // We didn't connect a session through GINA so tell GINA to unlock workstation.
                IncomingGinaMsg replyMsg = new IncomingGinaMsg();
                replyMsg.MsgFlags = (uint)IncomingMsgReplyFlags.SessionAlreadyDestroyed;
                m_currMsg.ReplyMessage = replyMsg;
            }

            // Send the reply to notifying the session manager to the GINA.
            Reply();

            trace.Exit();
        }

        /// <summary>
        /// Sends a reply to the current GINA message.
        /// </summary>
        void Reply()
        {
            // m_currMsg is null until Initialize runs, so Reply does nothing before then.
            if (m_currMsg != null)
            { 
                m_currMsg.Reply();
            }
        }

        /// <summary>
        /// Throws an exception when the server thread needs to stop immediately.
        /// </summary>
        void ThreadShutdown()
        {
            // This exception unwinds ProcessWorkQueue and ServerThread's loop, which catches it
            // and then cleans up.
            throw new ThreadShutdownException();
        }

        #endregion
    }
}
