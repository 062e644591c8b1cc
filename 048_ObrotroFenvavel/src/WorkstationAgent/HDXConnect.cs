using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System.ServiceModel;

    /// <summary>
    /// Identifies the endpoint for requesting a new VDA client
    /// </summary>
    [ServiceBehavior]
    internal class HDXConnect : IHDXConnect
    {
        /// <summary>
        /// Hold HDX connection management
        /// </summary>
        private static VdaEnvironmentClass m_VdaEnvironment;

        #region Public operations

        /// <summary>
        /// Set up connection process
        /// </summary>
        /// <param name="vdaEnvironment">VDA environment</param>
        public static void SetVdaEnvironment(VdaEnvironmentClass vdaEnvironment)
        {
            Log.TraceMsg("HDXConnect.SetVdaEnvironment Enter");

            // Static, so every WCF instance of HDXConnect shares this environment. Until it is
            // set, every operation reports false.
            m_VdaEnvironment = vdaEnvironment;
        }


        /// <summary>
        /// Returns whether we are listening for a new connection or not.
        /// </summary>
        /// <returns>Waiting state</returns>
        public bool IsListening()
        {
            Log.TraceMsg("HDXConnect.IsListening: Enter");

            // Without an environment, false is returned instead of throwing.
            bool isListening = false;

            if (m_VdaEnvironment != null)
            {
                isListening = m_VdaEnvironment.IsHdxEnabled();
            }

            Log.TraceMsg("HDXConnect.IsListening: Exit - returning {0}", isListening);

            return isListening;
        }

        /// <summary>
        /// Start to listen for a new connection.
        /// </summary>
        /// <returns>true for successfully started, else false</returns>
        public bool StartListening()
        {
            Log.TraceMsg("HDXConnect.StartListening: Enter");

            bool startedListening = false;

            if (m_VdaEnvironment != null)
            {
                // Start up the stack process and ask it to wait
                m_VdaEnvironment.HdxStartListening("");
                Log.TraceMsg("HDXConnect.StartListening: stack is now listening and registry key set");
                startedListening = true;
            }

            Log.TraceMsg("HDXConnect.StartListening: Exit - returning {0}", startedListening);

            return startedListening;
        }

        /// <summary>
        /// Stop listening for a new connection.
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public bool StopListening()
        {
            Log.TraceMsg("HDXConnect.StopListening: Enter");

            bool stoppedListening = false;

            if (m_VdaEnvironment != null)
            {
                // Ask the stack to stop listening
                m_VdaEnvironment.HdxStopListening();
                Log.TraceMsg("HDXConnect.StopListening: stack stopped listening and registry key set");
                stoppedListening = true;
            }

            Log.TraceMsg("HDXConnect.StopListening: Exit - returning {0}", stoppedListening);

            return stoppedListening;
        }
        #endregion Public operations
    }
}
