namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Some defines to use to access protocol stack
    /// </summary>
    public class InternalProtocols
    {

        /// <summary>
        /// The protocol identifier of ICA
        /// </summary>
        public const string IcaProtocol = "ICA";

        /// <summary>
        /// The protocol identifier of RDP
        /// </summary>
        public const string RdpProtocol = "RDP";

        /// <summary>
        /// File name of the RDP plug-in used with the protocol stack.
        /// </summary>
        public const string RdpPlugIn = "VdaRdpPlugin.dll";

        /// <summary>
        /// Named pipe address of the stack manager service on the local machine.
        /// </summary>
        public const string StackManagerEndpointAddress = "net.pipe://localhost/ObrotroIStackManagerEndPoint";

        /// <summary>
        /// Start of the named pipe address for each protocol endpoint.
        /// </summary>
        public const string ProtocolStackEndpointPrefix = "net.pipe://localhost/ObrotroProtocolEndPoint";

        public const string ProtocolStartMethodName = "ProtocolStart";
    }
}
