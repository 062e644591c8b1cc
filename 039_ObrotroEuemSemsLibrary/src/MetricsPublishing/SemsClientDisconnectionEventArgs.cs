/*
 * Event arguments for a client disconnecting from a session; they carry the winstation name and
 * the user name as named parameters and read them back through two string properties.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    [Serializable]
    public class SemsClientDisconnectionEventArgs : SemsMetricsPublishingEventArgs
    {
        private const string winstationParamName = "winstationName";
        private const string userParamName = "userName";

        /// <summary>
        /// Both strings are stored as given, including null, and the matching getter returns
        /// whatever was stored.
        /// </summary>
        protected internal SemsClientDisconnectionEventArgs(DateTime timestamp, uint sessionId, string semsSessionId, string winstationName, string userName)
            : base(timestamp, sessionId, semsSessionId)
        {
            AddParameter(winstationParamName, winstationName);
            AddParameter(userParamName, userName); 
        }

        public string WinstationName
        {
            get { return (string)GetParameter(winstationParamName); }
        }

        public string UserName
        {
            get { return (string)GetParameter(userParamName); }
        }
    }
}
