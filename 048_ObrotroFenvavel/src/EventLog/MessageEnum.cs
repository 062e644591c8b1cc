namespace Obrotro.FENVAVEL.EventLog
{
    /// <summary>
    /// The event log messages of the Workstation Agent; the name is the message.
    /// </summary>
    public enum MessageEnum
    {
        WkstAgentStarting = 1,
        WkstAgentStopping,
        WkstAgentStopped,
        AgentStartUpException,
        RunsAsWrongIdentity,
        ExceptionCaught,
        ExceptionInWCF,
        WCFStackLaunched,
        ConnectionError,
        PolicyEvaluationFailed,
        PortIcaConnected,
        BrokeredSessionStarted,
        BrokeredSessionEnded,
        SendHeartbeatFailure,
        SentHeartbeatReceivedRejection,
        SuppressRepeatedMessageWithArgument,
        SuppressEvenSourceSinceTooManyException,
        ClearSuppressAfterControllerAuthorizationResumed,
    }
}
