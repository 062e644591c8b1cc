/*
 * A plugin receives a metrics publisher and its settings, and is disposable.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    public interface ISemsPublishPlugin : IDisposable
    {
        void Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config);
    }
}
