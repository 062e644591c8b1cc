using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Data transferred on the IClientDisconnectionNotification event.
    /// </summary>
    public class SemsClientDisconnectionNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// The name to be passed back on disconnections.
        /// </summary>
        private string winstationName;

        /// <summary>
        /// Constructor.  Just stores the winstation name.
        /// </summary>
        /// <param name="winstationName">Not null.  Validated by caller.</param>
        /// <exception cref="ArgumentNullException">winstationName was null</exception>
        internal SemsClientDisconnectionNotificationEventArgs(string winstationName)
        {
            // Checked here as well as by the caller, so the event never carries a null name.
            if (winstationName == null)
            {
                throw new ArgumentNullException("winstationName");
            }

            this.winstationName = winstationName;
        }

        /// <summary>
        /// The winstationName from this event.
        /// </summary>
        internal string WinstationName
        {
            get
            {
                return winstationName;
            }
        }
    }
}
