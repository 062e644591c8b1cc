using System;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Module that provides support for worker-to-stack communication
    /// </summary>
    public interface ISessionIdentityReceiver : IDisposable
    {
        /// <summary>
        /// Starts the pipe used for worker-to-stack communication.
        /// </summary>
        void StartPipeListening();

        /// <summary>
        /// Stops the pipe started by StartPipeListening.
        /// </summary>
        void StopPipeListening();
    }
}
