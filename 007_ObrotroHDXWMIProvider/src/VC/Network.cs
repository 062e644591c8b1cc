/*
 * Loads the ICA network policies of a session, then inspects the machine's established TCP
 * connections to decide whether session reliability and multi-stream are in use. The connection
 * scan compares against the policy ports, so it runs only after Policy.Load succeeds. A policy
 * failure returns early and leaves both flags false. The scan covers every established connection
 * on the machine, not only those of the given session.
 */
using System;
using System.Net.NetworkInformation;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Network settings of one session: the session reliability and multi-stream policies, and
    /// whether this machine has ICA connections that use them.
    /// </summary>
    internal class Network
    {
        internal class _Policy
        {
            public string MultiStreamPort { get; private set; }
            public bool MultiStreamUser { get; private set; }
            public bool MultiStreamMachine { get; private set; }
            public bool AcceptSessionReliabilityConnections { get; private set; }
            public int SessionReliabilityPort { get; private set; }
            public int SessionReliabilityTimeout { get; private set; }
            public int ICAListenerPortNumber { get; private set; }

            public void Load(UInt32 sessionID)
            {
                Obrotro.ICAPoliciesAccessors ica = new Obrotro.ICAPoliciesAccessors((int)sessionID);
                MultiStreamPort = ica.MultiPortPolicy;
                MultiStreamUser = ica.MultiStream;
                MultiStreamMachine = ica.MultiStreamPolicy;
                AcceptSessionReliabilityConnections = ica.AcceptSessionReliabilityConnections;
                SessionReliabilityPort = ica.SessionReliabilityPort;
                SessionReliabilityTimeout = ica.SessionReliabilityTimeout;
                ICAListenerPortNumber = ica.IcaListenerPortNumber;
            }
        }

        private string _lastError;

        public _Policy Policy = new _Policy();

        /// <summary>
        /// An established connection on the session reliability port.
        /// </summary>
        public bool UsingSessionReliability { get; private set; }

        /// <summary>
        /// Multi-stream is allowed and more than one ICA connection (listener or session
        /// reliability port) is established.
        /// </summary>
        public bool UsingMultiStream { get; private set; }

        public string LastError
        {
            get { return _lastError; }
            set
            {
                _lastError = value;
                System.Diagnostics.Trace.WriteLine(_lastError);
            }
        }

        public Network(UInt32 sessionID)
        {
            try { Policy.Load(sessionID); }
            catch (Exception e)
            {
                LastError = "Failed to load network policy data: " + e.Message;
                // Without the policy the port numbers would still be 0, so the connection scan is
                // skipped.
                return;
            }

            try
            {
                int reliability = 0, ica = 0;
                // Connections are matched on their local port only, so a client of any session on
                // those ports counts.
                foreach (TcpConnectionInformation c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                {
                    if (c.State != TcpState.Established)
                    {
                        continue;
                    }
                    // A connection on the reliability port adds to both counters. For example, one
                    // connection on the reliability port and one on the listener port give
                    // reliability 1 and ica 2.
                    if (c.LocalEndPoint.Port == Policy.SessionReliabilityPort)
                    {
                        reliability++;
                    }
                    if (c.LocalEndPoint.Port == Policy.SessionReliabilityPort || c.LocalEndPoint.Port == Policy.ICAListenerPortNumber)
                    {
                        ica++;
                    }
                }
                // The policy flag is also required: with AcceptSessionReliabilityConnections
                // false, even ten reliability connections give false.
                UsingSessionReliability = Policy.AcceptSessionReliabilityConnections && reliability > 0;
                // This needs both multi-stream policies and at least two ICA connections, so the
                // example above gives true only when both policies allow it.
                UsingMultiStream = Policy.MultiStreamMachine && Policy.MultiStreamUser && ica > 1;
            }
            catch (Exception e)
            {
                LastError = "Failed to read the connections: " + e.Message;
            }
        }
    }
}
