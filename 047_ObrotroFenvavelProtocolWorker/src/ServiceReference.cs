using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// A service of the controller that the worker calls back (ticketing, data sink), as a list
    /// of endpoints to try in order.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ServiceReference
    {
        [DataMember]
        public IList<EndpointReference> Endpoints { get; set; }
    }

    /// <summary>
    /// One endpoint of a controller service: its address, the full name of its contract and the
    /// binding to reach it. The binding does not travel; the receiver builds it from the scheme
    /// of the address.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class EndpointReference
    {
        private Binding binding;

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string Contract { get; set; }

        public Binding Binding
        {
            get
            {
                if (this.binding == null && this.Address != null)
                {
                    string scheme = new Uri(this.Address).Scheme;
                    if (scheme == Uri.UriSchemeNetTcp)
                    {
                        this.binding = new NetTcpBinding(SecurityMode.None);
                    }
                    else if (scheme == Uri.UriSchemeHttps)
                    {
                        this.binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                    }
                    else
                    {
                        this.binding = new BasicHttpBinding();
                    }
                }
                return this.binding;
            }
            set
            {
                this.binding = value;
            }
        }
    }
}
