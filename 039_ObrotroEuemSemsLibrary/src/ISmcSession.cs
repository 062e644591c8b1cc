/*
 * Per-session smart card redirection figures for latency, throughput, bandwidth and connect time,
 * with Refresh, and disposable.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    public interface ISmcSession : IDisposable
    {
        int Latency { get; }

        uint ThroughputSent { get; }

        uint ThroughputReceived { get; }

        uint OutputBandwidth { get; }

        uint InputBandwidth { get; }

        uint ConnectTime { get; }

        void Refresh();
    }
}
