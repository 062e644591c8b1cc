extern alias portica;
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Win32;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.WorkstationAgent;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Sdk;
using Xunit;

namespace Tests.PorticaSdk
{
    /// <summary>
    /// PicaSvc's Portica SDK as the agent uses it: the agent's ICA stack controller connects to it over
    /// net.tcp on localhost and drives the ICA listener; PicaSvc's callbacks reach the agent's stack manager.
    /// </summary>
    [Collection(PicaSvcInProcess.Collection)]
    public class PorticaSdkTests
    {
        [Fact]
        public void AgentStackControllerDrivesPicaSvcThroughTheSdk()
        {
            using (AgentIcaStack agent = AgentIcaStack.Create())
            {
                // On connecting, the agent sets its policy mode and takes PicaSvc's state: not listening yet.
                Assert.Equal("StackStateChanged ICA NotListening", agent.WaitForCall("StackStateChanged"));

                string defaults = agent.Call("GetDefaultConfiguration");
                Assert.Contains("<Port>2598</Port>", defaults);
                Assert.Contains("CgpConfig", agent.Call("GetConfigSchema"));
                agent.SetConfiguration(defaults.Replace("<Port>2598</Port>", "<Port>2599</Port>"));
                Assert.Contains("<Port>2599</Port>", agent.Call("GetCurrentConfiguration"));
                agent.Call("RestoreDefaultIcaConfig");
                Assert.Contains("<Port>2598</Port>", agent.Call("GetCurrentConfiguration"));
                Assert.Equal(PolicyConfigModeEnum.SetItUpfront, Single<SdkServer>.instance.PolicyConfigMode);
                agent.Call("SetPolicyConfigMode");
                Assert.Equal(PolicyConfigModeEnum.QueryWhenUserLogsOn, Single<SdkServer>.instance.PolicyConfigMode);

                // Prepare: PicaSvc's listener opens the policy's ICA port and its new state reaches the agent.
                Assert.Contains(":" + PicaSvcInProcess.IcaPort, agent.Prepare());
                Assert.Equal("SessionStateChanged ICA PreparingNewSession", agent.WaitForCall("SessionStateChanged"));
                Assert.Equal("StackStateChanged ICA Listening", agent.WaitForCall("StackStateChanged"));
                Assert.True(PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort));
                agent.CancelPrepare();
                Assert.Equal("StackStateChanged ICA NotListening", agent.WaitForCall("StackStateChanged"));
                Assert.True(PicaSvcInProcess.WaitFor(() => !PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 10));

                // A message goes to the running ICA session (as an ICA session records itself in the hot cache).
                Single<HotCache>.instance.SetIsIcaSessionRunning(true, 1);
                Assert.Null(agent.SendMessage("Notice", "Maintenance at six"));
                Single<HotCache>.instance.SetIsIcaSessionRunning(false, 0);
                // The stack is torn down and built again; PicaSvc goes on serving.
                agent.Call("ResetIcaStack");
                Assert.Contains("<Port>2598</Port>", agent.Call("GetCurrentConfiguration"));
            }
        }

        [Fact]
        public void IcaPrepareSessionFromTheControllerOpensPicaSvcsListener()
        {
            using (var agent = new Tests.Controller.AgentWithController())
            {
                agent.WaitForRegistration();
                Assert.True(PicaSvcInProcess.WaitFor(() => !PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 30));
                string ticket;
                PrepareReply reply = agent.Controller.PrepareSession("ICA", out ticket);
                Assert.Equal(PrepareResult.Success, reply.Result);
                Assert.Contains(reply.Addresses, address => address.Ports.Contains(PicaSvcInProcess.IcaPort));
                Assert.True(PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort));
            }
            // No client comes: PicaSvc stops listening, as at the end of its listen timeout.
            Single<StackManager>.instance.Stop();
            PicaSvcInProcess.WaitFor(() => !PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 30);
        }

        [Fact]
        public void HdxConnectDrivesTheListenerInHdxDemoMode()
        {
            const string AgentKey = @"Software\Obrotro\VirtualDesktopAgent";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                // The VDA environment stand-in reports the non-brokered HdxDemo mode.
                key.SetValue("VdaEnvironmentDll", Path.Combine(Path.GetDirectoryName(typeof(AgentService).Assembly.Location), "libvdaenvironment.so"));
                key.CreateSubKey("State").Close();
            }
            AgentProcess agent = AgentProcess.Start();
            IHDXConnect hdx = new ChannelFactory<IHDXConnect>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://localhost:8087/Obrotro/WorkstationAgent/HDXConnect")).CreateChannel();
            try
            {
                // HDX connections are enabled as installed: the agent has PicaSvc listen on its own.
                Assert.True(hdx.IsListening());
                Assert.True(PicaSvcInProcess.WaitFor(() => PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 60));
                Assert.True(hdx.StopListening());
                Assert.False(hdx.IsListening());
                Assert.True(PicaSvcInProcess.WaitFor(() => !PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 30));
                Assert.True(hdx.StartListening());
                Assert.True(hdx.IsListening());
                Assert.True(PicaSvcInProcess.WaitFor(() => PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 60));
            }
            finally
            {
                hdx.StopListening();
                PicaSvcInProcess.WaitFor(() => !PicaSvcInProcess.IsListening(PicaSvcInProcess.IcaPort), 30);
                agent.Stop();
                Registry.LocalMachine.DeleteSubKeyTree(AgentKey);
            }
        }
    }
}
