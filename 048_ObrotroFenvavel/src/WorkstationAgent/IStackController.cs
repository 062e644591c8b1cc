using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;
using System.ServiceProcess;
using System.ServiceModel;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Interface that defines the runtime behavior for a given remote protocol
    /// stack.
    /// </summary>
    public interface IStackController : IDisposable
    {
        /// <summary>
        /// Pair with Uninitialize.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Reverses Initialize.
        /// </summary>
        void Uninitialize();

        /// <summary>
        /// Sets the active stack
        /// </summary>
        /// <param name="activateThisProtocol">empty string or "ICA" to make ICA the active stack.</param>
        /// <param name="sessionId">The session id by which to identify the stack for this connection</param>
        /// <exception cref="ActivateProtocolException">Thrown when attempting to activate 
        /// a non-existent protocol, or to simultaneously activate both or custom.</exception>
        void ActivateProtocol(string activateThisProtocol, string sessionId);

        #region Methods which map to the Obrotro.Fenvavel.Protocol.Worker.ILaunch interface

        /// <summary>
        /// Nested generic list of session properties, hence the suppressed warning.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        StartListeningResults StartListening(
            string launchToken,
            TimeSpan timeout,
            IList<KeyValuePair<string, string>> sessionProperties
            );

        /// <summary>
        /// Stops listening for the given launch token.
        /// </summary>
        void StopListening(
            string launchToken
            );

        /// <summary>
        /// Disconnects a session within the timeout.
        /// </summary>
        void Disconnect(
            string session, 
            TimeSpan timeout
            );


        /// <summary>
        /// Disconnects every session within the timeout.
        /// </summary>
        void DisconnectAll(
            TimeSpan timeout
            );


        /// <summary>
        /// Logs off a session within the timeout.
        /// </summary>
        void LogOff(
            string session, 
            TimeSpan timeout
            );

        /// <summary>
        /// Sends a message to a session within the timeout.
        /// </summary>
        void SendMessage(
            string session, 
            string title, 
            string text,
            MessageStyle style,
            TimeSpan timeout);
	
        /// <summary>
        /// Links a system session id to a user identity and SID; the result reports success.
        /// </summary>
        bool StoreSessionUserIdentity(uint systemSessionId, IIdentity userIdentity, string userSid);


        #endregion

        /// <summary>
        /// Pushes the controllers protocol configuration.
        /// This message is exposed for the PortIcaStack.
        /// </summary>
        /// <param name="configuration">xml blob</param>
        void SetConfiguration(string configuration);

        /// <summary>
        /// Cache of worker state.
        /// </summary>
        IWorkerStateCache WorkerStateCache { get; }


        /// <summary>
        /// Forwards Windows session change events.
        /// </summary>
        void NotifyTerminalServiceSessionChange(SessionChangeDescription change);
        
        /// <summary>
        /// Creates a new authorization manager.
        /// </summary>
        ServiceAuthorizationManager CreateAuthorizationManager();

        /// <summary>
        /// Registers a callback run when a session is deleted.
        /// </summary>
        void AddDeletedSessionEventHandler(DeleteSessionEventHandler callersDeletedSessionEventHandler);

        /// <summary>The session state of the named protocol stack: Unknown when no stack has that name, null when that stack has not reported one.</summary>
        ProtocolSessionState? ReturnProtocolSessionState(string returnThisProtocolsSessionState);
    }
}
