extern alias portica;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Configuration;
using portica::Obrotro.Portica.FiniteStateMachine;
using portica::Obrotro.Portica.Sdk;
using Xunit;

namespace Tests.Portica
{
    /// <summary>
    /// A session's state machine as SessionManager builds it here (XpMainFsm: Mono reports a
    /// Unix OS version), driven by the events SessionManager sends, with BizLogic doing each
    /// transition's work. No GINA runs on this machine: building the machine waits out the GINA
    /// state query (30 s) and starts logged out; the switch to RDP waits out its GINA notice too.
    /// </summary>
    public class SessionFsmTests
    {
        private static string Send(XpMainFsm fsm, FsmEvent evt, FsmTransitionArg arg = null)
        {
            fsm.Fsm.ProcessEvent(fsm, evt, arg);
            return fsm.Fsm.GetCurrentStateName();
        }

        [Fact]
        public void RdpLogonDisconnectReconnectAndLogoff()
        {
            Assert.True(Single<ConfigurationManager>.instance.Initialize());
            XpMainFsm fsm = new XpMainFsm(true);
            fsm.BuildFsm(42);
            Assert.Equal("ConLoggedOut", fsm.Fsm.GetCurrentStateName());

            Assert.Equal("RdpLOSwitchTrans", Send(fsm, Events.Instance.SwitchRdp, new FsmTransitionArg()));
            FsmLogonArg logon = new FsmLogonArg { Username = "bob", Domain = "LAB", SessionId = 42, bUserInRdpAdminGroup = true };
            Assert.Equal("RdpLoggedIn", Send(fsm, Events.Instance.Logon, logon));
            Assert.True(logon.TransitionResult);
            // BizLogic records who logged on in the configuration, for a restarted service.
            string user = null;
            Assert.Equal(Status.Success, Single<ConfigurationManager>.instance.GetStringValue(ConfigSession.Username, ref user));
            Assert.Equal("bob", user);

            // The disconnect leaves the user logged on with the RDP stack idle: the SDK reports Disconnected.
            Assert.Equal("RdpDisc", Send(fsm, Events.Instance.RdpDisconnect, new FsmTransitionArg()));
            Assert.Equal(IcaStackStateEnum.Disconnected, Single<SdkServer>.instance.RdpStateManager.State);

            Assert.Equal("RdpLoggedIn", Send(fsm, Events.Instance.WinstationConnect, new FsmTransitionArg()));
            Assert.Equal("RdpLoggedOut", Send(fsm, Events.Instance.Logoff, new FsmLogoffArg()));
            fsm.Shutdown();
        }
    }
}
