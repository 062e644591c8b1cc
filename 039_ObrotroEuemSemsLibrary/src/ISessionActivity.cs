/*
 * Listeners subscribe here to client disconnection and to session disconnection, termination and
 * reconnection events, each with its own event args type.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    public interface ISessionActivity
    {
        event EventHandler<SemsClientDisconnectionNotificationEventArgs> ClientDisconnectionEventHandler;
        event EventHandler<SemsSessionDisconnectionNotificationEventArgs> SessionDisconnectionEventHandler;
        event EventHandler<SemsSessionTerminationNotificationEventArgs> SessionTerminationEventHandler;
        event EventHandler<SemsSessionReconnectionNotificationEventArgs> SessionReconnectionEventHandler;
    }
}
