namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    using System;
    using System.Collections.Generic;

    using Obrotro.Fenvavel.DorraZo;

    /// <summary>
    /// Contains the mechanism of tracking throttling status of a group of events via an Event Group ID key.
    /// </summary>
    class EventLogGroup
    {
        private string m_id;
        private DateTime m_lastUsage;
        private bool m_isDynamic;
        private IThrottlingBehaviour[] m_throttlingBehaviours;

        /// <summary>
        /// Gets the event group's identifier.
        /// </summary>
        /// <value>The id.</value>
        public string Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Exposes the stored array through IList; its size is fixed, so Add or Remove through this
        /// property throw NotSupportedException.
        /// </summary>
        internal IList<IThrottlingBehaviour> ThrottlingBehaviours
        {
            get { return m_throttlingBehaviours; }
        }

        /// <summary>
        /// LastLogUsage starts at construction time in UTC, so a group never used still has a usage
        /// time to age from.
        /// </summary>
        internal EventLogGroup(string id, IThrottlingBehaviour[] throttlingBehaviours)
        {
            m_id = id;
            m_throttlingBehaviours = throttlingBehaviours;
            m_lastUsage = DateTime.UtcNow;
        }

        internal DateTime LastLogUsage
        {
            get { return m_lastUsage; }
            set { m_lastUsage = value; }
        }

        internal bool IsDynamic
        {
            get { return m_isDynamic; }
            set { m_isDynamic = value; }
        }
    }
}
