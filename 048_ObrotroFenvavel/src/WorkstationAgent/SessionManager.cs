/*
 * Runs disconnect, log-off or send-message actions over a set of session ids for a per-call
 * service and reports which ids failed. New instances are created per call, so the stack
 * controller and worker state cache are static and must be set by Initialize before any request.
 * Each public method checks its arguments, wraps one controller call per session in a lambda and
 * hands it to ForEachSession. That method works through the sessions one at a time on a background
 * thread and builds the Reply. Exceptions are logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol.Worker;
using System.ServiceModel;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    internal class SessionManager : ISessionManager
    {
        /// <summary>
        /// Static because each call gets a new instance; taken from the cache in Initialize.
        /// </summary>
        private static IStackController controller;
        private static IWorkerStateCache cache;

        /// <summary>
        /// A null or empty list targets every id in the cache. A worker thread always acts on the
        /// head of the queue and dequeues it only once the action ends, so whatever is still queued
        /// when the caller stops waiting is unfinished. With a 500 ms wait over three sessions,
        /// where the second is still running at timeout, the reply lists the second and third as
        /// failed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We do not want any exception in the thread to kill the service. Logging and setting failed is enough to handle the error")]
        private static Reply ForEachSession(SessionList sessions, SessionManagementAction actor)
        {
            Queue<string> sessionQueue;

            if (sessions.Sessions == null || sessions.Sessions.Count == 0)
            {
                sessionQueue = new Queue<string>();
                foreach (string sid in cache.SessionIds)
                {
                    sessionQueue.Enqueue(sid);
                }
            }
            else
            {
                // Copies the caller's ids so the worker and the caller can consume the queue under
                // a shared lock.
                sessionQueue = new Queue<string>(sessions.Sessions);
            }

            var failedList = new List<string>();
            var manageThread = new Thread(() =>
            {
                string sessId;

                // The caller thread may clear the queue after its wait, so every access is locked.
                lock (sessionQueue)
                {
                    if (sessionQueue.Count == 0)
                    {
                        return;
                    }
                    sessId = sessionQueue.Peek();
                }

                do
                {
                    bool failed = false;
                    try
                    {
                        actor(sessId);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("caught exception during session manager action on session {0}: {1}", sessId, e);
                        failed = true;
                    }

                    lock (sessionQueue)
                    {
                        // If the caller already cleared the queue on timeout, this session is
                        // already in the failed list, so it is neither added twice nor dequeued
                        // from an empty queue.
                        if (sessionQueue.Count > 0)
                        {
                            if (failed)
                            {
                                failedList.Add(sessId);
                            }
                            sessionQueue.Dequeue();
                        }

                        // An empty queue here also ends the thread after a timeout, leaving the
                        // current action's result unrecorded.
                        if (sessionQueue.Count == 0)
                        {
                            break;
                        }

                        sessId = sessionQueue.Peek();
                    }
                } while (true);
            });
            manageThread.Start();

            // A zero wait returns at once with only the failures so far, while the thread keeps
            // running.
            if (sessions.MaximumWaitTime != 0)
            {
                // A negative wait means wait without limit; a positive one is in milliseconds.
                manageThread.Join(sessions.MaximumWaitTime < 0 ? Timeout.Infinite : sessions.MaximumWaitTime);
            }

            var reply = new Reply();
            lock (sessionQueue)
            {
                // After a wait, all ids not yet done count as failed. Clearing them stops the
                // worker after its current session.
                if (sessions.MaximumWaitTime != 0)
                {
                    failedList.AddRange(sessionQueue);
                    sessionQueue.Clear();
                }

                reply.Failed = new List<string>(failedList);
            }

            return reply;
        }

        /// <summary>
        /// Called once per session id; any exception it throws marks that session failed.
        /// </summary>
        private delegate void SessionManagementAction(string sessionId);
        /// <summary>
        /// Must run before the service handles calls, since every method uses the static
        /// controller.
        /// </summary>
        public static void Initialize(IWorkerStateCache cacheArg)
        {
            cache = cacheArg;
            controller = cache.StackController;
        }

        public Reply Disconnect(SessionList sessions)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                Log.TraceMsg("Disconnecting sessions...");
                return ForEachSession(
                    sessions,
                    (sessionId) => controller.Disconnect(
                    sessionId,
                    sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue)
                );
            }
            catch (Exception e)
            {
                Log.TraceMsg("SessionManager.Disconnect: Exception thrown during service action:\n{0}", e);
                // Rethrows with the original stack after logging, so the failure still reaches the
                // service caller.
                throw;
            }
        }

        public Reply LogOff(SessionList sessions)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                Log.TraceMsg("Log Off sessions...");
                return ForEachSession(
                    sessions,
                    (sessionId) => controller.LogOff(
                    sessionId,
                    sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue)
                );
            }
            catch (Exception e)
            {
                Log.TraceMsg("SessionManager.LogOff: Exception thrown during service action:\n{0}", e);
                throw;
            }
        }

        public Reply SendMessage(SessionList sessions, Message message)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                if (message == null)
                {
                    throw new ArgumentNullException("message");
                }

                Log.TraceMsg("Send message '{0}' to sessions...", message.Text);
                return ForEachSession(
                    sessions,
                    (sessionId) => controller.SendMessage(
                    sessionId,
                    message.Title,
                    message.Text,
                    message.Style,
                    sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue)
                );
            }
            catch (Exception e)
            {
                Log.TraceMsg("SessionManager.SendMessage: Exception thrown during service action:\n{0}", e);
                throw;
            }
        }
    }
}
