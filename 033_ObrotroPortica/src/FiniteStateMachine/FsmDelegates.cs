/*
 * Declares the callback signatures for entering a state, leaving a state and running a transition.
 */
namespace Obrotro.Portica.FiniteStateMachine
{
    delegate void StateEntryHandler(object sender, FsmState previousState);

    delegate void StateLeaveHandler(object sender, FsmState nextState);

    delegate void StateTransitionHandler(object sender, FsmTransitionArg e);
}
