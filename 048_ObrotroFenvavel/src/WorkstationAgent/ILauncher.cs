/*
 * Launcher contract combining ILaunch with ticket validation, per-app validation and state
 * updates, and RSApp enumeration; owners must dispose it.
 */
using System;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public interface ILauncher : IDisposable, ILaunch
    {
        ValidateReply Validate(string ticket, string ticketType, string launchRef, Obrotro.Fenvavel.Protocol.Controller.ClientConnectionInfo clientInfo, string session);
        ValidateAppReply ValidateApp(string browserName);
        void UpdateAppState(string browserName, AppState appState);
        RSAppList EnumerateRSApps();
    }
}
