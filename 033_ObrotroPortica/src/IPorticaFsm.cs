/*
 * Contract for a per-session state machine: build it for a session id, read its Fsm and its init
 * result, then shut it down.
 */
using Obrotro.Portica.FiniteStateMachine;

namespace Obrotro.Portica
{
    interface IPorticaFsm
    {
        void BuildFsm(uint sessionId);
        bool Initialized { get; }
        Fsm Fsm { get; }
        bool Shutdown();
    }
}
