/*
 * Turns server events (stack state changes, user changes and errors) into callbacks on connected
 * RDP SDK clients, and makes direct calls to a single client for prelogon data and license checks.
 * Notifications go through a shared queue guarded by one lock: PushWorkitem enqueues a handler
 * with its argument and schedules a thread-pool drain, and the drain runs the queued handlers one
 * at a time, in the order they were queued. Each notification handler sends to every running
 * client returned by the server. PresentPrelogonData and GetLicense skip the queue and call the
 * server's chosen client on the caller's thread, returning whether that call completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceModel;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// This class abstracts knowledge of the communication framework from the management and policy code
    /// within the server. It has no knowledge of what triggers a call.
    /// </summary>
    internal class RdpSdkCallback
    {
        /// <summary>
        /// Supplies the client list, the single client used by the direct calls, and the state
        /// manager whose events feed the queue.
        /// </summary>
        private SdkServer m_server;
        /// <summary>
        /// Each entry pairs a handler with the argument it will receive; the queue is read and
        /// written only while m_callbackLock is held.
        /// </summary>
        private Queue<KeyValuePair<WaitCallback, Object>> m_callbacks;
        private object m_callbackLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="server">SDK server instance</param>
        public RdpSdkCallback(SdkServer server)
        {
            m_server = server;
            m_callbacks = new Queue<KeyValuePair<WaitCallback, object>>();
            // The server's RdpStateManager must already exist when this object is built; from here
            // on every state change queues a notification.
            m_server.RdpStateManager.StateChanged += new SdkStateManager.StateChangeNotification(StateManager_StateChanged);
        }

        /// <summary>
        /// Runs on whatever thread raises StateChanged and only queues work, so that thread is not
        /// held up by client calls; the new state is captured now, so a late delivery still carries
        /// the state at the time of the change.
        /// </summary>
        void StateManager_StateChanged(StateChangeArgs args)
        {
            PushWorkitem(new WaitCallback(OnNotifyNewState), args.NewState);
        }

        /// <summary>
        /// The callback interface is agnostic of the interface underneath (CSSDK vs RDP SDK).
        /// Callbacks are queued in sequence and executed using the the Threadpool.
        /// Based on the desired implementation use case the SDK interface will ensure notifications from the server 
        /// are allowed etc.
        /// 
        /// Note: callbacks must be considered/designed asynchronously and no guarantees are made re the order
        /// of the completion of the work.
        /// </summary>
        /// <param name="callback">callback to execute</param>
        /// <param name="state">data stored for the callback even after accoutning for possible invocation delays</param>
        /// <returns>none</returns>
        void PushWorkitem(WaitCallback callback, object state)
        {
            // The lock is needed because drains run on pool threads and may be dequeuing at the
            // same moment.
            lock (m_callbackLock)
            {
                m_callbacks.Enqueue(new KeyValuePair<WaitCallback, object>(callback, state));
            }
            // Every push schedules its own drain, but any drain empties the whole queue, so a
            // drain can find nothing left. Example: A and B are pushed quickly; the first drain
            // runs both, and the second sees Count 0 and returns at once.
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnProcessQueue));
        }

        /// <summary>
        /// The pool argument is not used; all work comes from the queue.
        /// </summary>
        void OnProcessQueue(object dummy)
        {
            lock (m_callbackLock)
            {
                // The lock stays held while handlers make remote calls, so one slow client call,
                // up to the binding's send timeout, makes any PushWorkitem caller wait before it
                // can enqueue.
                while (m_callbacks.Count > 0)
                {
                    KeyValuePair<WaitCallback, object> callbackEntry = m_callbacks.Dequeue();
                    // An exception rethrown by a handler is caught here. It ends the drain, and any
                    // entries still queued wait for the next pushed item.
                    try
                    {
                        callbackEntry.Key(callbackEntry.Value);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The User is built here, so the domain and name are fixed at call time rather than when
        /// the notification is finally delivered.
        /// </summary>
        public void NotifyNewUser(string domain, string user)
        {
            PushWorkitem(new WaitCallback(OnNotifyNewUser), new User(domain, user));
        }

        public void NotifyError(StackControlError errorReason)
        {
            // The error object goes into the queue as a reference and is handed unchanged to every
            // running client when the drain reaches it.
            PushWorkitem(new WaitCallback(OnNotifyError), errorReason);
        }

        /// <summary>
        /// Synchronous call to one client. Returns true only if the remote call returned; on every
        /// other path it returns false and result stays a fresh PrelogonResult. Disposal,
        /// communication and timeout failures are logged and swallowed, and any other exception is
        /// logged and rethrown.
        /// </summary>
        public bool PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef, out PrelogonResult result)
        {
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            bool successfulSend = false;
            result = new PrelogonResult();

            // A null client means none is connected; the method then logs and returns false.
            RdpSdkImplementation csClient = m_server.RdpGetClient();
            if (csClient != null)
            {
                try
                {
                    // Need to check that the client hasn't just disconnected.
                    if (csClient.IsRunning == true)
                    {
                        // Only whether the ticket payload is present is logged, never its
                        // contents, while launchRef is logged in full when it is set.
                        FTL.Log(FunctionTraceLevel.Summary, "RDP: About to present prelogon info using SDK client={0}, ticket={1}, launchRef={2}",
                            csClient.SessionId,
                            String.IsNullOrEmpty(ticket.TicketPayload) ? "empty" : "present",
                            String.IsNullOrEmpty(launchRef) ? "empty" : launchRef);
                        // The client's answer replaces the default result, and successfulSend is
                        // set only after the call returns without throwing.
                        result = csClient.Callback.PresentPrelogonData(clientData, ticket, launchRef);
                        successfulSend = true;
                    }
                    else
                    {
                        FTL.Log(FunctionTraceLevel.Summary, "RDP: Selected SDK client={0} is no longer running so the prelogon call cannot be performed.", csClient.SessionId);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: ObjectDisposedException for client {0}. The connection probably just dropped, detail: {1}", csClient.SessionId, e.Message);
                }
                catch (CommunicationException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Comms error when calling client {0}. Error type {1}, detail: {2}", csClient.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Timeout when calling client {0}.", csClient.SessionId);
                }
                catch (Exception e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    throw;
                }
            }
            else
            {
                FTL.Log(FunctionTraceLevel.Summary, "RDP: There were no connected clients that could satisfy the request.");
            }

            FTL.Exit();
            return successfulSend;
        }

        /// <summary>
        /// The return value separates "the client could not be asked" (false) from "asked and
        /// refused" (true with isLicensed false); isLicensed starts false, so every failure path
        /// reports unlicensed.
        /// </summary>
        public bool GetLicense(string domain, string user, uint clientHardwareId, out bool isLicensed)
        {
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary);
            bool successfulSend = false;
            isLicensed = false;

            RdpSdkImplementation csClient = m_server.RdpGetClient();
            if (csClient != null)
            {
                try
                {
                    // Need to check that the client hasn't just disconnected.
                    if (csClient.IsRunning == true)
                    {
                        FTL.Log(FunctionTraceLevel.Summary, "RDP: About to check license using SDK client={0}", csClient.SessionId);
                        // Marks the start of the license request; the matching completion marker
                        // below is raised only when the license is granted.
                        CDE.IcaStressEvent.GetLicense(UInt32.MaxValue);
                        // The domain and user are wrapped in a User before crossing to the client,
                        // together with the hardware id unchanged.
                        LicensingResult result = csClient.Callback.GetLicense(new User(domain, user), clientHardwareId);
                        successfulSend = true;
                        // isLicensed comes only from the returned result, after the call has
                        // completed without throwing.
                        isLicensed = result.IsLicensed;
                        if (isLicensed)
                        {
                            CDE.IcaStressEvent.GetLicenseComplete(UInt32.MaxValue);
                        }
                    }
                    else
                    {
                        FTL.Log(FunctionTraceLevel.Summary, "RDP: Selected SDK client={0} is no longer running so the license check cannot be performed.", csClient.SessionId);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: ObjectDisposedException for client {0}. The connection probably just dropped, detail: {1}", csClient.SessionId, e.Message);
                }
                catch (CommunicationException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Comms error when calling client {0}. Error type {1}, detail: {2}", csClient.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Timeout when calling client {0}.", csClient.SessionId);
                }
                catch (Exception e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    throw;
                }
            }
            else
            {
                FTL.Log(FunctionTraceLevel.Summary, "RDP: There were no connected clients that could satisfy the request.");
            }

            FTL.Exit();
            return successfulSend;
        }

        /// <summary>
        /// Runs on a pool thread inside the queue drain, with the queue lock held.
        /// </summary>
        void OnNotifyNewState(object state)
        {
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "Private state: {0}", state);
            // The boxed state from StateManager_StateChanged is cast back here; an object of
            // another type would make the cast throw.
            IcaStackStateEnum newState = (IcaStackStateEnum)state;
            // Clients are fetched when the notification runs, not when it was queued, so a client
            // connecting in between still receives it.
            ICollection<RdpSdkImplementation> rdpClients = m_server.RdpGetClients();
            foreach (RdpSdkImplementation rdpClient in rdpClients)
            {
                try
                {
                    // Need to check that the client hasn't just disconnected.
                    if (rdpClient.IsRunning == true)
                    {
                        FTL.Log(FunctionTraceLevel.Summary, "RDP: About to issue state notification to client {0}, with state {1}", rdpClient.SessionId,
                            newState);
                        rdpClient.Callback.NotifyNewState(newState);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: ObjectDisposedException when issuing notification for client {0}. The connection probably just dropped, detail: {1}", rdpClient.SessionId, e.Message);
                }
                catch (CommunicationException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Comms error when issuing notification for client {0}. Error type {1}, detail: {2}", rdpClient.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Timeout when issuing notification for client {0}.", rdpClient.SessionId);
                }
                catch (Exception e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    throw;
                }
            }
            FTL.Exit();
        }

        void OnNotifyNewUser(object apcArgs)
        {
            // The argument is the User built in NotifyNewUser.
            User user = (User) apcArgs;
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "User: {0}", user.UserName);

            ICollection<RdpSdkImplementation> rdpClients = m_server.RdpGetClients();
            foreach (RdpSdkImplementation rdpClient in rdpClients)
            {
                try
                {
                    // Need to check that the client hasn't just disconnected.
                    if (rdpClient.IsRunning == true)
                    {
                        // Domain and user name are written through FTL.Private rather than
                        // FTL.Log, unlike the other messages in this class.
                        FTL.Private(FunctionTraceLevel.Summary, "RDP: About to issue user changed notification to client {0}, with user {1}\\{2}", rdpClient.SessionId,
                            user.Domain, user.UserName);
                        rdpClient.Callback.NotifyUserChanged(user);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: ObjectDisposedException when issuing notification for client {0}. The connection probably just dropped, detail: {1}", rdpClient.SessionId, e.Message);
                }
                catch (CommunicationException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Comms error when issuing notification for client {0}. Error type {1}, detail: {2}", rdpClient.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Timeout when issuing notification for client {0}.", rdpClient.SessionId);
                }
                catch (Exception e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    throw;
                }
            }
            FTL.Exit();
        }

        void OnNotifyError(object apcArgs)
        {
            // The argument is the StackControlError passed to NotifyError, sent to every running
            // client with the same per-client failure handling as the other notifications.
            StackControlError errorData = (StackControlError) apcArgs;
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Summary, "Error: {0}", errorData.Error);
            ICollection<RdpSdkImplementation> rdpClients = m_server.RdpGetClients();
            foreach (RdpSdkImplementation rdpClient in rdpClients)
            {
                try
                {
                    // Need to check that the client hasn't just disconnected.
                    if (rdpClient.IsRunning == true)
                    {
                        FTL.Log(FunctionTraceLevel.Summary, "RDP: About to issue error notification to client {0}, with error {1}", rdpClient.SessionId,
                            errorData.Error);
                        rdpClient.Callback.NotifyError(errorData);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: ObjectDisposedException when issuing notification for client {0}. The connection probably just dropped, detail: {1}", rdpClient.SessionId, e.Message);
                }
                catch (CommunicationException e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Comms error when issuing notification for client {0}. Error type {1}, detail: {2}", rdpClient.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Timeout when issuing notification for client {0}.", rdpClient.SessionId);
                }
                catch (Exception e)
                {
                    FTL.Log(FunctionTraceLevel.Summary, "RDP: Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    throw;
                }
            }
            FTL.Exit();
        }
    }
}
