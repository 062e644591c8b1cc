/*
 * Opens WCF client channels to services on the controller. The three public overloads all pass
 * through AttemptConnection, which accepts an endpoint only when its contract string equals the
 * full name of T. It then builds the address, optionally replacing the host with a given IP while
 * keeping a HOST/ SPN identity, and opens the channel. The list overload tries the endpoints in
 * order, never throws and returns the first channel that opens, or null. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Helper class for establishing connections to WCF services hosted in the FENVAVEL Controller.
    /// </summary>
    public class ControllerConnectionFactory : IControllerConnectionFactory
    {
        /// <summary>
        /// Single endpoint with NTLM off and an empty IP string, so the endpoint address is used as
        /// it is; returns null on failure unless throwOnError is true.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter",
            Justification = "Caller does not have an instance of the requested type")]
        public T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError) where T : class
        {
            DorraZo.Log.TraceEntryExit("ControllerConnnectionFactory.CreateControllerChannel");
            T controllerProxy = AttemptConnection<T>(endpointReference, throwOnError, false, String.Empty); // False => Do not use NTLM authentication
            DorraZo.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - exit");

            return controllerProxy;
        }

        /// <summary>
        /// Same as the first overload but connects to the given IP; a null or empty IP behaves
        /// exactly like the first overload.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter",
            Justification = "Caller does not have an instance of the requested type")]
        public T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError, string connectUsingIpThisIpAddress) where T : class
        {
            DorraZo.Log.TraceEntryExit("ControllerConnnectionFactory.CreateControllerChannel");
            T controllerProxy = AttemptConnection<T>(endpointReference, throwOnError, false, connectUsingIpThisIpAddress); // False => Do not use NTLM authentication
            DorraZo.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - exit");
            return controllerProxy;
        }

        /// <summary>
        /// servicesReferences must not be null. Each service's endpoints are tried in order and the
        /// first channel that opens wins; for example, if every endpoint of service A fails and the
        /// first endpoint of B opens, B's channel is returned.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter",
            Justification = "Caller does not have an instance of the requested type")]
        public T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences, bool allowNtlmAuthentication)
            where T : class
        {
            DorraZo.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - entry ");
            T controllerProxy = null;
            foreach (ServiceReference serviceReference in servicesReferences)
            {
                foreach (EndpointReference endpointReference in serviceReference.Endpoints)
                {
                    // throwOnError is false here, so a failing endpoint is logged and the search
                    // moves on to the next one.
                    controllerProxy = AttemptConnection<T>(endpointReference, false, allowNtlmAuthentication, String.Empty); // Do not throw any exception on error
                    if (controllerProxy != null)
                    {
                        break;
                    }
                }

                // The second break leaves the outer loop once the inner loop has found a channel.
                if (controllerProxy != null)
                {
                    break;
                }
            }
            DorraZo.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - exit");
            return controllerProxy;
        }

        /// <summary>
        /// Constructs a communication channel to connect to the endpoint defined by the parameter "endpoint".
        /// </summary>
        /// <typeparam name="T">WCF Service contract type</typeparam>
        /// <param name="endpoint">Reference to the endpoint to connect to</param>
        /// <param name="throwOnError">Indicates whether this method should throw an exception on error</param>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter",
            Justification = "WCF's ChannelFactory do not require an instance of the type parameter")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification="Do not want any exception during connection to terminate the search for a valid endpointLogging the error is enough")]
        private static T AttemptConnection<T>(EndpointReference endpoint, bool throwOnError, bool allowNtlmAuthentication, string connectUsingIpThisIpAddress)
            where T : class
        {
            // The result stays null for a null endpoint, a contract mismatch or a failed open; a
            // mismatch returns null without any log entry.
            T controllerProxy = null;
            if (endpoint == null)
            {
                DorraZo.Log.TraceErr("Endpoint is null");
            }
            else if (typeof(T).FullName == endpoint.Contract)
            {
                try
                {
                    EndpointAddress ep;
                    //Create endpoint address using the provided ipaddress to connect to controller.
                    //The address is stored as string in EndpointAddress and therefore retval of ToString()
                    // call is indeterministic. Instead, create EndpointIdentity with SPN as hostname
                    // and replace the hostname in the provided address with the ipaddress for connecting.
                    if (!String.IsNullOrEmpty(connectUsingIpThisIpAddress))
                    {
                        // The host H in the original address becomes the identity HOST/H, while
                        // the URI's host is replaced by the IP; scheme, port and path stay the
                        // same.
                        UriBuilder uriBuilderAddress = new UriBuilder(endpoint.Address);
                        string dnsIdentity = "HOST/" + uriBuilderAddress.Host;
                        uriBuilderAddress.Host = connectUsingIpThisIpAddress;

                        EndpointIdentity controllerIdentity = new SpnEndpointIdentity(dnsIdentity);
                        ep = new EndpointAddress(uriBuilderAddress.Uri, controllerIdentity,
                                                 new AddressHeader[0]);
                    }
                    else
                    {
                        ep = new EndpointAddress(endpoint.Address);
                    }
                    // The binding comes from the endpoint reference, so transport and security
                    // follow what the controller advertised.
                    ChannelFactory<T> factory = new ChannelFactory<T>(endpoint.Binding, ep);
                    if (allowNtlmAuthentication)
                    {
                        factory.Credentials.Windows.AllowNtlm = true;
                    }

                    // The proxy is cast to IClientChannel so it can be opened here; Open makes the
                    // connection, so connection failures surface inside this try.
                    IClientChannel channel = factory.CreateChannel() as IClientChannel;
                    channel.Open();
                    // The caller receives a channel that is already open and is responsible for
                    // closing it.
                    controllerProxy = (T)channel;
                }
                catch (Exception ex)
                {
                    DorraZo.Log.TraceErr(
                        "Error occurred when attempting to connect to endpoint at address {1}, binding {2} and contract {3}: {0}",
                        ex, endpoint.Address, endpoint.Binding, endpoint.Contract);
                    if (ex.InnerException != null)
                    {
                        DorraZo.Log.TraceMsg("Inner exception is {0}", ex.InnerException);
                    }

                    if (throwOnError)
                    {
                        // The bare throw rethrows the original exception with its stack trace,
                        // after it has been logged.
                        throw;
                    }

                    controllerProxy = null;
                }
            }
            return controllerProxy;
        }
    }
}
