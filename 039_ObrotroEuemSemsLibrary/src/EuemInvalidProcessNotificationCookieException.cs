namespace Obrotro.Euem.Sems.Library
{
    using System;

    /// <summary>
    /// Exception thrown when there is no registered process identifier with the supplied cookie
    /// </summary>
    [Serializable]
    internal class EuemInvalidProcessNotificationCookieException : Exception
    {
        /// <summary>
        /// Constructor for EuemInvalidProcessNotificationCookieException.
        /// </summary>
        /// <param name="message">Message for exception context</param>
        public EuemInvalidProcessNotificationCookieException(string message) : base(message)
        {
        }
    }
}
