namespace obrotro.fenvavel.protocolstack
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.ServiceModel;

    /// <summary>
    /// The Protocol Stack service exposes the Virtual Delivery Agent (VDA) control interface.
    /// </summary>
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [DebuggerStepThroughAttribute()]
    public class ProtocolStackClient : System.ServiceModel.ClientBase<obrotro.fenvavel.protocolstack.IProtocolStack>, obrotro.fenvavel.protocolstack.IProtocolStack
    {

        public ProtocolStackClient()
        {
        }

        public ProtocolStackClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public ProtocolStackClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ProtocolStackClient(string endpointConfigurationName, EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ProtocolStackClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public void Initialize(string protocolStack)
        {
            base.Channel.Initialize(protocolStack);
        }

        public void Uninitialize()
        {
            base.Channel.Uninitialize();
        }

        /// <summary>
        /// Creates a new instance of stack using the provided policy / configuration data.
        /// </summary>
        /// <param name="launchToken">A unique token associated with the launch request. </param>
        /// <param name="timeout">The time duration until which the Prepare operation will wait for the FENVAVEL Stack to flush out any active stack. A value of 0 (example: TimeSpan.Zero) indicates an infinite wait. Please refer to http://msdn.microsoft.com/en-us/library/e66bz0wf.aspx for TimeSpan usage.</param>
        /// <returns>
        /// The Fqdn, TCP Token/Address and the connection ports required to create a connection.
        /// </returns>
        public obrotro.fenvavel.protocolstack.ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            return base.Channel.PrepareForConnection(launchToken, timeout);
        }

        public void CancelPrepareForConnection(string launchToken)
        {
            base.Channel.CancelPrepareForConnection(launchToken);
        }

        /// <summary>
        /// Requires the gateway to detach the session.
        /// </summary>
        /// <param name="session">The session identifiers.</param>
        /// <param name="timeout">The time duration until which the Detach operation will wait for the FENVAVEL Stack to flush out any active stack. A value of 0 (example: TimeSpan.Zero) indicates an infinite wait. Please refer to http://msdn.microsoft.com/en-us/library/e66bz0wf.aspx for TimeSpan usage.</param>
        public void Detach(string session, TimeSpan timeout)
        {
            base.Channel.Detach(session, timeout);
        }

        /// <summary>
        /// Requires the gateway to disconnect the session.
        /// </summary>
        /// <param name="session">The session identifiers.</param>
        /// <param name="timeout">The time duration until which the operation will wait for the FENVAVEL Stack to flush out any active stack. A value of 0 (example: TimeSpan.Zero) indicates an infinite wait. Please refer to http://msdn.microsoft.com/en-us/library/e66bz0wf.aspx for TimeSpan usage.</param>
        public void Disconnect(string session, TimeSpan timeout)
        {
            base.Channel.Disconnect(session, timeout);
        }

        /// <summary>
        /// Requires the gateway to log off the session.
        /// </summary>
        /// <param name="session">The session identifiers.</param>
        /// <param name="timeout">The time duration until which the Logoff operation will wait for the FENVAVEL Stack to flush out any active stack. A value of 0 (example: TimeSpan.Zero) indicates an infinite wait. Please refer to http://msdn.microsoft.com/en-us/library/e66bz0wf.aspx for TimeSpan usage.</param>
        public void LogOff(string session, TimeSpan timeout)
        {
            base.Channel.LogOff(session, timeout);
        }

        /// <summary>
        /// Requires the gateway to send a message to the user.
        /// </summary>
        /// <param name="session">The session identifiers.</param>
        /// <param name="title">The message title.</param>
        /// <param name="text">The message text.</param>
        /// <param name="style">The message style.</param>
        /// <param name="timeout">The time duration until which the SendMessage operation will wait for the FENVAVEL Stack to flush out any active stack. A value of 0 (example: TimeSpan.Zero) indicates an infinite wait. Please refer to http://msdn.microsoft.com/en-us/library/e66bz0wf.aspx for TimeSpan usage.</param>
        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
        {
            base.Channel.SendMessage(session, title, text, style, timeout);
        }

        public void NotifyDetectedLogOff(int sessionId)
        {
            base.Channel.NotifyDetectedLogOff(sessionId);
        }

        public obrotro.fenvavel.protocolstack.MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session)
        {
            return base.Channel.GetSessionMonitoringInfo(session);
        }

        public string GetStackState()
        {
            return base.Channel.GetStackState();
        }

        public string GetStackName()
        {
            return base.Channel.GetStackName();
        }

        public string GetStackVersion()
        {
            return base.Channel.GetStackVersion();
        }

        /// <summary>
        /// Retrieve actual session ID
        /// </summary>
        public int GetActualSessionId()
        {
            return base.Channel.GetActualSessionId();
        }

    }
}
