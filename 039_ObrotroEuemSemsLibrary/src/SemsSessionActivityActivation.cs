using System;
using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// This class contains the notification object for disconnection notification. 
    /// This sort of event would happen if a client lost its session
    /// without logging off
    /// </summary>
    public class SemsSessionDisconnectionNotificationEventArgs : EventArgs
    {
    }

    /// <summary>
    /// This class contains the notification object for reconnection notification
    /// </summary>
    public class SemsSessionReconnectionNotificationEventArgs : EventArgs
    {
    }

    /// <summary>
    /// This class contains the notification object to inform
    /// about termination of session by the user upon a log off
    /// </summary>
    public class SemsSessionTerminationNotificationEventArgs : EventArgs
    {
    }
}
