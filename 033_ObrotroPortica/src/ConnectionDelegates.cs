/*
 * Declares two callback signatures that both receive a listener configuration, an ICA endpoint and
 * the endpoint's length.
 */
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    delegate void ProcessAcceptedConnnectionDelegate(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength);

    delegate void WaitConnectionAbortDelegate(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength);
}
