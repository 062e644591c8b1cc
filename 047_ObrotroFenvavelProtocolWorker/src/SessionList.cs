using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// The sessions a session management call acts on; an empty list means all sessions.
    /// MaximumWaitTime is in milliseconds, a negative value waits without limit.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class SessionList
    {
        [DataMember]
        public IList<string> Sessions { get; set; }

        [DataMember]
        public int MaximumWaitTime { get; set; }
    }

    /// <summary>
    /// The reply of a session management call: the sessions the action failed on.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Reply
    {
        [DataMember]
        public IList<string> Failed { get; set; }
    }

    /// <summary>
    /// A message box shown in the sessions.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Message
    {
        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public MessageStyle Style { get; set; }
    }
}
