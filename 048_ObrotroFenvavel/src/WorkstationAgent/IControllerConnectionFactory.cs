/*
 * Creates typed controller channels, either from one endpoint reference or from a list of service
 * references.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public interface IControllerConnectionFactory
    {
        /// <summary>
        /// T is passed explicitly because callers have no instance to infer it from; the class
        /// constraint limits T to reference types.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type")]
        T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError)
            where T : class;

        /// <summary>
        /// Same as the first overload plus a connectUsingIpThisIpAddress string.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type")]
        T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError, string connectUsingIpThisIpAddress)
            where T : class;

        /// <summary>
        /// Takes a list of service references instead of one endpoint, and an
        /// allowNtlmAuthentication flag in place of throwOnError.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type")]
        T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences, bool allowNtlmAuthentication)
            where T : class;
    }
}
