namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Obrotro.Fenvavel.DorraZo;
    using Obrotro.ICA;

    /// <summary>
    /// Reads the session parameters that the ICA stack wrote to the registry for the current
    /// session and puts what the agent reports about the session into the state cache.
    /// </summary>
    public sealed class SessionParameterHelper
    {
        private static readonly object s_lock = new object();
        private static SessionParameterHelper s_instance;

        private readonly IWorkerStateCache m_cache;
        private string m_sessionId;

        private SessionParameterHelper(IWorkerStateCache cache)
        {
            m_cache = cache;
        }

        /// <summary>
        /// The helper of the given cache; a new one when the cache has changed.
        /// </summary>
        public static SessionParameterHelper GetInstance(IWorkerStateCache cache)
        {
            lock (s_lock)
            {
                if (s_instance == null || s_instance.m_cache != cache)
                {
                    s_instance = new SessionParameterHelper(cache);
                }
                return s_instance;
            }
        }

        /// <summary>
        /// Takes the session of the ICA stack as the session to read; none when the stack has
        /// no current session.
        /// </summary>
        public void ConfigureSessionId()
        {
            StackController stackController = m_cache.StackController as StackController;
            m_sessionId = stackController == null ? null : stackController.GetIcaStackCurrentSessionId();
            Log.TraceMsg("SessionParameterHelper: current session '{0}'", m_sessionId);
        }

        /// <summary>
        /// Stores the client and, for a published application, the application of the current
        /// session: Session.&lt;id&gt;.Client.* and Session.&lt;id&gt;.Applications.&lt;name&gt;.Instances
        /// (one instance unless the application already reported its own).
        /// </summary>
        public void ReadAndStoreAppInfo()
        {
            int sessionNumber;
            if (string.IsNullOrEmpty(m_sessionId) || !int.TryParse(m_sessionId, NumberStyles.Integer, CultureInfo.InvariantCulture, out sessionNumber))
            {
                Log.TraceMsg("SessionParameterHelper: no session to read");
                return;
            }

            PicaSessionParametersAccessors parameters = new PicaSessionParametersAccessors(sessionNumber);
            SetIfPresent(KeyName.SessionProperty(m_sessionId, KeyName.SessionClientName), parameters.ClientName);
            SetIfPresent(KeyName.SessionProperty(m_sessionId, KeyName.SessionClientAddress), parameters.ClientAddress);

            if (parameters.IsPublishedApp && !string.IsNullOrEmpty(parameters.PublishedName))
            {
                string instances = KeyName.SessionProperty(m_sessionId, string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
                    KeyName.SessionApplications, parameters.PublishedName, KeyName.SessionApplicationsInstances));
                try
                {
                    m_cache.GetData(instances);
                }
                catch (KeyNotFoundException)
                {
                    m_cache.SetData(instances, 1);
                }
                Log.TraceMsg("SessionParameterHelper: session {0} runs published application '{1}'", m_sessionId, parameters.PublishedName);
            }
        }

        private void SetIfPresent(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                m_cache.SetData(key, value);
            }
        }
    }
}
