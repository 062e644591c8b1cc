/*
 * Listens for control messages sent over a named pipe and passes each new GINA session to
 * SessionManager.NewGinaSession. The constructor sets the pipe connect and I/O timeouts from group
 * policy. Initialize then creates the pipe, a named auto-reset notification event and the server
 * thread. Shutdown ends that thread by signalling a second event. The server thread waits on both
 * events, and each notification makes ProcessPipeControl receive one PipeControlMsg through the
 * shared GinaMsgContext, dispatch it by type and reply so the sender is released.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obrotro.Portica
{
    class GinaManager
    {
        const string IncomingPipeServerName = "CTX_MASTER_GINA_TO_SVC" ;
        const string IncomingNotificationEvent = "Global\\CTX_MASTER_GINA_TO_SVC_MSG";

        /// <summary>
        /// Millisecond timeouts passed to GinaMsgContext. The constructor replaces these defaults
        /// with group policy values, or with uint.MaxValue when
        /// PorticaService.DisablePicaSvcGinaTimeouts is set.
        /// </summary>
        uint ConnectTimeout = 60000; 

        uint IOTimeout = 60000;

        Thread m_thread;

        /// <summary>
        /// Auto-reset, so each Set made by Shutdown wakes the server thread's WaitAny once and then
        /// clears itself.
        /// </summary>
        System.Threading.EventWaitHandle m_eventShutdown;
        /// <summary>
        /// Named, auto-reset event created in Initialize; each signal on it makes the server thread
        /// call ProcessPipeControl once.
        /// </summary>
        System.Threading.EventWaitHandle m_eventPipeControl;

        Obrotro.Utils.Kernel32.NamedPipeServer m_pipeFromGina;
        /// <summary>
        /// One message context reused for every message: ProcessPipeControl resets it before each
        /// receive, and Reply answers the message last received.
        /// </summary>
        GinaMsgContext<PipeControlMsg> m_currMsg;

        /// <summary>
        /// Sequential layout of three UInt32 fields; Initialize passes Marshal.SizeOf of this
        /// struct, 12 bytes, as the pipe's size argument, so one message fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PipeControlMsg
        {
            public UInt32 MsgType;
            public UInt32 SessionId;
            public UInt32 ClientProtocolType;
        }
        /// <summary>
        /// Only Initialize, value 0, is handled; ProcessPipeControl still replies to any other
        /// MsgType and then logs an error.
        /// </summary>
        enum PipeControlMsgTypes
        {
            Initialize,
        }
        /// <summary>
        /// The values double as indexes into the server thread's wait array, so their order must
        /// match the handles placed there; ThreadEventCount sizes that array.
        /// </summary>
        enum ThreadEvent
        {
            Shutdown,
            PipeControlEvent,
            ThreadEventCount
        }
        
        public GinaManager()
        {   
       
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Create the shutdown event
            m_eventShutdown = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);

            //Force construction of the configMgr gets things rolling
            Obrotro.Portica.Configuration.ConfigurationManager configMgr = Single<Obrotro.Portica.Configuration.ConfigurationManager>.instance;

            //Init timeouts to 60 seconds
            ConnectTimeout = 60000;
            IOTimeout = 60000;


            //Get Group Policy Timeout Values
            Obrotro.ICA.PicaSessionParametersAccessors CurPicaSessionParameters = new Obrotro.ICA.PicaSessionParametersAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.No, Obrotro.GroupPolicy.Accessors.CacheSetting.No);

            // Group policy values replace the 60-second defaults set just above.
            ConnectTimeout = (uint) CurPicaSessionParameters.PipeConnectTimeout;
            IOTimeout = (uint) CurPicaSessionParameters.PipeIOTimeout;

            if (PorticaService.DisablePicaSvcGinaTimeouts)
            {
                ConnectTimeout = uint.MaxValue;
                IOTimeout = uint.MaxValue;
            }

            trace.Log("PipeConnectTimeout = {0}", ConnectTimeout);
            trace.Log("PipeIOTimeout = {0}", IOTimeout);
        }

        /// <summary>
        /// Returns true only when the pipe is created, the named event did not already exist and
        /// the server thread has started. A second call would meet the pipe and event left by the
        /// first.
        /// </summary>
        public bool Initialize()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool retStat = false;
            // Security allows us to add events which piconode can use when
            // It attaches to our channel
            SecurityIdentifier WKLSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // The access rules added below name just two accounts, LocalSystem and LocalService,
            // for both the event and the pipe.
            SecurityIdentifier WKNSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

            EventWaitHandleSecurity secAttr = new EventWaitHandleSecurity();
            // Synchronize lets a holder wait on the event and Modify lets it set or reset it.
            EventWaitHandleRights desiredRights = EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify | EventWaitHandleRights.Delete;
            secAttr.AddAccessRule(new EventWaitHandleAccessRule(WKLSid, desiredRights, AccessControlType.Allow));
            secAttr.AddAccessRule(new EventWaitHandleAccessRule(WKNSid, desiredRights, AccessControlType.Allow));

            // Create pipes and events for control of the new picaNode connections
            FileSecurity secAttrPipe = new FileSecurity();
            FileSystemRights pipeRights = FileSystemRights.Synchronize | FileSystemRights.Delete | FileSystemRights.ReadPermissions |
                                        FileSystemRights.AppendData | FileSystemRights.WriteData | FileSystemRights.ReadData | 
                                        FileSystemRights.ExecuteFile |
                                        FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | 
                                        FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes;
            secAttrPipe.AddAccessRule(new FileSystemAccessRule(WKLSid, pipeRights, AccessControlType.Allow));
            secAttrPipe.AddAccessRule(new FileSystemAccessRule(WKNSid, pipeRights, AccessControlType.Allow));

            // FILE_FLAG_FIRST_PIPE_INSTANCE makes creation fail when a pipe of this name already
            // exists; message type and message read mode keep each PipeControlMsg a separate read.
            m_pipeFromGina = Obrotro.Utils.Kernel32.NamedPipeServer.Create(
                IncomingPipeServerName,
                Obrotro.Utils.Kernel32.OPEN_MODE.PIPE_ACCESS_DUPLEX |
                Obrotro.Utils.Kernel32.OPEN_MODE.FILE_FLAG_FIRST_PIPE_INSTANCE |
                Obrotro.Utils.Kernel32.OPEN_MODE.FILE_FLAG_OVERLAPPED,
                Obrotro.Utils.Kernel32.PIPE_MODE.PIPE_TYPE_MESSAGE |
                Obrotro.Utils.Kernel32.PIPE_MODE.PIPE_READMODE_MESSAGE ,
                (uint)Marshal.SizeOf(typeof(PipeControlMsg)),
                secAttrPipe);

            // Built before the null check on the pipe, so m_currMsg exists even when Initialize
            // then fails.
            m_currMsg = new GinaMsgContext<PipeControlMsg>(m_pipeFromGina,(int)ConnectTimeout,(int)IOTimeout) ;

            if (m_pipeFromGina != null)
            {
                // Create an event for control messages...
                bool created;
                // created is false when an event of this name already existed; the existing event
                // is opened, secAttr is not applied, and Initialize reports failure without
                // starting the thread.
                m_eventPipeControl = new System.Threading.EventWaitHandle(false, 
                    System.Threading.EventResetMode.AutoReset, 
                    IncomingNotificationEvent, out created, secAttr);

                if (created)
                {
                    // A new Thread is a foreground thread by default, so it keeps the process
                    // running until Shutdown makes it return.
                    m_thread = new Thread(new ThreadStart(ServerThread));
                    m_thread.Start();
                    retStat = true ;
                }
                else
                {
                    trace.Log("Failed to create EventWaitHandle for new Gina Event") ;
                }
            }
            else
            {
                trace.Log("Failed to create Named Pipe for new Gina Event") ;
            }
            trace.Exit();
        return retStat ;
        }

        /// <summary>
        /// Returns at once without waiting for the server thread; the auto-reset event stays
        /// signalled until that thread's WaitAny consumes it.
        /// </summary>
        public void Shutdown()
        {
           m_eventShutdown.Set();
        }

        /// <summary>
        /// Answers the message held in m_currMsg; does nothing before Initialize has created the
        /// context.
        /// </summary>
        void Reply()
        {
           if( m_currMsg != null )
            {
                m_currMsg.Reply();
            }
        }

        // Thread to accept connections prior to passing to worker thread
        void ServerThread()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The index order follows ThreadEvent, so the value WaitAny returns casts straight
            // back to the enum. WaitAny reports the lowest index when several handles are
            // signalled, so a pending shutdown wins over a pipe notification.
            System.Threading.EventWaitHandle[] waitHandles = new System.Threading.EventWaitHandle[(int)ThreadEvent.ThreadEventCount];
            waitHandles[(int)ThreadEvent.Shutdown] = m_eventShutdown;
            waitHandles[(int)ThreadEvent.PipeControlEvent] = m_eventPipeControl;

            bool bQuit = false;

            try
            {
                while (false == bQuit)
                {
                    // Block until we need to do something
                    int signalledObject = System.Threading.WaitHandle.WaitAny(waitHandles);

                    switch ((GinaManager.ThreadEvent)signalledObject)
                    {
                        case ThreadEvent.Shutdown:
                            trace.Log("Main Gina Event Thread Shutdown");
                            bQuit = true;
                            break;

                        case ThreadEvent.PipeControlEvent:
                            // A false result is only logged, and the loop goes back to waiting for
                            // the next event.
                            bool ret = ProcessPipeControl();
                            if (false == ret)
                            {
                                trace.Log("ProcessPipeControl() failed ");
                            }

                            break;

                        default:
                            trace.Log("Unknown event:{0}", signalledObject);
                            break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // The runtime raises the abort again at the end of this catch block, so the Exit
                // trace below is reached only after a Shutdown.
                trace.Log("Thread Aborted");
            }
            trace.Exit();
        }

        /// <summary>
        /// Returns true only when an Initialize message was received and NewGinaSession accepted
        /// it. An unknown type or a failed receive returns false, which ServerThread logs.
        /// </summary>
        bool ProcessPipeControl()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool newConnAvailable = false;

            // Clears the state left by the previous message so the shared context can take the
            // next one.
            m_currMsg.Reset();
            if (m_currMsg.Receive())
            {
                // The raw UInt32 is cast without a range check; any value other than 0 falls to
                // the default case.
                PipeControlMsgTypes MsgType = (PipeControlMsgTypes)m_currMsg.Message.MsgType;
                trace.Log("Received message of type: {0}", MsgType) ;
                switch (MsgType) //MsgType is a key to teasing out the type of message sent down the named pipe
                {
                    case PipeControlMsgTypes.Initialize:
                        // Passes the sender's session id and its protocol type, cast to
                        // WTS_CLIENTPROTOCOLTYPE; the reply below follows even when this returns
                        // false.
                        newConnAvailable = Single<SessionManager>.instance.NewGinaSession(m_currMsg.Message.SessionId,
                                                                         (Obrotro.Portica.Interop.WTS_CLIENTPROTOCOLTYPE)m_currMsg.Message.ClientProtocolType);
                        Reply(); ////In all cases, release the gina process
                        break;
                    default:
                        // Replying before logging still releases the sender of an unrecognised
                        // message.
                        Reply();
                        trace.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Error, "Unknown message type received from the GINA.");
                        break;
                }//switch
            }//recv pipectrlmsg
            else
            {
                // No reply is sent here because no message was received.
                trace.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Error, "Failed to receive a message from the GINA.");        
            }//end else
            trace.Exit();

            return newConnAvailable;
        }
    }
}
