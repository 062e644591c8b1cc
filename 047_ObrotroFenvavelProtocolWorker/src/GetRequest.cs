using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// A query of the worker's dynamic data. With SinkServices the query stays registered and the
    /// worker notifies the sinks of changes (times in milliseconds).
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetRequest
    {
        [DataMember]
        public string QueryId { get; set; }

        [DataMember]
        public string ControllerData { get; set; }

        [DataMember]
        public string StartFromTimestamp { get; set; }

        [DataMember]
        public QueryExpression Query { get; set; }

        [DataMember]
        public IList<ServiceReference> SinkServices { get; set; }

        [DataMember]
        public int KeepAlivePeriod { get; set; }

        [DataMember]
        public int CallbackDelay { get; set; }

        [DataMember]
        public int MinimumDelayBetweenCallbacks { get; set; }
    }

    /// <summary>
    /// The property names (patterns) that a query asks for.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class QueryExpression
    {
        [DataMember]
        public IList<string> Properties { get; set; }
    }

    /// <summary>
    /// The values found, and the time stamp of the query.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetReply
    {
        [DataMember]
        public IList<KeyValuePair<string, string>> Properties { get; set; }

        [DataMember]
        public string Timestamp { get; set; }
    }
}
