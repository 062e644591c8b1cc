/*
 * Passes session-state notifications on to subscribers: each public method raises its matching
 * event with a new argument object. A method whose event has no subscribers does nothing, because
 * each one checks for null before raising.
 */
using System;
using Obrotro.Euem.Sems.ComLibrary;
namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// ServerStartupTimesReceiver subscribes to the client disconnection, termination and
    /// reconnection events here; it does not use the session disconnection event.
    /// </summary>
    public class SessionActivity : ISessionActivityActivation, ISessionActivity
    {
        public event EventHandler<SemsClientDisconnectionNotificationEventArgs> ClientDisconnectionEventHandler;


        public event EventHandler<SemsSessionDisconnectionNotificationEventArgs> SessionDisconnectionEventHandler;


        public event EventHandler<SemsSessionTerminationNotificationEventArgs> SessionTerminationEventHandler;


        public event EventHandler<SemsSessionReconnectionNotificationEventArgs> SessionReconnectionEventHandler;

        /// <summary>
        /// The winstation name is the only payload passed on; the other three events carry argument
        /// objects built with no values.
        /// </summary>
        public void ClientDisconnected(object sender, String winstationName)
        {
            if (ClientDisconnectionEventHandler != null)
            {
                ClientDisconnectionEventHandler(sender, new SemsClientDisconnectionNotificationEventArgs(winstationName));
            }
        }

        public void SessionDisconnected(object sender)
        {
            if (SessionDisconnectionEventHandler != null)
            {
                SessionDisconnectionEventHandler(sender, new SemsSessionDisconnectionNotificationEventArgs());
            }
        }


        public void SessionTerminated(object sender)
        {
            if (SessionTerminationEventHandler != null)
            {
                SessionTerminationEventHandler(sender, new SemsSessionTerminationNotificationEventArgs());
            }
        }

        public void SessionReconnected(object sender)
        {
            if (SessionReconnectionEventHandler != null)
            {
                SessionReconnectionEventHandler(sender, new SemsSessionReconnectionNotificationEventArgs());
            }
        }

    }
}
