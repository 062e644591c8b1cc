/*
 * Event arguments marking the end of a session; they carry only the timestamp and the session
 * identifiers held by the base class.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    [Serializable()]
    public class SemsSessionTerminationEventArgs : SemsMetricsPublishingEventArgs
    {
        protected internal SemsSessionTerminationEventArgs(DateTime timestamp, uint sessionId, string semsSessionId) : base(timestamp, sessionId, semsSessionId) { }
    }
}
