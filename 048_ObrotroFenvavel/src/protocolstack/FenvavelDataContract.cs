namespace obrotro.fenvavel.protocolstack
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    /// <summary>
    /// Holds all the connection information required to bring up the stack on the user session.
    /// </summary>
    [DataContract(Name = "ProtocolConnectionDetails", Namespace = "http://Obrotro.Fenvavel.ProtocolStack")]
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public class ProtocolConnectionDetails : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Fqdn { get; set; }

        [DataMember]
        public ProtocolIPPortDetails[] IPDetails { get; set; }

        [DataMember]
        public string Token { get; set; }
    }


    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "ProtocolIPPortDetails", Namespace = "http://Obrotro.Fenvavel.ProtocolStack")]
    [DebuggerStepThrough]
    public class ProtocolIPPortDetails : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string IPAddressType { get; set; }

        [DataMember]
        public int[] Ports { get; set; }
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "MonitorInfoKeyValuePair", Namespace = "http://Obrotro.Fenvavel.ProtocolStack")]
    public class MonitorInfoKeyValuePair : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// Holds error information about a Protocol Stack failure.
    /// </summary>
    [DataContract(Name = "ProtocolStackFault", Namespace = "http://Obrotro.Fenvavel.ProtocolStack")]
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public class ProtocolStackFault : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Reason { get; set; }

    }
}
