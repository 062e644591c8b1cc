/*
 * Starts the agent with the RDP plug-in in its own application domain and exercises it through the
 * agent's WCF endpoints, while the test hosts the services the plug-in and the agent call.
 * RdpAgent, the class fixture, seeds the registry and opens RdpSdkStandIn, TicketingStandIn and
 * RegistrarStandIn. It then writes a copy of the agent's configuration with the plug-in's SDK
 * endpoint re-pointed, starts AgentRunner in the new domain, and waits for the plug-in to connect
 * and report NotListening. AgentRunner reads agent internals by reflection, and RdpSdkStandIn
 * keeps static fields, so its counters and queues accumulate across every test in the class.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.WorkstationAgent;
using Obrotro.Portica.Sdk;
using Xunit;
using Tests.Agent;

namespace Tests.Rdp
{
    using Controller = Obrotro.Fenvavel.Protocol.Controller;

    /// <summary>
    /// The RDP plug-in (042) as the agent loads it: the agent runs in its own application domain with its
    /// configuration file plus the plug-in's "NetPipeRDPPicaSvc" client endpoint, which points at a stand-in of
    /// PicaSvc's RDP SDK in this test; the controller's ticketing and registrar are stand-ins here as well.
    /// </summary>
    [Collection("Agent")]
    public class RdpPlugInTests : IClassFixture<RdpPlugInTests.RdpAgent>
    {
        private readonly RdpAgent m_agent;

        public RdpPlugInTests(RdpAgent agent)
        {
            m_agent = agent;
        }

        [Fact]
        public void AgentLoadsThePlugInWhichRegistersItsStack()
        {
            // The plug-in reported the state of its stack with the token the agent gave it.
            Assert.Equal("NotListening", m_agent.Runner.WaitForStackState("RDP", "NotListening"));
        }

        [Fact]
        public void PrepareSessionWithRdpReturnsTheRdpAddressesAndPort()
        {
            PrepareReply reply = m_agent.PrepareSession();

            Assert.Equal(PrepareResult.Success, reply.Result);
            // Listening holds every SetListening argument since the fixture started, so this
            // checks only that the plug-in asked to listen at some point.
            Assert.True(RdpSdkStandIn.Listening.Contains(true));
            // An empty host name resolves the local machine; the reply must list all of its
            // addresses in the same order.
            string[] expected = Dns.GetHostEntry(string.Empty).AddressList.Select(a => a.ToString()).ToArray();
            Assert.Equal(expected, reply.Addresses.Select(a => a.AddressValue).ToArray());
            // Every address carries exactly one port, the RDP-Tcp PortNumber written by the
            // fixture.
            Assert.All(reply.Addresses, a => Assert.Equal(new[] { RdpAgent.RdpPort }, a.Ports));

            // With remote desktop connections denied, the stack does not listen and the launch is refused.
            m_agent.Runner.SetDenyConnections(1);
            try
            {
                Assert.Equal(PrepareResult.TemporaryProblem, m_agent.PrepareSession().Result);
            }
            finally
            {
                // Restored in finally because the fixture is shared, and later tests expect
                // connections to be allowed.
                m_agent.Runner.SetDenyConnections(0);
            }
        }

        [Fact]
        public void SessionStateChangesLandInTheStateCache()
        {
            string session = m_agent.ActivateSession();

            // WaitForData polls the agent's state cache for up to about 30 s and returns the last
            // value read, so a mismatch reports what was actually found.
            Assert.Equal("RDP", m_agent.Runner.WaitForData("Workstation.StateValues.Protocol", "RDP"));
            Assert.Equal("Active", m_agent.Runner.WaitForData("Session." + session + ".State", "Active"));
            // The client of the session comes from the session API.
            Assert.Equal("127.0.0.1", m_agent.Runner.WaitForData("Session." + session + ".Client.Address", "127.0.0.1"));
            Assert.Equal(Dns.GetHostName(), m_agent.Runner.WaitForData("Session." + session + ".Client.Name", Dns.GetHostName()));
        }

        [Fact]
        public void SessionCommandsReachTheRdpSession()
        {
            string session = m_agent.ActivateSession();
            var sessions = new SessionList { Sessions = new List<string> { session }, MaximumWaitTime = 30000 };
            // 8084 is the agent's session manager endpoint; the session list names the single
            // session activated above.
            var factory = new ChannelFactory<ISessionManager>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8084/Obrotro/WorkstationAgent/ISessionManager");
            ISessionManager manager = factory.CreateChannel();
            try
            {
                Assert.Empty(manager.SendMessage(sessions, new Message { Title = "Notice", Text = "Hello", Style = MessageStyle.Information }).Failed);

                // Disconnects and Logoffs are static and grow over the whole class, so each is
                // read before the command and then checked to have risen by exactly one.
                int disconnects = RdpSdkStandIn.Disconnects;
                Assert.Empty(manager.Disconnect(sessions).Failed);
                Assert.Equal(disconnects + 1, RdpSdkStandIn.Disconnects);

                int logoffs = RdpSdkStandIn.Logoffs;
                Assert.Empty(manager.LogOff(sessions).Failed);
                Assert.Equal(logoffs + 1, RdpSdkStandIn.Logoffs);
            }
            finally
            {
                // Abort tears down the factory and its channel without a close exchange, including
                // after a faulted call.
                factory.Abort();
            }
        }

        [Fact]
        public void PrelogonTicketIsAllowedOrDeniedByTheController()
        {
            // Each presentation follows a fresh PrepareSession, whose request names
            // TicketingAddress as the ticket service.
            m_agent.PrepareSession();
            m_agent.Ticketing.Result = Controller.ValidateResult.Allow;
            string[] allowed = m_agent.Runner.PresentPrelogonData("ticket-1");
            Controller.ValidateRequest request = m_agent.Ticketing.Requests.Last();

            // Domain and user are the fixed credentials that TicketingStandIn returns with every
            // reply.
            Assert.Equal(new[] { "ValidAuthNTicket", "DOMAIN", "user1" }, allowed);
            Assert.Equal("ticket-1", request.Ticket.Data);
            Assert.Equal("client-1", request.ClaimedSessionInformation.ClientName);

            m_agent.PrepareSession();
            m_agent.Ticketing.Result = Controller.ValidateResult.Deny;
            // Counting before the second presentation shows that the denied ticket was also sent
            // to the ticketing service, not answered without it.
            int asked = m_agent.Ticketing.Requests.Count;
            string[] denied = m_agent.Runner.PresentPrelogonData("ticket-2");

            Assert.Equal("InvalidAuthNTicket", denied[0]);
            Assert.Equal(asked + 1, m_agent.Ticketing.Requests.Count);
        }

        /// <summary>
        /// The agent with the plug-in loaded, its registry settings, and the stand-ins it talks to.
        /// </summary>
        public sealed class RdpAgent : IDisposable
        {
            /// <summary>
            /// Written as the PortNumber of WinStations\RDP-Tcp, and expected as the only port of
            /// every prepared address.
            /// </summary>
            public const int RdpPort = 3390;
            private const string AgentKey = @"Software\Obrotro\VirtualDesktopAgent";
            private const string TerminalServerKey = @"System\CurrentControlSet\Control\Terminal Server";
            /// <summary>
            /// The plug-in's NetPipeRDPPicaSvc endpoint is pointed at this address in the generated
            /// RdpAgent.config.
            /// </summary>
            private const string SdkAddress = "net.tcp://localhost:8195/Obrotro/PicaSvcRdpSdk";
            private const string TicketingAddress = "http://localhost:8196/Obrotro/FenvavelController/ITicketing";

            /// <summary>
            /// Every host opened by Open; all are aborted in Dispose.
            /// </summary>
            private readonly List<ServiceHost> m_hosts = new List<ServiceHost>();
            private readonly AppDomain m_domain;
            public readonly TicketingStandIn Ticketing = new TicketingStandIn();
            public readonly AgentRunner Runner;

            public RdpAgent()
            {
                using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(AgentKey))
                {
                    // Dispose deletes the whole key tree, so the fixture refuses to start over an
                    // existing key instead of overwriting it.
                    Assert.True(existing == null, AgentKey + " is in use");
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
                {
                    key.SetValue("ListOfDDCs", "localhost");
                    key.SetValue("ListOfSIDs", "S-1-5-32-544");
                    // Port 8194 matches the address RegistrarStandIn is hosted on below.
                    key.SetValue("ControllerRegistrarPort", 8194);
                    key.SetValue("StartUpRetryDelaySec", 1);
                    key.SetValue("MaxStartUpRetryDelayDeltaSec", 1);
                    key.SetValue("MaxRegistrationRetryPeriodSec", 1);
                    key.CreateSubKey("State").SetValue("DesktopId", "desktop-1");
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TerminalServerKey))
                {
                    key.SetValue("fDenyTSConnections", 0);
                    // fDenyTSConnections starts at 0, so the plug-in's stack may listen until a
                    // test sets it to 1.
                    key.CreateSubKey(@"WinStations\RDP-Tcp").SetValue("PortNumber", RdpPort);
                }
                // This machine's one session counts as a remote desktop session (the session API stand-in).
                Environment.SetEnvironmentVariable("WTS_WINSTATION", "RDP-Tcp#0");

                // Passing the type lets the host create one RdpSdkStandIn per session, as its
                // PerSession behaviour asks. The state the tests read is therefore static.
                Open(typeof(RdpSdkStandIn), typeof(IStackControl), new NetTcpBinding(SecurityMode.None), SdkAddress);
                Open(Ticketing, typeof(Controller.ITicketing), new BasicHttpBinding(), TicketingAddress);
                Open(new RegistrarStandIn(), typeof(Controller.IRegistrar), new BasicHttpBinding(), "http://localhost:8194/Obrotro/FenvavelController/IRegistrar");

                string agent = typeof(AgentService).Assembly.Location;
                string config = Path.Combine(Path.GetDirectoryName(agent), "RdpAgent.config");
                // The agent's own configuration file is only read; a copy with the endpoint added
                // or re-pointed is saved as RdpAgent.config beside it.
                XDocument document = XDocument.Load(agent + ".config");
                XElement client = document.Root.Element("system.serviceModel").Element("client");
                XElement sdk = client.Elements("endpoint").FirstOrDefault(e => (string)e.Attribute("name") == "NetPipeRDPPicaSvc");
                // When the agent's configuration has no such endpoint, one is added with
                // netTcpBinding, the "LocalTcp" binding configuration and the IStackControl
                // contract.
                if (sdk == null)
                {
                    client.Add(sdk = new XElement("endpoint", new XAttribute("name", "NetPipeRDPPicaSvc"), new XAttribute("binding", "netTcpBinding"),
                        new XAttribute("bindingConfiguration", "LocalTcp"), new XAttribute("contract", "Obrotro.Portica.Sdk.IStackControl")));
                }
                sdk.SetAttributeValue("address", SdkAddress);
                document.Save(config);
                var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(agent), ConfigurationFile = config };
                // The domain uses the copied configuration, so the plug-in's client endpoint
                // resolves to SdkAddress.
                m_domain = AppDomain.CreateDomain("RdpAgent", null, setup);
                Runner = (AgentRunner)m_domain.CreateInstanceAndUnwrap(typeof(AgentRunner).Assembly.FullName, typeof(AgentRunner).FullName);
                Runner.Start();
                // Connected is set by the first GetCurrentStackState call, which is also where the
                // plug-in's callback channel is captured for Notify.
                Assert.True(RdpSdkStandIn.Connected.Wait(TimeSpan.FromSeconds(60)), "the plug-in did not connect to the RDP SDK");
                Runner.WaitForStackState("RDP", "NotListening");
            }

            private void Open(object service, Type contract, System.ServiceModel.Channels.Binding binding, string address)
            {
                // A Type gives a host that creates instances per its InstanceContextMode. An
                // object is hosted as a singleton, which WCF accepts only with
                // InstanceContextMode.Single, as TicketingStandIn and RegistrarStandIn declare.
                var host = service is Type ? new ServiceHost((Type)service) : new ServiceHost(service);
                host.AddServiceEndpoint(contract, binding, address);
                host.Open();
                m_hosts.Add(host);
            }

            /// <summary>The controller's PrepareSession for an RDP launch, through the agent's ILaunch.</summary>
            public PrepareReply PrepareSession()
            {
                // 8081 is the agent's ILaunch endpoint; each call uses a new factory that is
                // aborted afterwards.
                var factory = new ChannelFactory<ILaunch>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8081/Obrotro/WorkstationAgent/ILaunch");
                try
                {
                    // The ticket service reference points back at TicketingStandIn, so ticket
                    // validation for this launch reaches the test.
                    return factory.CreateChannel().PrepareSession(new PrepareRequest
                    {
                        LaunchToken = "launch-1",
                        BrokeringToken = "broker-1",
                        Protocol = "RDP",
                        TicketServices = new List<ServiceReference>
                        {
                            new ServiceReference { Endpoints = new List<EndpointReference> { new EndpointReference { Address = TicketingAddress, Contract = typeof(Controller.ITicketing).FullName } } },
                        },
                    });
                }
                finally
                {
                    factory.Abort();
                }
            }

            /// <summary>A prepared RDP session that the stack reports active; returns the agent's session id.</summary>
            public string ActivateSession()
            {
                Assert.Equal(PrepareResult.Success, PrepareSession().Result);
                // Reports Active through the plug-in's captured callback; the agent's session id
                // becomes readable only after that.
                RdpSdkStandIn.Notify(IcaStackStateEnum.Active);
                return Runner.WaitForSession();
            }

            public void Dispose()
            {
                // Stop is attempted first, but the hosts, the environment variable and both
                // registry trees are removed even if it throws.
                try
                {
                    Runner.Stop();
                }
                finally
                {
                    m_hosts.ForEach(host => host.Abort());
                    Environment.SetEnvironmentVariable("WTS_WINSTATION", null);
                    Registry.LocalMachine.DeleteSubKeyTree(AgentKey);
                    Registry.LocalMachine.DeleteSubKeyTree(TerminalServerKey);
                }
            }
        }

        /// <summary>Runs the agent as the service host does, inside the agent's application domain.</summary>
        public sealed class AgentRunner : MarshalByRefObject
        {
            private TestAgentService m_service;

            /// <summary>
            /// Runs in the agent's domain, where TestAgentService starts the agent as the service
            /// host would.
            /// </summary>
            public void Start()
            {
                m_service = new TestAgentService();
                m_service.Start();
            }

            private IWorkerStateCache Cache
            {
                // Read by reflection from AgentService's non-public workerStateCache field each
                // time, so it reflects the service's current cache.
                get { return (IWorkerStateCache)Field(typeof(AgentService), m_service, "workerStateCache"); }
            }

            private static object Field(Type type, object instance, string name)
            {
                // Looks up an instance non-public field declared on the given type; a null
                // instance yields null instead of a lookup.
                return instance == null ? null : type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance);
            }

            /// <summary>
            /// Polls up to 300 times, sleeping 100 ms after each read (about 30 s), and returns the
            /// last value read. The loop test runs after the sleep, so a match still costs one 100
            /// ms pause. A null expected value returns null without reading.
            /// </summary>
            private static string Wait(Func<string> read, string expected)
            {
                string value = null;
                for (int i = 0; i < 300 && value != expected; i++, Thread.Sleep(100))
                {
                    value = read();
                }
                return value;
            }

            public string WaitForData(string key, string expected)
            {
                // Takes the first value the cache returns for the key; Convert.ToString turns a
                // missing value into an empty string.
                return Wait(() => Convert.ToString(Cache.QueryData(key).Values.FirstOrDefault()), expected);
            }

            /// <summary>The state the stack named <paramref name="name"/> last reported to the stack manager.</summary>
            public string WaitForStackState(string name, string expected)
            {
                return Wait(() =>
                {
                    // StackController's non-public m_protocolStacks is treated as an IDictionary.
                    // Each member's name and state are read through the ProtocolStackName and
                    // ProtocolsStackState properties by reflection, using those names exactly as
                    // spelled.
                    object stacks = Field(typeof(StackController), Cache.StackController, "m_protocolStacks");
                    foreach (object member in stacks == null ? new object[0] : ((IDictionary)stacks).Values.Cast<object>().ToArray())
                    {
                        if (name == Convert.ToString(member.GetType().GetProperty("ProtocolStackName").GetValue(member, null)))
                        {
                            return Convert.ToString(member.GetType().GetProperty("ProtocolsStackState").GetValue(member, null));
                        }
                    }
                    // No stack with that name yet, or no dictionary at all, reads as null, so
                    // polling continues.
                    return null;
                }, expected);
            }

            /// <summary>fDenyTSConnections, written through the registry wrapper that the plug-in's open key uses.</summary>
            public void SetDenyConnections(int deny)
            {
                using (var registry = new Obrotro.Fenvavel.DorraZo.Win32Registry())
                using (Obrotro.Fenvavel.DorraZo.IRegistryKey key = registry.LocalMachine.OpenSubkey(@"System\CurrentControlSet\Control\Terminal Server", true))
                {
                    key.SetValue("fDenyTSConnections", deny);
                }
            }

            /// <summary>The id of the session the stack controller holds, once it is active.</summary>
            public string WaitForSession()
            {
                string session = null;
                // The session id is re-read from m_currentSessionId on every poll and used to
                // build the key "Session.<id>.State". The returned id is therefore the one from
                // the last poll. Wait's result is ignored, so on timeout that last id is still
                // returned.
                Wait(() => Convert.ToString(Cache.QueryData("Session." + (session = (string)Field(typeof(StackController), Cache.StackController, "m_currentSessionId")) + ".State").Values.FirstOrDefault()), "Active");
                return session;
            }

            /// <summary>
            /// PicaSvc's prelogon callback on the plug-in, made here because on Mono the reply of a duplex
            /// callback does not get back to the service that called it.
            /// </summary>
            public string[] PresentPrelogonData(string ticket)
            {
                // Single throws unless exactly one loaded assembly is named VdaRdpPlugin; the
                // plug-in instance comes from its static s_RdpPlugIn field.
                Type plugIn = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "VdaRdpPlugin").GetType("Obrotro.Fenvavel.RdpPlugIn.RdpPlugIn");
                var stack = (IStackControlCallback)plugIn.GetField("s_RdpPlugIn", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                PrelogonResult result = stack.PresentPrelogonData(
                    new ClientData { ClientName = "client-1" }, new Ticket { TicketPayload = ticket, TicketType = "LaunchTicket" }, "ref-1");
                // The ticket result is returned as its enum name, followed by the domain and user
                // the plug-in was given.
                return new[] { result.TicketResult.ToString(), result.DomainName, result.UserName };
            }

            /// <summary>
            /// Stops the agent; the plug-in's host is closed as the end of the service's process would
            /// close it (this domain stays loaded), so that a later agent in this process can host it again.
            /// </summary>
            public void Stop()
            {
                // The service is stopped before it is disposed, and the plug-in's host is aborted
                // last.
                m_service.StopService();
                m_service.Dispose();
                DisposeLoadedPlugIn();
            }
        }

        /// <summary>
        /// The agent leaves the plug-in's host (:8086) open when it stops, until its process ends: an agent
        /// started in this test process closes that host at stop, so that the next agent can load the plug-in.
        /// </summary>
        public static void DisposeLoadedPlugIn()
        {
            // Each step passes null along, so nothing happens when the plug-in assembly, its type,
            // or its static instance is absent. The lookup searches only the calling domain.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "VdaRdpPlugin");
            Type type = assembly == null ? null : assembly.GetType("Obrotro.Fenvavel.RdpPlugIn.RdpPlugIn");
            object plugIn = type == null ? null : type.GetField("s_RdpPlugIn", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The host sits in the instance field m_rdpProtocolService of the plug-in object held
            // in s_RdpPlugIn.
            var host = plugIn == null ? null : (ServiceHost)type.GetField("m_rdpProtocolService", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugIn);
            if (host != null)
            {
                host.Abort();
            }
        }

        /// <summary>
        /// PicaSvc's RDP SDK as the plug-in sees it: records the commands and hands the plug-in's callback to the test.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
        public sealed class RdpSdkStandIn : IStackControl
        {
            /// <summary>
            /// Static, and replaced by every GetCurrentStackState call, so Notify talks to the
            /// session that called it most recently.
            /// </summary>
            private static IStackControlCallback m_callback;
            public static readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
            /// <summary>
            /// Every SetListening argument is queued in arrival order, and the queue is never
            /// cleared.
            /// </summary>
            public static readonly ConcurrentQueue<bool> Listening = new ConcurrentQueue<bool>();
            public static int Disconnects;
            public static int Logoffs;

            /// <summary>The stack reports a new state to the plug-in (outside any call of the plug-in).</summary>
            public static void Notify(IcaStackStateEnum state)
            {
                // Runs the callback on a pool thread and blocks until it returns. If no plug-in
                // has called GetCurrentStackState yet, m_callback is null and Wait throws an
                // AggregateException.
                Task.Run(() => m_callback.NotifyNewState(state)).Wait();
            }

            public IcaStackStateEnum GetCurrentStackState()
            {
                m_callback = OperationContext.Current.GetCallbackChannel<IStackControlCallback>();
                Connected.Set();
                // Connected is set before the plug-in receives the Available state.
                return IcaStackStateEnum.Available;
            }

            public bool SetListening(bool isListening)
            {
                Listening.Enqueue(isListening);
                return true;
            }

            /// <summary>
            /// Counted with Interlocked because service calls can arrive on WCF threads other than
            /// the test's.
            /// </summary>
            public void DisconnectIcaUser() { Interlocked.Increment(ref Disconnects); }
            public void LogoffUser() { Interlocked.Increment(ref Logoffs); }
            public User GetCurrentUser() { return new User { Domain = "DOMAIN", UserName = "other" }; }
            public void SetIcaConfig(IcaConfig icaConfig) { }
            public void SendMessage(MessageDetails message) { }
            public void ResetIcaStack() { }
            public void RestoreDefaultIcaConfig() { }
            public void SetPolicyConfigMode(PolicyConfigModeEnum mode) { }
            public string GetIcaClientName() { return "client-1"; }
            public string GetConfigSchema() { return string.Empty; }
            public string GetDefaultConfiguration() { return string.Empty; }
            public string GetCurrentConfiguration() { return string.Empty; }
        }

        /// <summary>The controller's ticketing: answers with the result the test sets and records the requests.</summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        public sealed class TicketingStandIn : Controller.ITicketing
        {
            /// <summary>
            /// Set by the test before each presentation; until then it holds the enum's default
            /// value.
            /// </summary>
            public Controller.ValidateResult Result;
            /// <summary>
            /// Every Validate call appends its request here in arrival order;
            /// PrelogonTicketIsAllowedOrDeniedByTheController reads the last one.
            /// </summary>
            public readonly List<Controller.ValidateRequest> Requests = new List<Controller.ValidateRequest>();

            public Controller.ValidateReply Validate(Controller.ValidateRequest request)
            {
                Requests.Add(request);
                // Whatever the request, the reply carries the configured result, the same fixed
                // credentials and the request type "DesktopSession".
                return new Controller.ValidateReply
                {
                    ValidateResult = Result,
                    Credentials = new Controller.Credentials { Domain = "DOMAIN", Name = "user1", Password = "secret" },
                    RequestType = "DesktopSession",
                };
            }

            /// <summary>
            /// Only the synchronous Validate answers; the application and asynchronous forms throw
            /// NotSupportedException.
            /// </summary>
            public Controller.ValidateAppReply ValidateApp(Controller.ValidateAppRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginValidate(Controller.ValidateRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Controller.ValidateReply EndValidate(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginValidateApp(Controller.ValidateAppRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Controller.ValidateAppReply EndValidateApp(IAsyncResult result) { throw new NotSupportedException(); }
        }

        /// <summary>The controller's registrar: accepts the agent.</summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class RegistrarStandIn : Controller.IRegistrar
        {
            /// <summary>
            /// Register, Ping and Probe each accept, with a heartbeat period of 60000; Deregister
            /// does nothing, and the asynchronous forms throw NotSupportedException.
            /// </summary>
            public Controller.Reply Register(Controller.RegisterRequest request) { return new Controller.Reply { Result = true, HeartbeatPeriod = 60000 }; }
            public Controller.Reply Ping(string id) { return new Controller.Reply { Result = true, HeartbeatPeriod = 60000 }; }
            public void Deregister(Controller.DeregisterRequest request) { }
            public Controller.Reply Probe(Controller.RegisterRequest request) { return new Controller.Reply { Result = true, HeartbeatPeriod = 60000 }; }
            public IAsyncResult BeginProbe(Controller.RegisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Controller.Reply EndProbe(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginRegister(Controller.RegisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Controller.Reply EndRegister(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginPing(string id, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Controller.Reply EndPing(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeregister(Controller.DeregisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public void EndDeregister(IAsyncResult result) { throw new NotSupportedException(); }
        }
    }
}
