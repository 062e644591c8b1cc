/*
 * Relays stack events and requests between this stack and the SDK clients that the server holds.
 * Notifications (state changes raised by the server's state manager, new users and errors) are
 * queued with their argument and run on thread-pool threads. Only one drain runs at a time, so
 * they are handled in push order, and each one is sent to every running client. Request methods
 * (prelogon data, license, policy config) instead call the single client from GetClient
 * synchronously and return a bool telling whether that client actually answered. Disposal,
 * communication and timeout failures are logged and swallowed; other exceptions are rethrown
 * everywhere except PresentPrelogonData.
 */
namespace Obrotro.Portica.Sdk
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;
    using Obrotro.Portica.Configuration;
    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Callback class for the SDK implementation. 
    /// </summary>
    class SdkCallback
    {
        /// <summary>
        /// Instance of SdkServer ACL'd against the callbacks.
        /// </summary>
        private SdkServer m_server;

        /// <summary>
        /// The callbacks awaiting dispatch.
        /// </summary>
        private Queue<KeyValuePair<WaitCallback, object>> m_callbacks;

        /// <summary>
        /// Lock for the callback list.
        /// </summary>
        private object m_callbackLock = new object();

        /// <summary>
        /// Initializes a new instance of the SdkCallback class.
        /// </summary>
        /// <param name="server">The server object used to make callbacks to the stack.</param>
        public SdkCallback(SdkServer server)
        {
            // The server must be non-null, since its StateManager is dereferenced straight away to
            // subscribe.
            m_server = server;
            // The queue is created before subscribing, so a state change raised on another thread
            // right after subscription already finds a queue to push into.
            m_callbacks = new Queue<KeyValuePair<WaitCallback, object>>();
            m_server.StateManager.StateChanged += this.StateManager_StateChanged;
        }

        /// <summary>
        /// Runs on whatever thread raises the event. Only the new state value is queued for
        /// OnNotifyNewState, so the raiser never waits on calls to clients.
        /// </summary>
        private void StateManager_StateChanged(StateChangeArgs args)
        {
            PushWorkitem(OnNotifyNewState, args.NewState);    
        }

        /// <summary>
        /// Each push schedules one pool item, and each item drains everything waiting, so later
        /// items often find the queue empty and return at once; an entry is dequeued under the
        /// lock, so it is never run twice.
        /// </summary>
        private void PushWorkitem(WaitCallback callback, object state)
        {
            // This is the same lock the drain holds for its whole loop, so a push made while a
            // drain is calling clients waits until that drain ends.
            lock (m_callbackLock)
            {
                m_callbacks.Enqueue(new KeyValuePair<WaitCallback, object> (callback, state));
            }

            // Scheduled after the lock is released; the pool argument is null and OnProcessQueue
            // ignores it.
            ThreadPool.QueueUserWorkItem(OnProcessQueue);
        }

        /// <summary>
        /// Holding the lock across the loop serialises handlers in FIFO order. For example, if a
        /// state change A and an error B are pushed before the first pool item takes the lock, that
        /// item runs A then B, and the second item finds zero entries and exits.
        /// </summary>
        private void OnProcessQueue(object dummy)
        {
            lock (m_callbackLock)
            {
                while (m_callbacks.Count > 0)
                {
                    // The entry is removed before it runs, so a handler that throws is not
                    // retried.
                    KeyValuePair<WaitCallback, object> callback = m_callbacks.Dequeue();
                    // Exceptions rethrown by the handlers are caught here. They end the drain,
                    // and any items left in the queue wait for the next pushed item.
                    try
                    {
                        callback.Key(callback.Value);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Notify adaptors of a new user.
        /// </summary>
        public void NotifyNewUser(string domain, string user)
        {
            // Returns immediately; the User is built now and delivered later, on a pool thread, to
            // all running clients.
            PushWorkitem(OnNotifyNewUser, new User(domain, user));
        }

        /// <summary>
        /// Notification of an error.
        /// </summary>
        /// <param name="errorReason">The error.</param>
        public void NotifyError(StackControlError errorReason)
        {
            // Returns immediately; the error object is passed unchanged to OnNotifyError on a pool
            // thread.
            PushWorkitem(OnNotifyError, errorReason);
        }

        /// <summary>
        /// Present the prelogon data to the SDK client. 
        /// </summary>
        /// <param name="clientData">The client data establishing the connection.</param>
        /// <param name="ticket">An in unintepreted ticket blob from the ticket server or from launch ref. One of ticket or launchref should be non empty</param>
        /// <param name="launchRef">An un interpretted launchref. One of ticket or launchref should be non empty</param>
        /// <param name="result">The response from the client.</param>
        /// <returns>True if the call succeeded, false if no client available or
        /// an error occurred during the call.</returns>
        public bool PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef, out PrelogonResult result)
        {
            // Every exception is caught below, so the trace exit is reached on all paths of this
            // method.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short);

            bool successfulSend = false;
            // Starting from a fresh PrelogonResult means the out value is never null, even when no
            // client answered.
            result = new Sdk.PrelogonResult();

            // Only one client is asked; null means none was available and the method returns false
            // without a call.
            SdkImplementation client = m_server.GetClient();

            if (client != null)
            {
                try
                {
                    // A client that exists but is not running is treated like no client: nothing
                    // is sent and false is returned.
                    if (client.IsRunning)
                    {
                        // The ticket payload is logged only as empty or present. A null ticket
                        // would throw here, inside the try, and end in the general catch with
                        // false.
                        trace.Log(FunctionTraceLevel.Summary, "ICA: About to present prelogon info using SDK client={0}, ticket={1}, launchRef={2}", client.SessionId, string.IsNullOrEmpty(ticket.TicketPayload) ? "empty" : "present", string.IsNullOrEmpty(launchRef) ? "empty" : launchRef);
                        result = client.Callback.PresentPrelogonData(clientData, ticket, launchRef);
                        // Set only after the remote call returns, so true always means result
                        // holds the client's reply.
                        successfulSend = true;
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Summary, "ICA:Selected SDK client={0} is no longer running so the prelogon call cannot be performed.", client.SessionId);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "ICA: ObjectDisposedException for client {0}. The connection probably just dropped, detail: {1}", client.SessionId, e.Message);
                }

                catch(CommunicationException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "ICA: Comms error when calling client {0}. Error type {1}, detail: {2}", client.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    trace.Log(FunctionTraceLevel.Short, "ICA: Timeout when calling client {0}.", client.SessionId);
                }
                catch (Exception e)
                {
                    // Every other exception is swallowed as well, so callers of this method only
                    // ever see false, never a throw.
                    trace.Log(FunctionTraceLevel.Short, "ICA: Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Summary, "There were no connected clients that could satisfy the request.");
            }

            trace.Exit();

            return successfulSend;
        }


        /// <summary>
        /// Send a license request to the SDK client.
        /// </summary>
        /// <param name="user">The current user.</param>
        /// <param name="clientHardwareId">The unqiue identity of the client device.</param>
        /// <param name="isLicensed">If true is returned then this parameter will specify wether it is licensed or not.</param>
        /// <returns>True if the call succeeded, false if no client available or
        /// an error occurred during the call.</returns>
        public bool GetLicense(string domain, string user, uint clientHardwareId, out bool isLicensed)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short);

            // entitled reports whether the client answered, not the licence outcome: a running
            // client replying IsLicensed false gives a return of true with isLicensed false, while
            // no client gives false and false.
            bool entitled = false;
            isLicensed = false;

            SdkImplementation client = m_server.GetClient();

            if (client != null)
            {
                try
                {
                    if (client.IsRunning)
                    {
                        trace.Log(FunctionTraceLevel.Summary, "About to check license using SDK client={0}", client.SessionId);

                        // The stress start event is raised before the remote call; the completion
                        // event below only fires for a licensed result, so a refused licence
                        // leaves a start with no completion.
                        CDE.IcaStressEvent.GetLicense(uint.MaxValue);
                        LicensingResult clientResult = client.Callback.GetLicense(new User(domain, user), clientHardwareId);
                        entitled = true;
                        // isLicensed is taken straight from the client's LicensingResult and means
                        // nothing unless the method returns true.
                        isLicensed = clientResult.IsLicensed;

                        if(isLicensed)
                        {
                            CDE.IcaStressEvent.GetLicenseComplete(uint.MaxValue);
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Summary, "Selected SDK client={0} is no longer running so the license check cannot be performed.", client.SessionId);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "ObjectDisposedException for client {0}. The connection probably just dropped, detail: {1}", client.SessionId, e.Message);
                    // Cleared again in case the result was already copied before the failure, so a
                    // failed call never reports a licence.
                    isLicensed = false;
                }
                catch (CommunicationException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Comms error when calling client {0}. Error type {1}, detail: {2}", client.SessionId, e.GetType(), e.Message);
                    isLicensed = false;
                }
                catch (TimeoutException)
                {
                    trace.Log(FunctionTraceLevel.Short, "Timeout when calling client {0}.", client.SessionId);
                    isLicensed = false;
                }
                catch (Exception e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    isLicensed = false;
                    // After clearing isLicensed the exception leaves the method, skipping the
                    // trace exit below.
                    throw;
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Summary, "There were no connected clients that could satisfy the request.");
            }

            trace.Exit();

            return entitled;
        }

        /// <summary>
        /// Send a policy request to the SDK client.
        /// </summary>
        /// <param name="policyArgs">Information about the client and session context.</param>
        /// <param name="configSetSuccessfully">This parameter will specify wether it is successfully set or not.</param>
        /// <returns>True if the call works successfully, false if no client available or
        /// an error occurred during the call.</returns>
        public bool GetIcaPolicyConfig(PolicyArguments policyArgs, out bool configSetSuccessfully)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short);

            bool successfulSend = false;
            configSetSuccessfully = false;

            // Like the other request methods, only the client chosen by GetClient is consulted.
            SdkImplementation client = m_server.GetClient();

            if (client != null)
            {
                try
                {
                    if (client.IsRunning)
                    {
                        trace.Log(FunctionTraceLevel.Summary, "About to get policy config from SDK client={0}", client.SessionId);

                        IcaConfig policyResult = client.Callback.GetIcaPolicyConfig(policyArgs);
                        // This is set as soon as the client replies, before the XML is applied. If
                        // applying it throws ConfigurationException, the method returns true with
                        // configSetSuccessfully false.
                        successfulSend = true;
                        
                        // A null or empty Xml leaves the configuration untouched but still counts
                        // as set successfully.
                        if (!String.IsNullOrEmpty(policyResult.Xml))
                        {
                            // Both calls work on the shared ConfigurationManager instance;
                            // MapConfiguration runs only if Update returned without throwing.
                            Single<ConfigurationManager>.instance.Update(policyResult.Xml);
                            Single<ConfigurationManager>.instance.MapConfiguration();
                        }
                        configSetSuccessfully = true;
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Summary, "Selected SDK client={0} is no longer running so policy config cannot be retrieved.", client.SessionId);
                    }
                }
                catch (ConfigurationException e)
                {
                    // Reached when the client's XML is rejected while being applied; the send
                    // still counts as successful, so true is returned.
                    trace.Log(FunctionTraceLevel.Short, "The supplied policy config was invalid, reason={0}, detail={1}", e.Reason, e.Message);
                }
                catch (ObjectDisposedException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "ObjectDisposedException for client {0}. The connection probably just dropped, detail: {1}", client.SessionId, e.Message);
                }
                catch (CommunicationException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Comms error when calling client {0}. Error type {1}, detail: {2}", client.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    trace.Log(FunctionTraceLevel.Short, "Timeout when calling client {0}.", client.SessionId);
                }
                catch (Exception e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    // Rethrown without reaching the trace exit; when called from a drain this
                    // would not be caught there, since this method is called directly.
                    throw;
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Summary, "There were no connected clients that could satisfy the request.");
            }

            trace.Exit();

            return successfulSend;
        }

        /// <summary>
        /// Notify client of new state.
        /// </summary>
        /// <param name="state">The new state.</param>
        private void OnNotifyNewState(object state)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Private state: {0}", state);

            // The state arrives boxed as object. It is unboxed here, outside the try, so an
            // argument of another type throws before any client is contacted and ends the drain.
            IcaStackStateEnum stackState = (IcaStackStateEnum)state;

            // Every client from GetClients is notified, not just the one GetClient picks; clients
            // that are not running are skipped without a log entry.
            ICollection<SdkImplementation> clients = m_server.GetClients();
            foreach (SdkImplementation client in clients)
            {
                try
                {
                    if (client.IsRunning)
                    {
                        trace.Log(FunctionTraceLevel.Summary, "About to issue state notification to client {0}, with state {1}", client.SessionId, stackState);
                        client.Callback.NotifyNewState(stackState);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // Known connection failures affect only this client; the loop goes on to the
                    // next one.
                    trace.Log(FunctionTraceLevel.Short, "ObjectDisposedException when issuing notification for client {0}. The connection probably just dropped, detail: {1}", client.SessionId, e.Message);
                }
                catch(CommunicationException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Comms error when issuing notification for client {0}. Error type {1}, detail: {2}", client.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    trace.Log(FunctionTraceLevel.Short, "Timeout when issuing notification for client {0}.", client.SessionId);
                }
                catch (Exception e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    // The rethrow stops the loop, so clients after this one miss the notification,
                    // and the drain stops, leaving later entries queued.
                    throw;
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Notify client of new user.
        /// </summary>
        /// <param name="apcArgs">The new user.</param>
        private void OnNotifyNewUser(object apcArgs)
        {
            // The cast sits outside the try, so a non-User argument throws before the loop and
            // ends the drain.
            User user = ((User)apcArgs);
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "User: {0}", user.UserName);

            ICollection<SdkImplementation> clients = m_server.GetClients();
            foreach (SdkImplementation client in clients)
            {
                try
                {
                    if (client.IsRunning)
                    {
                        // Unlike the other messages in this class, the one carrying the domain and
                        // user name goes through trace.Private instead of trace.Log.
                        trace.Private(FunctionTraceLevel.Summary, "About to issue user changed notification to client {0}, with user {1}\\{2}", client.SessionId, user.Domain, user.UserName);
                        client.Callback.NotifyUserChanged(user);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "ObjectDisposedException when issuing notification for client {0}. The connection probably just dropped, detail: {1}", client.SessionId, e.Message);
                }
                catch(CommunicationException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Comms error when issuing notification for client {0}. Error type {1}, detail: {2}", client.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    trace.Log(FunctionTraceLevel.Short, "Timeout when issuing notification for client {0}.", client.SessionId);
                }
                catch (Exception e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    // As with state notifications, rethrowing here skips the remaining clients and
                    // ends the current drain.
                    throw;
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Notify client of an error.
        /// </summary>
        /// <param name="apcArgs">The error.</param>
        private void OnNotifyError(object apcArgs)
        {
            // The error is cast outside the try; an argument of another type throws before any
            // client is called.
            StackControlError error = ((StackControlError)apcArgs);
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Error: {0}", error.Error);

            ICollection<SdkImplementation> clients = m_server.GetClients();
            foreach (SdkImplementation client in clients)
            {
                try
                {
                    if (client.IsRunning)
                    {
                        trace.Log(FunctionTraceLevel.Summary, "About to issue error notification to client {0}, with error {1}", client.SessionId, error.Error);
                        // Each running client receives the same error object.
                        client.Callback.NotifyError(error);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "ObjectDisposedException when issuing notification for client {0}. The connection probably just dropped, detail: {1}", client.SessionId, e.Message);
                }
                catch(CommunicationException e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Comms error when issuing notification for client {0}. Error type {1}, detail: {2}", client.SessionId, e.GetType(), e.Message);
                }
                catch (TimeoutException)
                {
                    trace.Log(FunctionTraceLevel.Short, "Timeout when issuing notification for client {0}.", client.SessionId);
                }
                catch (Exception e)
                {
                    trace.Log(FunctionTraceLevel.Short, "Unexpected exception, type: {0}, message: {1} ", e.GetType(), e.Message);
                    // Rethrowing skips the remaining clients and the trace exit, and the drain
                    // stops with any later entries still queued.
                    throw;
                }
            }

            trace.Exit();
        }
    }
}
