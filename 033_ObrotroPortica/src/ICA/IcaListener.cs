/*
 * Opens a listening ICA connection and stack through Pica calls, waits for incoming connections on
 * a pool thread and passes each accepted endpoint to a caller-supplied delegate. CreateListener
 * opens the connection handle, then the stack handle, then registers the listen endpoint. On
 * success it queues AcceptConnectionsThreadProc on the CtxThreadPool singleton. That thread waits
 * for a start event, then loops on WaitForIncomingConnection until a wait fails, for example after
 * CancelListen. It then calls an optional abort delegate and marks the listener Closed. m_lock
 * guards the handles and the state.
 */
using System;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Utils;
using System.Net.Sockets;
using Obrotro.ICA;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Portica.ICA;


namespace Obrotro.Portica.ICA
{
    //delegate to the function that starts a session based on an incoming connection
    delegate void ProcessAcceptedConnnectionDelegate(WSCONFIGW config, ICA_ENDPOINT endpoint, UInt32 endpointLength);

    /// <summary>
    /// Optional; when set, it is called once with the stored config and endpoint after the accept
    /// loop ends.
    /// </summary>
    delegate void WaitConnectionAbortDelegate(WSCONFIGW config, ICA_ENDPOINT endpoint, UInt32 endpointLength);

    class IcaListener : SafeDispose
    {
        /// <summary>
        /// Goes from Closed to Created in CreateListener, to Listening when the accept thread
        /// starts, and back to Closed when that thread finishes.
        /// </summary>
        IcaListener.IcaListenerState m_state;
 
        private object m_lock = new object();
        /// <summary>
        /// Native handles where zero means not open. The stack is opened on the connection, so it
        /// is opened second and closed first.
        /// </summary>
        private IntPtr m_ConnectionHandle = IntPtr.Zero;
        private IntPtr m_StackHandle = IntPtr.Zero;
        /// <summary>
        /// When true, accepted connections are not passed to the delegate; each is accepted on a
        /// temporary connection and stack and then disposed.
        /// </summary>
        bool m_AcceptCloseConnection;
        ProcessAcceptedConnnectionDelegate m_ProcessAcceptedConnnectionDelegate;
        WaitConnectionAbortDelegate m_WaitConnectionAbortDelegate;
        WSCONFIGW m_config;
        ICA_ENDPOINT m_endpoint;
        /// <summary>
        /// Length of the endpoint last returned by the stack; it starts equal to
        /// m_endpointBufferLength and is updated after each successful wait.
        /// </summary>
        uint m_endpointLength;
        /// <summary>
        /// Fixed capacity given to every second-stage wait, kept apart from m_endpointLength so a
        /// shorter received endpoint does not shrink later waits.
        /// </summary>
        uint m_endpointBufferLength;
        /// <summary>
        /// Supplied by the caller; the accept thread blocks on it before its first wait, so
        /// connections are taken only after it is signalled.
        /// </summary>
        System.Threading.EventWaitHandle m_IcaListenerStartEvent;

        public IcaListener()
        {
            // A new listener holds no handles and stays Closed until CreateListener succeeds.
            m_state = IcaListenerState.Closed;
        }

        public enum IcaListenerState
        {
            Closed,
            Created,
            Idle,
            Listening,
        }

        /// <summary>
        /// Reads under m_lock, the same lock the accept thread takes to change the state.
        /// </summary>
        public IcaListener.IcaListenerState State
        {
            get
            {
                lock (m_lock)
                {
                    return m_state;
                }
            }
        }

        // Create connection entry points. Open a listening stack on translated protocol
        public bool CreateListener(WSCONFIGW config,
            ProcessAcceptedConnnectionDelegate ProcessAcceptedConnectionCallback,
            System.Threading.EventWaitHandle IcaListenerStartEvent,
            bool AcceptCloseConnection)
        {
            // Same as the overload below with no abort delegate, so nothing is called when the
            // accept loop ends.
            return CreateListener(config,
                                    ProcessAcceptedConnectionCallback,
                                    IcaListenerStartEvent,
                                    AcceptCloseConnection,
                                    null);
        }

        public bool CreateListener(WSCONFIGW config,
            ProcessAcceptedConnnectionDelegate ProcessAcceptedConnectionCallback,
            System.Threading.EventWaitHandle IcaListenerStartEvent,
            bool AcceptCloseConnection,
            WaitConnectionAbortDelegate WaitConnectionAbortCallback)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bReturn = false;

            // The whole setup runs under m_lock, so CancelListen and Close cannot reach the
            // handles while they are half built.
            lock (m_lock)
            {
                // Each helper reports failure only by leaving its handle zero, which is why each
                // call is followed by a check.
                CreateConnection();
                if (m_ConnectionHandle == IntPtr.Zero)
                {
                    trace.Log("CreateConnectin failed");
                    return false;
                }
 
                // Needs the connection handle just opened; on failure that connection is closed so
                // no handle is left open.
                CreateStack();
                if (m_StackHandle == IntPtr.Zero)
                {
                    // Close connection handle
                    Pica.CloseConnection(m_ConnectionHandle);
                    m_ConnectionHandle = IntPtr.Zero;
                    trace.Log("CreateStack failed");
                    return false;
                }


                // Store config, delegate, and state
                m_config = config;
                // These fields, like m_config above, are stored before the endpoint is created,
                // because CreateListenEndpoint passes m_config by reference and the accept thread
                // reads all of them.
                m_ProcessAcceptedConnnectionDelegate = ProcessAcceptedConnectionCallback;
                m_AcceptCloseConnection = AcceptCloseConnection;
                m_IcaListenerStartEvent = IcaListenerStartEvent;
                m_WaitConnectionAbortDelegate = WaitConnectionAbortCallback;


                // Create the endpoint
                bReturn = CreateListenEndpoint();
                if (bReturn)
                {
                    trace.Log("Listener Created");
                    // The state becomes Created before the work item is queued; the thread sets
                    // Listening itself once it can take m_lock, which this method still holds.
                    m_state = IcaListenerState.Created;
                    // Create a thread to handle the connections
                    Single<CtxThreadPool>.instance.QueueUserWorkItem(new WaitCallback(AcceptConnectionsThreadProc));
                }
                else
                {
                    // Failure unwinds in reverse order: the stack's connection, then the stack,
                    // then the connection handle, leaving both fields zero and the state Closed.
                    Pica.StackConnectionClose(m_StackHandle);
                    Pica.CloseStack(m_StackHandle);
                    Pica.CloseConnection(m_ConnectionHandle);
                    m_StackHandle = IntPtr.Zero;
                    m_ConnectionHandle = IntPtr.Zero;
                    trace.Log(FunctionTraceLevel.Error, "Create Listener failed");
                }
            }

            trace.Exit("bReturn={0}", bReturn);
            return bReturn;
        }

        /// <summary>
        /// Sets m_ConnectionHandle to zero on any status other than SUCCESS, which is the only
        /// failure sign CreateListener checks.
        /// </summary>
        private void CreateConnection()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Create the connection
            ConnectionType type = ConnectionType.ICA_LISTENER;
            UInt32 Status = Pica.OpenConnection(out m_ConnectionHandle, type);
            if ((uint)STATUS.SUCCESS != Status)
            {
                m_ConnectionHandle = IntPtr.Zero;
                trace.Log("Status:{0:x}", Status);
            }

            trace.Exit();
        }

        /// <summary>
        /// Opens the primary stack on m_ConnectionHandle, so it must follow CreateConnection; any
        /// failure leaves m_StackHandle zero.
        /// </summary>
        private void CreateStack()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // create the stack
            UInt32 statStack;
            statStack = Pica.OpenStack(m_ConnectionHandle,
                                                    STACKCLASS.PRIMARY,
                                                    out m_StackHandle);

            if ((uint)STATUS.SUCCESS != statStack)
            {
                trace.Log(FunctionTraceLevel.Error, "Status:{0}", statStack);
                m_StackHandle = System.IntPtr.Zero ;
            }

            trace.Exit();
        }

        /// <summary>
        /// Registers the listen endpoint through the first of the two wait calls;
        /// WaitForIncomingConnection makes the second. Success depends only on the returned status,
        /// not on the statConnectWait1 out value.
        /// </summary>
        private bool CreateListenEndpoint()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Initialize the endpoint.
            // Incomming address is initialized to NULL which allows wd's to listen to all network adapters
            ICA_STACK_ADDRESS local = new ICA_STACK_ADDRESS();
            local.Address = new byte[ICA_CONST.STACK_ADDRESS_LENGTH];

            // Fills the local address in place; as SetupStackWaitAddress stands, the result is
            // always all zeros.
            SetupStackWaitAddress(ref local);

            // This endpoint is passed by reference to both wait calls and later handed, with its
            // length, to the delegate.
            m_endpoint = new ICA_ENDPOINT();
            m_endpoint.RemoteAddress = new ICA_STACK_ADDRESS();

            // Endpoint size =
            // Sizeof (UINT) * 3 + Address * 2 = 140
            m_endpointLength = ICA_CONST.ICA_ENDPOINT_LENGTH;
            // Both lengths start at ICA_ENDPOINT_LENGTH; only m_endpointLength changes afterwards.
            m_endpointBufferLength = m_endpointLength;


            bool bReturn = false;

            uint statConnectWait1;
            uint status = Pica.StackConnectionWait1(m_StackHandle,
                                                        ref m_config,
                                                        ref local,
                                                        ref m_endpoint,
                                                        m_endpointLength,
                                                        out statConnectWait1);

            if (status == (uint)STATUS.SUCCESS)
            {
                bReturn = true;
            }

            trace.Exit("bReturn={0}", bReturn);
            return bReturn;
        }

        /// <summary>
        /// Blocks in StackConnectionWait2 until a client connects or the wait ends. It runs outside
        /// m_lock, so CancelListen can take the lock and cancel it meanwhile. On success,
        /// m_endpoint holds the client's endpoint and m_endpointLength its actual size.
        /// </summary>
        public bool WaitForIncomingConnection()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bReturn = false;

            uint actualEndpointLength;
            uint status = Pica.StackConnectionWait2(m_StackHandle,
                                                        ref m_endpoint,
                                                        m_endpointBufferLength,
                                                        out actualEndpointLength);
            if (status == (uint)STATUS.SUCCESS)
            {
                m_endpointLength = actualEndpointLength;
                bReturn = true;
            }
            trace.Exit("bReturn={0}", bReturn);
            return bReturn;
        }

        /// <summary>
        /// Asks the stack to cancel its pending I/O; when the blocked wait then returns a status
        /// other than SUCCESS, the accept loop ends. Does nothing once the stack handle is zero,
        /// and a failed IOCTL is only logged.
        /// </summary>
        public void CancelListen()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            UInt32 BytesReturned = 0;

            lock (m_lock)
            {
                if (m_StackHandle != IntPtr.Zero)
                {
                    // Cancel WaitForIncomingConnection()
                    UInt32 stat = Pica.IOCTLStack(m_StackHandle,
                                     (uint)(CTL_CODES.ICA_STACK_CANCEL_IO | CTL_CODES.ICA_STACK_METHOD_NONE),
                                     IntPtr.Zero,
                                     0,
                                     IntPtr.Zero,
                                     0,
                                     out BytesReturned);
                    if (stat != (uint)(STATUS.SUCCESS))
                    {
                        trace.Log(FunctionTraceLevel.Error, "IOCTL_ICA_STACK_CANCEL_IO Status:{0}", stat);
                    }
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Closes the stack before the connection it was opened on and zeroes each handle, so a
        /// repeated call does nothing.
        /// </summary>
        private void Close()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (m_lock)
            {
                if (m_StackHandle != IntPtr.Zero)
                {
                    Pica.StackConnectionClose(m_StackHandle);
                    Pica.CloseStack(m_StackHandle);
                    m_StackHandle = IntPtr.Zero;
                }
                if (m_ConnectionHandle != IntPtr.Zero)
                {
                    Pica.CloseConnection(m_ConnectionHandle);
                    m_ConnectionHandle = IntPtr.Zero;
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// bStackAddressSpecified starts false and nothing sets it. The policy read and the
        /// localhost branch are therefore skipped, and the address is cleared so the stack binds to
        /// all adapters.
        /// </summary>
        private void SetupStackWaitAddress(ref ICA_STACK_ADDRESS address)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bStackAddressSpecified = false;

            // Check for local only
            bool bLocalhostOnlyAccess = false;
            if (bStackAddressSpecified)
            {
                trace.Log("Attempting to obtain AD policy settings");
                WinstationAccessors winstationPolicies = new WinstationAccessors(LockSetting.No, CacheSetting.No);
                bLocalhostOnlyAccess = winstationPolicies.LocalhostOnlyAccess;
            }

            if (bStackAddressSpecified && bLocalhostOnlyAccess)
            {
                trace.Log(FunctionTraceLevel.Summary, "Binding to local adapter only.");
                // Bind only to localhost interface
                //set the last 6 bytes of the 16-byte address
                address.Address[10] = 0xFF;
                address.Address[11] = 0xFF;
                //127.0.0.1
                address.Address[12] = 0x7F;
                address.Address[13] = 0x00;
                address.Address[14] = 0x00;
                address.Address[15] = 0x01;
            }
            else
            {
                trace.Log(FunctionTraceLevel.Summary, "Binding to all adapters.");

                Array.Clear(address.Address, 0, address.Address.Length);
            }

            trace.Exit();
        }

        /// <summary>
        /// Runs on the pool thread queued by CreateListener. The state becomes Listening before the
        /// start-event wait, so State reports Listening even before any connection wait is pending.
        /// </summary>
        void AcceptConnectionsThreadProc(object eventArg)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace trace = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (m_lock)
            {
                m_state = IcaListenerState.Listening;
            }
            //wait until the service signals that connections may be accepted...
            m_IcaListenerStartEvent.WaitOne();

            // Each pass handles one connection synchronously; the next wait starts only after the
            // delegate or the temporary accept has returned.
            while (WaitForIncomingConnection())
            {
                // Call delegate and start worker processs for this connection.
                if (m_AcceptCloseConnection == false)
                {
                    // This may not return immediately...
                    // And isn't designed to process the accepted connection asynch
                    m_ProcessAcceptedConnnectionDelegate(m_config, m_endpoint, m_endpointLength);
                }
                else
                {
                    // Temporary connection. Accept connection close it and recall to wait
                    IcaConnection iConn = null;
                    IcaClientStack stack = null;

                    // In close mode, each failed step skips straight to disposal; the accept is
                    // completed only when ConnectionAccept succeeds.
                    iConn = IcaConnection.Create(true); // temporary connection
                    if (iConn != null)
                    {
                        stack = IcaClientStack.OpenStack(iConn);
                        if (stack != null)
                        {
                            if (stack.ConnectionAccept(m_config, m_endpoint, m_endpointLength))
                            {
                                stack.ConnectionAcceptComplete();
                            }
                        }
                    }

                    // The stack is disposed before the connection it was opened on, the same order
                    // Close uses.
                    if (stack != null) stack.Dispose();
                    if (iConn != null) iConn.Dispose();
                }
            }
            // Reached on any failed wait, cancelled or not; the loop makes no retry.
            trace.Log("WaitForIncomingConnection() returned false.");

            // Null when the four-argument CreateListener overload was used.
            if (m_WaitConnectionAbortDelegate != null)
            {
                trace.Log("Call listener abort delegate.");
                m_WaitConnectionAbortDelegate(m_config, m_endpoint, m_endpointLength);
            }

            // Closed is set only after the abort delegate returns; the native handles stay open
            // until disposal calls Close.
            lock (m_lock)
            {
                m_state = IcaListenerState.Closed;
            }
            trace.Exit();
        }

        /// <summary>
        /// Releases both native handles through Close.
        /// </summary>
        protected override void SafeDisposeObj(bool disposing)
        {
            Close();
        }
    }
}
