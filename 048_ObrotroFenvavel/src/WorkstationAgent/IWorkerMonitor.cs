/*
 * Holds monitored data requests by query id: add or remove them, start monitoring, and look up
 * persistent requests.
 */
using System;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public interface IWorkerMonitor : IDisposable
    {
        void AddDataToBeMonitored(GetRequest request);

        void RemoveDataToBeMonitored(string queryId);

        void StartMonitoring();

        PersistentRequest GetPersistentRequest(string queryId);
    }
}
