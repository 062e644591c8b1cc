/*
 * Disposable controller-connection manager with open, close, suspend and restore calls, a
 * connected flag and a WCF authorization manager.
 */
using System;
using System.ServiceModel;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public interface IServerConnectionManager : IDisposable
    {
        bool IsConnected { get; }

        void Open();

        void Close();

        void Suspend();

        void Restore();

        void NotifyContactedByController();

        ServiceAuthorizationManager AuthorizationManager { get; }
    }
}
