/*
 * Subclasses of the transition argument carry event-specific data, such as logon identity, logoff
 * sequence, power-down or disconnect reasons, cancel options, connection details and a caller
 * session id, from the code raising an event to the transition handlers. FsmState.ProcessEvent
 * resets their event and result fields but leaves these extra fields as the caller set them.
 */
using System.Collections.Generic;

namespace Obrotro.Portica
{
    internal class FsmLogonArg : FiniteStateMachine.FsmTransitionArg
    {
        public string Username;
        public string Domain;
        public uint SessionId;
        public uint SequenceId;
        public bool bHasActiveSession;
        public bool bUserInRdpAdminGroup;

        public FsmLogonArg() {}
        /// <summary>
        /// Copies every logon field. The base constructor copies the event and resets
        /// TransitionResult to false.
        /// </summary>
        public FsmLogonArg(FsmLogonArg arg) :
            base(arg)
        {
            Username = arg.Username;
            Domain = arg.Domain;
            SessionId = arg.SessionId;
            SequenceId = arg.SequenceId;
            bHasActiveSession = arg.bHasActiveSession;
            bUserInRdpAdminGroup = arg.bUserInRdpAdminGroup;
        }
    }

    internal class FsmLogoffArg : FiniteStateMachine.FsmTransitionArg
    {
        public uint SequenceId;
    }

    internal class FsmPowerdownArg : FiniteStateMachine.FsmTransitionArg
    {
        public ICA.EXTENDED_TERMINATE_REASONS Reason;
    }

    internal class FsmIcaDiscArg : FiniteStateMachine.FsmTransitionArg
    {
        public ICA.BROKENCLASS Reason;
    }

    internal class FsmIcaCancelArg : FiniteStateMachine.FsmTransitionArg
    {
        public bool LockWorkstation;
        public bool ProcessAcr;
    }

    internal class FsmIcaConnectArg : FiniteStateMachine.FsmTransitionArg
    {
        public ICA.IcaConnection Connection;
        public ICA.IcaClientStack Stack;
        public System.Net.IPAddress RemoteIPAddr;
        public bool bInitResult;
    }

    internal class FsmSwitchProtocolArg : FiniteStateMachine.FsmTransitionArg
    {
        public uint CallerSessionId;
    }
}
