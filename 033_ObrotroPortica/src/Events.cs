/*
 * Holds a single process-wide set of named FsmEvent objects, the events the session state machines
 * are driven with. They are created once, when Events.Instance is initialized. Because the
 * constructor is private, no other instance can exist, so all code that takes an event from
 * Events.Instance gets the same object as any other caller.
 */
using Obrotro.Portica.FiniteStateMachine;

namespace Obrotro.Portica
{
    /// <summary>
    /// The events that drive the session state machines, one object per event for the whole process.
    /// </summary>
    internal sealed class Events
    {
        /// <summary>
        /// Static initialization runs the constructor, and with it every field initializer below,
        /// before Instance can be read by any caller.
        /// </summary>
        public static readonly Events Instance = new Events();

        private Events()
        {
        }

        /// <summary>
        /// Each event is given a text identical to its field name; the fields are readonly, so the
        /// set cannot be replaced after construction.
        /// </summary>
        public readonly FsmEvent Logon = new FsmEvent("Logon");
        public readonly FsmEvent Logoff = new FsmEvent("Logoff");
        public readonly FsmEvent Lock = new FsmEvent("Lock");
        public readonly FsmEvent Unlock = new FsmEvent("Unlock");
        public readonly FsmEvent PowerDown = new FsmEvent("PowerDown");
        public readonly FsmEvent ServiceStop = new FsmEvent("ServiceStop");
        public readonly FsmEvent SwitchRdp = new FsmEvent("SwitchRdp");
        public readonly FsmEvent SwitchIca = new FsmEvent("SwitchIca");
        public readonly FsmEvent SwitchConsole = new FsmEvent("SwitchConsole");
        public readonly FsmEvent CtrlAltDel = new FsmEvent("CtrlAltDel");
        public readonly FsmEvent LogoffUserCmd = new FsmEvent("LogoffUserCmd");
        public readonly FsmEvent DisconnectUserCmd = new FsmEvent("DisconnectUserCmd");
        public readonly FsmEvent VistaSwitchComplete = new FsmEvent("VistaSwitchComplete");
        public readonly FsmEvent VistaPreLogon = new FsmEvent("VistaPreLogon");
        public readonly FsmEvent UpdateWdSessionId = new FsmEvent("UpdateWdSessionId");
        public readonly FsmEvent IcaConnect = new FsmEvent("IcaConnect");
        public readonly FsmEvent IcaDisconnect = new FsmEvent("IcaDisconnect");
        public readonly FsmEvent IcaCancel = new FsmEvent("IcaCancel");
        public readonly FsmEvent IcaShellFailure = new FsmEvent("IcaShellFailure");
        public readonly FsmEvent RdpDisconnect = new FsmEvent("RdpDisconnect");
        public readonly FsmEvent RdpWinlogonTerminated = new FsmEvent("RdpWinlogonTerminated");
        public readonly FsmEvent LastChanceSwitchRdp = new FsmEvent("LastChanceSwitchRdp");
        /// <summary>
        /// WinstationConnect is the last of the twenty-three events built with the instance.
        /// </summary>
        public readonly FsmEvent WinstationConnect = new FsmEvent("WinstationConnect");
    }
}
