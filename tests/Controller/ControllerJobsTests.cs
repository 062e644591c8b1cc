/*
 * Runs each of the controller's jobs against a real agent built by AgentWithController and checks
 * the effect on both sides. Each test registers first, then drives the controller and reads the
 * agent's cache, its State key, the recorded stack calls or the controller's output. Tests that
 * launch a session call StackListens before PrepareSession. Sharing one collection keeps these
 * tests from running in parallel, since they also share the agent's registry key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.StackManager;
using Xunit;

namespace Tests.Controller
{
    /// <summary>
    /// The controller's jobs on the agent, through the agent's services and the controller
    /// stand-in. The agent's ports are the configured ones, hence the "Agent" collection.
    /// </summary>
    [Collection("Agent")]
    public class ControllerJobsTests
    {
        [Fact]
        public void RegistersAgainAfterARejectedHeartbeatAndDeregistersAtStop()
        {
            using (var agent = new AgentWithController())
            {
                // Registration and the desktop id in the cache come first, so the controller knows
                // the worker before it is made to forget it.
                string workerId = agent.WaitForRegistration();
                Assert.Equal(workerId, agent.WaitForData("Workstation.StateValues.DesktopId"));
                // Kept to show further down that the heartbeat after re-registration is a
                // different line.
                string ping = agent.Output.WaitFor("<- Ping");

                // The controller forgets the worker: the next heartbeat is rejected, the worker
                // registers again.
                agent.Controller.Deregister(new Obrotro.Fenvavel.Protocol.Controller.DeregisterRequest { WorkerId = workerId });
                Assert.EndsWith("rejected, not registered", agent.Output.WaitFor("<- Ping"));
                Assert.Contains("reason Failover", agent.Output.WaitFor("<- Register:"));
                Assert.NotEqual(ping, agent.Output.WaitFor("<- Ping"));

                // The explicit Stop sends the deregistration while the controller is still open;
                // Dispose then does not stop the agent again.
                agent.Stop();
                Assert.Contains("reason Shutdown", agent.Output.WaitFor("<- Deregister:"));
            }
        }

        [Fact]
        public void SetStoresTheWorkerSettingsAndPassesTheProtocolSettingsToTheStack()
        {
            using (var agent = new AgentWithController())
            {
                agent.WaitForRegistration();
                // This Set succeeds; the same call with true fails at the end of the test.
                Assert.Equal(SetResult.Success, agent.Controller.Set(false));

                Assert.Equal(false, agent.WaitForData("Workstation.StateValues.HasValidLicense"));
                Assert.Equal("STD", agent.WaitForData("Workstation.StateValues.ProductEdition"));
                Assert.Equal("5a0f7f2c-7d34-4e0e-9d0a-6c0d0e1f2a3b", agent.WaitForData("Workstation.StateValues.DesktopTypeUUID"));
                // The cache keeps the flag as a bool, while the State key holds it as the integer
                // 0.
                Assert.Equal(0, agent.WaitForStateValue("HasValidLicense"));
                Assert.Equal("Stand-in desktops", agent.WaitForStateValue("DesktopGroupName"));

                // The ICA settings go to the ICA stack (PicaSvc), which is not running here.
                Assert.Equal(SetResult.Failure, agent.Controller.Set(true));
            }
        }

        [Fact]
        public void ValidateAllowsTheIssuedTicketOnceAndDeniesAnother()
        {
            using (var agent = new AgentWithController())
            {
                agent.WaitForRegistration();
                // The stack has to be listening before a session can be prepared on it.
                agent.StackListens();
                string ticket;
                PrepareReply prepared = agent.Controller.PrepareSession(TestProtocolStack.Name, out ticket);
                Assert.Equal(PrepareResult.Success, prepared.Result);
                Assert.Equal(1494, prepared.Addresses.Single().Ports.Single());
                // The stack is asked to prepare with the very ticket the controller issued.
                Assert.Equal("PrepareForConnection " + ticket, agent.WaitForStackCall("PrepareForConnection"));

                IStackManager manager = AgentWithController.StackManager();
                // Each call presents a logon ticket for session "1" under the stack's token, and
                // only ValidateResult is compared.
                Func<string, string> validate = presented => manager.ValidateConnection(agent.StackToken, new ProtocolSession { Id = "1" }, null,
                    new ClientDetails { Ticket = presented, TicketType = "Logon", ClientName = "client", ClientAddress = "192.0.2.9" }).ValidateResult;
                // The wrong ticket is tried first so it cannot use up the issued one; the issued
                // ticket is then allowed once and denied when reused.
                Assert.Equal("Deny", validate("another"));
                Assert.Equal("Allow", validate(ticket));
                Assert.Equal("Deny", validate(ticket));
                // Validation writes the client name from ClientDetails to the State key.
                Assert.Equal("client", agent.WaitForStateValue("ClientName"));
            }
        }

        [Fact]
        public void GetAnswersTheAskedPropertiesAndNotifiesTheSinkOfChanges()
        {
            using (var agent = new AgentWithController())
            {
                string workerId = agent.WaitForRegistration();
                GetReply reply = agent.Controller.Get(new List<string> { "Workstation.StateValues.DesktopId", "Workstation.StateValues.ProductEdition" });
                // Only the desktop id answers, since the edition has no value until Set supplies
                // it.
                Assert.Equal(new KeyValuePair<string, string>("Workstation.StateValues.DesktopId", workerId), reply.Properties.Single());

                // The edition arrives with Set: the sink hears of it.
                agent.Controller.Set(false);
                // Waits for the notification header, then for its edition line, which is indented
                // by three spaces.
                agent.Output.WaitFor("<- Notify: query query1");
                Assert.Equal("   Workstation.StateValues.ProductEdition = STD", agent.Output.WaitFor("   Workstation.StateValues.ProductEdition"));
            }
        }

        [Fact]
        public void AppComServesTheApplicationsOfTheLaunch()
        {
            using (var agent = new AgentWithController())
            {
                agent.WaitForRegistration();
                // Before any launch the controller has handed the agent no ticket services.
                Assert.Equal("Deny", agent.AppCom.GetAppLaunchInfo("editor"));

                agent.StackListens();
                string ticket;
                agent.Controller.PrepareSession(TestProtocolStack.Name, out ticket);
                // After the launch, the published editor is allowed together with its executable,
                // and an unknown name is denied.
                Assert.Equal("Allow /usr/bin/editor", agent.AppCom.GetAppLaunchInfo("editor"));
                Assert.Equal("Deny", agent.AppCom.GetAppLaunchInfo("unpublished"));
                Assert.Equal(new[] { "clienteditor" }, agent.AppCom.EnumerateRSApps());

                agent.AppCom.NotifyAppState("editor", Obrotro.Fenvavel.Protocol.Controller.AppState.Creation);
                // One Creation notice counts one instance of the application in session 0.
                Assert.Equal(1, agent.WaitForData("Session.0.Applications.editor.Instances"));
            }
        }

        [Fact]
        public void SessionCommandsReachTheActiveProtocolStack()
        {
            using (var agent = new AgentWithController())
            {
                agent.WaitForRegistration();
                agent.StackListens();
                string ticket;
                agent.Controller.PrepareSession(TestProtocolStack.Name, out ticket);
                // The stack reports its session 1 as active, and the agent returns its own session
                // key, which the rest of the test uses.
                string session = AgentWithController.StackManager().SessionStateChanged(agent.StackToken, "1", "Active");
                Assert.Equal("Active", agent.WaitForData("Session." + session + ".State"));

                Assert.Empty(agent.Controller.ManageSessions("message", new List<string> { session }, "hello").Failed);
                // The message arrives with the title "Controller" and the style "Information"
                // added to the given text.
                Assert.Equal("SendMessage " + session + " Controller hello Information", agent.WaitForStackCall("SendMessage"));
                // An empty session list still reaches the active session, as the recorded
                // Disconnect shows.
                Assert.Empty(agent.Controller.ManageSessions("disconnect", new List<string>(), null).Failed);
                Assert.Equal("Disconnect " + session, agent.WaitForStackCall("Disconnect"));
                Assert.Empty(agent.Controller.ManageSessions("logoff", new List<string> { session }, null).Failed);
                Assert.Equal("LogOff " + session, agent.WaitForStackCall("LogOff"));

                // A session the stack controller does not know fails.
                Assert.Equal(new[] { "9" }, agent.Controller.ManageSessions("logoff", new List<string> { "9" }, null).Failed);
            }
        }
    }
}
