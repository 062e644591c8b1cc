using Obrotro.Euem.Sems.ComLibrary;


namespace Obrotro.Euem.Sems.Library
{
    /// <summary> ISessionManager implements session manager related calls. </summary>
    public interface ISessionManager : ISemsService
    {
        /// <summary> Disconnects the specified session.</summary>
        /// <param name="sessionId"> The session identifier.</param>
        void DisconnectSession(uint sessionId);

       /// <summary> Terminates the specified session.</summary>
        /// <param name="sessionId"> The session identifier.</param>
       void TerminateSession(uint sessionId);

        /// <summary> Resolves a session id to a Win Station name.</summary>
        /// <param name="sessionId"> The session identifier.</param>
        string GetWinstationNameForSession(uint sessionId);

    }
}
