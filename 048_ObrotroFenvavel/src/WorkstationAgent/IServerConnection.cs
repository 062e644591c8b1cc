/*
 * Disposable registrar connection exposing its channel and id; heartbeats are started and stopped
 * explicitly, with failures raised through HeartbeatFailure.
 */
using System;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public interface IServerConnection : IDisposable
    {
        string ConnectionId { get; }

        string RegistrarLocation { get; }

        IRegistrar Channel { get; }

        void StartHeartbeat(int intervalMillis, string id);

        void StopHeartbeat();

        event EventHandler HeartbeatFailure;
    }
}
