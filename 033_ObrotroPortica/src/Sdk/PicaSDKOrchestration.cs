using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Security;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Represents the ICA_STACK_CONTROL_SERVICE's usage contract
    /// </summary>
    /// <remarks>
    /// This contract provides a client with common commands to affect control over
    /// WCS's ICA stack.
    /// </remarks>
    [ServiceContract(Namespace = "http://www.obrotro.com/PortICA",
                SessionMode = SessionMode.Required,
                CallbackContract = typeof(IStackControlCallback))]
    [CLSCompliant(false)]
    public interface IStackControl
    {
        /// <summary>
        /// Sets the ICA stack's configuration
        ///
        /// This method will send ucmsvc a serialized version of IcaConfig so
        /// that it can be set in the Pica.
        /// </summary>
        /// <param name="icaConfig">Dictionary of name/value pairs of feature configuration</param>
        /// <fault>ConfigurationError</fault>
        [OperationContract]
        [FaultContract(typeof(ConfigurationError))]
        void SetIcaConfig(IcaConfig icaConfig);

        /// <summary>
        /// Sets whether or not the ICA program should listen for a client connection.
        /// </summary>
        /// <param name="isListening">True if the ICA stack should listen; false if relisten</param>
        /// <returns>True if the call is successful, false if not.</returns>
        [OperationContract]
        bool SetListening(bool isListening);

        /// <summary>
        /// Logs the user off
        /// </summary>
        /// <fault>LogoffError</fault>
        [OperationContract]
        [FaultContract(typeof(LogoffError))]
        void LogoffUser();

        /// <summary>
        /// Disconnects the ICA connection.
        /// </summary>
        /// <exception cref="System.Exception">Caller exception if the method fails - not sent over the wire</exception>
        [OperationContract(IsOneWay=true)]
        void DisconnectIcaUser();

        /// <summary>
        /// Sends a message to the user via the PicaSDK Orchestrator.
        /// </summary>
        /// <param name="message">MessageDetails structure describing how to present the message</param>
        /// <fault>SendMessageError</fault>
        [OperationContract]
        [FaultContract(typeof(SendMessageError))]
        void SendMessage(MessageDetails message);

        /// <summary>
        /// Terminates the ICA stack to force a subsequent CallIcaServer
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void ResetIcaStack();

        /// <summary>
        /// Resets the configuration back to what was available when the service started.
        /// </summary>
        /// <remarks>
        /// This operation resets the state back to what the Pica expects on startup; so presumably,
        /// it should die horribly if Picaddapi.dll isn't loaded when it's called. (Though at the
        /// time of this writing, the only person capable of calling this operation is the process
        /// that controls the lifetime of Picaddapi.dll.
        /// </remarks>
        /// <fault>ConfigurationError</fault>
        [OperationContract]
        [FaultContract(typeof(ConfigurationError))]
        void RestoreDefaultIcaConfig();

        /// <summary>
        /// Tells the Picasdk Orchestrator the mode of ICA Policy Configuration that this client desires.
        /// </summary>
        /// <param name="mode">Configuration mode</param>
        [OperationContract]
        void SetPolicyConfigMode(PolicyConfigModeEnum mode);

        /// <summary>
        /// Retrieves the current state of the ICA stack
        /// </summary>
        /// <returns>Defined ICA State</returns>
        [OperationContract]
        IcaStackStateEnum GetCurrentStackState();

        /// <summary>
        /// Queries the Pica for the user's identity
        /// </summary>
        /// <returns>Username and domain (or null, if no user is connected)</returns>
        [OperationContract]
        User GetCurrentUser();

        /// <summary>
        /// Gets the name of the ICA client (i.e. "Win32")
        /// </summary>
        /// <returns>The name of the ICA client for the active ICA session</returns>
        [OperationContract]
        string GetIcaClientName();

        /// <summary>
        /// Fetches the Schema defined for ICA policy.
        /// </summary>
        /// <returns>string containing XML</returns>
        /// <fault>ConfigurationError</fault>
        [OperationContract]
        [FaultContract(typeof(ConfigurationError))]
        string GetConfigSchema();

        /// <fault>ConfigurationError</fault>
        [OperationContract]
        [FaultContract(typeof(ConfigurationError))]
        string GetDefaultConfiguration();

        /// <fault>ConfigurationError</fault>
        [OperationContract]
        [FaultContract(typeof(ConfigurationError))]
        string GetCurrentConfiguration();
    }

    /// <summary>
    /// Represents the contract that the Picasdk orchestrator expects call us back on.
    /// </summary>
    [CLSCompliant(false)]
    public interface IStackControlCallback
    {
        /// <summary>
        /// Informs this client that the Picasdk Orchestrator is shutting down.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void ServiceShutdown();

        /// <summary>
        /// Informs the client that the ICA stack's state changed
        /// </summary>
        /// <param name="state">The new stack state</param>
        // The three notifications are one-way (as in the client's copy, 043): Mono does not hand a
        // callback's reply back to the waiting service thread, so a two-way notification fails.
        [OperationContract(IsOneWay=true)]
        void NotifyNewState(IcaStackStateEnum state);

        /// <summary>
        /// Informs the client that the user (or dis-user) was logged in.
        /// </summary>
        /// <param name="user">A user object or null</param>
        [OperationContract(IsOneWay=true)]
        void NotifyUserChanged(User user);

        /// <summary>
        /// Informs the client that an error has occurred in the ICA stack.
        /// </summary>
        /// <param name="errorReason">A reason code containing the error</param>
        [OperationContract(IsOneWay=true)]
        void NotifyError(StackControlError errorReason);

        /// <summary>
        /// Provides a client with ClientData and Ticket data that information pertaining to the session launch reference.
        /// </summary>
        /// <param name="clientData">Class containing information about the ICA client</param>
        /// <param name="ticket">Associated ticket, if present</param>
        /// <param name="launchRef">ID of the session launch reference</param>
        [OperationContract(ProtectionLevel=ProtectionLevel.EncryptAndSign)]
        PrelogonResult PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef);

        /// <summary>
        /// Present to the client the opportunity to get the licensing type for the user session. 
        /// </summary>
        /// <param name="user">A user object</param>
        /// <param name="clientHardwareId">Client hardware ID</param>
        /// <returns>LicensingResult</returns>
        [OperationContract]
        LicensingResult GetLicense(User user, uint clientHardwareId);

        /// <summary>
        /// Webstation process asks ObrotroUserExperienceService.exe for the user's ICA policy.
        /// </summary>
        /// <param name="policyArgs">Parameters that describe the client, user, and specific session</param>
        /// <returns>Array of configuration values</returns>
        [OperationContract]
        IcaConfig GetIcaPolicyConfig(PolicyArguments policyArgs);
    }
}
