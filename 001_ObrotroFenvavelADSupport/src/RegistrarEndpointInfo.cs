using System;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// One WCF endpoint of a controller's registrar service: address, binding configuration name
    /// and contract name. Kept as XML (XmlSerializer) in the controller's SCP and in the
    /// RegistrarEndpointPattern setting, whose Address may hold {0} for the controller's DNS name
    /// and {1} for the port.
    /// </summary>
    [Serializable]
    public class RegistrarEndpointInfo
    {
        public string Address { get; set; }
        public string Binding { get; set; }
        public string Contract { get; set; }
    }
}
