/*
 * Event arguments for a client connecting to a session. The constructor stores each of its seven
 * connection details as a named parameter through the base class. Each read-only property casts
 * that stored value back to its declared type. The names live only in private constants, so a
 * property and the line that stores its value must use the same constant.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    [Serializable]
    public class SemsClientConnectionEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Parameter keys under which the connection details are stored; the constructor and the
        /// property getters must use the same constant for each value.
        /// </summary>
        private const string winstationParamName = "winstationName";
        private const string userParamName = "userName";
        private const string versionParamName = "euemVersion";
        private const string clientNameParamName = "clientMachineName";
        private const string clientAddressParamName = "clientMachineAddress";
        private const string passthroughSessionParamName = "passthroughClientSessionId";
        private const string passthroughTimestampParamName = "passthroughClientSessionTimestamp";

        /// <summary>
        /// Stores every detail unconditionally, so every getter below has a value to cast, even
        /// when a string argument is null.
        /// </summary>
        protected internal SemsClientConnectionEventArgs(
            DateTime timestamp,
            uint sessionId,
            string semsSessionId,
            string winstationName,
            string userName,
            int euemVersion,
            string clientMachineName,
            string clientMachineAddress,
            int passthroughClientSessionId,
            int passthroughClientSessionTimestamp)
            : base(timestamp, sessionId, semsSessionId)
        {
            // A null string argument is stored as given, and its property then returns null.
            AddParameter(winstationParamName, winstationName);
            AddParameter(userParamName, userName);
            AddParameter(versionParamName, euemVersion);
            AddParameter(clientNameParamName, clientMachineName);
            AddParameter(clientAddressParamName, clientMachineAddress);
            AddParameter(passthroughSessionParamName, passthroughClientSessionId);
            AddParameter(passthroughTimestampParamName, passthroughClientSessionTimestamp);
        }

        public string WinstationName
        {
            get { return (string) GetParameter(winstationParamName); }
        }

        public string UserName
        {
            get { return (string) GetParameter(userParamName); }
        }

        /// <summary>
        /// Unboxes the stored int; the value was stored as int by the constructor, so the exact
        /// cast matches.
        /// </summary>
        public int EuemVersion
        {
            get { return (int) GetParameter(versionParamName); }
        }

        public string ClientMachineName
        {
            get { return (string) GetParameter(clientNameParamName); }
        }

        public string ClientMachineAddress
        {
            get { return (string) GetParameter(clientAddressParamName); }
        }

        public int PassthroughClientSessionId
        {
            get { return (int)GetParameter(passthroughSessionParamName); }
        }

        public int PassthroughClientSessionTimestamp
        {
            get { return (int)GetParameter(passthroughTimestampParamName); }
        }
    }
}
