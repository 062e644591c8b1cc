using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.WorkstationAgent;
using Xunit;

namespace Tests.Agent
{
    /// <summary>
    /// The agent started as the service host starts it (AgentService.OnStart/OnStop), in an
    /// application domain with the agent's configuration file, against a registry-based farm
    /// whose controller is a registrar stand-in in this process.
    /// </summary>
    [Collection("Agent")]
    public class AgentStartupTests
    {
        private const int RegistrarPort = 8190;
        /// <summary>
        /// AgentRegistry refuses to start if this key already exists and deletes the whole tree
        /// when disposed.
        /// </summary>
        private const string AgentKey = @"Software\Obrotro\VirtualDesktopAgent";

        [Fact]
        public void StartsThroughEveryStageRegistersHeartbeatsAndStops()
        {
            // With zero refusals the first Register call is accepted and recorded.
            var registrar = new RegistrarStandIn(0);
            using (new AgentRegistry())
            using (var host = registrar.Open())
            using (var client = new TcpClient())
            using (ConnectToIcaPort(client))
            {
                // Started only after the registry values, the registrar host and the ICA
                // connection exist, so the agent finds all of them on its first pass.
                var agent = AgentDomain.Start();
                try
                {
                    // Stage 1: the monitors write the CPU condition.
                    Assert.Equal(false, agent.WaitForData("Workstation.Condition.CPU"));

                    // Stage 4: registration, with the worker services of stage 2.
                    RegisterRequest request = registrar.Wait(registrar.Registrations);
                    // Expects the fully qualified name that DNS resolves for the local host name.
                    Assert.Equal(Dns.GetHostEntry(Dns.GetHostName()).HostName, request.DnsName);
                    Assert.Equal(RegisterReason.Startup, request.Reason);
                    // Flattens the endpoints of every reported service into contract names;
                    // Contains ignores order and extra contracts.
                    var contracts = request.Services.SelectMany(service => service.Endpoints).Select(endpoint => endpoint.Contract).ToList();
                    Assert.Contains("Obrotro.Fenvavel.Protocol.Worker.ILaunch", contracts);
                    Assert.Contains("Obrotro.Fenvavel.Protocol.Worker.IDynamicDataQuery", contracts);
                    Assert.Contains("Obrotro.Fenvavel.Protocol.Worker.IConfiguration", contracts);
                    Assert.Contains("Obrotro.Fenvavel.Protocol.Worker.ISessionManager", contracts);
                    // The heartbeat pings with the connection id.
                    Assert.NotEmpty(registrar.Wait(registrar.Pings));

                    // The address monitor finds the client of an active session on the ICA port.
                    agent.SetData("Session.1.State", (int)Obrotro.Fenvavel.Protocol.WorkerSessionState.Active);
                    // The expected address is the local end of the test's client socket, the
                    // non-loopback IPv4 address chosen in ConnectToIcaPort; WaitForData gives null
                    // after about 30 seconds if the monitor never writes it, and the test then
                    // fails.
                    Assert.Equal(((IPEndPoint)client.Client.LocalEndPoint).Address.ToString(), agent.WaitForData("Session.1.ConnectedViaIP"));
                }
                finally
                {
                    // In finally so the agent is stopped even when an assertion fails; the domain
                    // itself is not unloaded.
                    agent.Stop();
                }
                // Awaited after Stop but inside the host's using block, so the endpoint is still
                // open when the agent deregisters.
                Assert.Equal(DeregisterReason.Shutdown, registrar.Wait(registrar.Deregistrations).Reason);
            }
        }

        [Fact]
        public void RepeatedRegistrationFailuresAreLoggedOnce()
        {
            // Interlocked.Decrement yields 2, 1 and 0 on the first three Register calls, and they
            // are refused; the fourth yields -1 and is accepted.
            var registrar = new RegistrarStandIn(3);
            // Moving the start back a second lets entries stamped within the same second as the
            // test start pass the >= filter below.
            DateTime started = DateTime.Now.AddSeconds(-1);
            using (new AgentRegistry())
            using (var host = registrar.Open())
            {
                var agent = AgentDomain.Start();
                try
                {
                    // The request is discarded; the wait only ensures that three refusals and one
                    // acceptance have happened before Stop.
                    registrar.Wait(registrar.Registrations);
                }
                finally
                {
                    agent.Stop();
                }
            }

            // The "NotRegisteredWithAnyControllers" group suppresses the repeated warning.
            using (var log = new EventLog("Application"))
            {
                // Three refused registrations must produce exactly one matching warning. Entries
                // from that source written by anything else in the same time window would also be
                // counted.
                int notRegistered = log.Entries.Cast<EventLogEntry>().Count(entry =>
                    entry.Source == "Obrotro Desktop Service" && entry.TimeGenerated >= started
                    && entry.EntryType == EventLogEntryType.Warning
                    && entry.ReplacementStrings.Any(text => text.Contains("no controller accepted")));
                Assert.Equal(1, notRegistered);
            }
        }

        /// <summary>
        /// Connects the client from this machine's own address to the ICA listener port; the
        /// accepted end is returned.
        /// </summary>
        private static TcpClient ConnectToIcaPort(TcpClient client)
        {
            // Port 1494 must be free, or Start throws. The listener accepts on every address, so a
            // client that connects to the machine's own address is accepted.
            var listener = new TcpListener(IPAddress.Any, 1494);
            listener.Start();
            try
            {
                // First throws if the host has no non-loopback IPv4 address. Loopback is excluded
                // so the connection's peer is a real address.
                IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
                    .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                client.Connect(address, 1494);
                // The accepted connection stays open after the listener stops in finally; the
                // caller's using block disposes it.
                return listener.AcceptTcpClient();
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// The agent's settings for the test: the farm is this machine, with short retry times.
        /// </summary>
        private sealed class AgentRegistry : IDisposable
        {
            private readonly bool m_existed;

            public AgentRegistry()
            {
                using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(AgentKey))
                {
                    m_existed = existing != null;
                }
                // Because the assertion throws inside the constructor, the using block never calls
                // Dispose, and an existing agent configuration is left untouched.
                Assert.False(m_existed, AgentKey + " is in use");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
                {
                    key.SetValue("ListOfDDCs", "localhost");
                    // The well-known SID of the local Administrators group.
                    key.SetValue("ListOfSIDs", "S-1-5-32-544");
                    key.SetValue("ControllerRegistrarPort", RegistrarPort);
                    // One-second delays keep the refused-registration test within the registrar's
                    // 60-second wait.
                    key.SetValue("StartUpRetryDelaySec", 1);
                    key.SetValue("MaxStartUpRetryDelayDeltaSec", 1);
                    key.SetValue("MaxRegistrationRetryPeriodSec", 1);
                }
            }

            public void Dispose()
            {
                // Deletes everything under the key, including any values the agent added.
                Registry.LocalMachine.DeleteSubKeyTree(AgentKey);
            }
        }

        /// <summary>
        /// Runs the agent in its own application domain, whose configuration file is the agent's.
        /// </summary>
        private sealed class AgentDomain
        {
            private AppDomain m_domain;
            private AgentRunner m_runner;

            public static AgentDomain Start()
            {
                string agent = typeof(AgentService).Assembly.Location;
                var setup = new AppDomainSetup
                {
                    ApplicationBase = System.IO.Path.GetDirectoryName(typeof(AgentStartupTests).Assembly.Location),
                    ConfigurationFile = agent + ".config",
                };
                var result = new AgentDomain();
                result.m_domain = AppDomain.CreateDomain("WorkstationAgent", null, setup);
                // AgentRunner derives from MarshalByRefObject, so this returns a proxy; every
                // later call runs inside the agent's domain.
                result.m_runner = (AgentRunner)result.m_domain.CreateInstanceAndUnwrap(typeof(AgentRunner).Assembly.FullName, typeof(AgentRunner).FullName);
                result.m_runner.Start();
                return result;
            }

            public object WaitForData(string key)
            {
                return m_runner.WaitForData(key);
            }

            public void SetData(string key, int value)
            {
                m_runner.SetData(key, value);
            }

            /// <summary>
            /// The domain stays loaded: Mono's domain unload aborts the process here.
            /// </summary>
            public void Stop()
            {
                m_runner.Stop();
            }
        }

        public sealed class AgentRunner : MarshalByRefObject
        {
            private TestAgentService m_service;

            public void Start()
            {
                m_service = new TestAgentService();
                m_service.Start();
            }

            private IWorkerStateCache Cache
            {
                get
                {
                    // Reads AgentService's private workerStateCache field by reflection. GetValue
                    // throws if the field is renamed, and the cast fails if the field's type
                    // changes.
                    return (IWorkerStateCache)typeof(AgentService)
                        .GetField("workerStateCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_service);
                }
            }

            public object WaitForData(string key)
            {
                // Polls 300 times at 100 ms, about 30 seconds, before giving up with null.
                for (int i = 0; i < 300; i++)
                {
                    // Takes the first value of the query result; a key with no value yet reads as
                    // null and the loop keeps waiting.
                    object value = Cache.QueryData(key).Values.FirstOrDefault();
                    if (value != null)
                    {
                        // Enum values are returned as their names, and other values are returned
                        // unchanged.
                        return value is Enum ? value.ToString() : value;
                    }
                    Thread.Sleep(100);
                }
                return null;
            }

            public void SetData(string key, int value)
            {
                // Receives the value as an int across the domain boundary and casts it back to the
                // session-state enum before storing it.
                Cache.SetData(key, (Obrotro.Fenvavel.Protocol.WorkerSessionState)value);
            }

            public void Stop()
            {
                m_service.StopService();
                m_service.Dispose();
                // Runs inside the agent's domain, because the runner executes there.
                Tests.Rdp.RdpPlugInTests.DisposeLoadedPlugIn();
            }
        }

        /// <summary>
        /// The controller's registrar: refuses the first registrations it is told to, then accepts
        /// with a short heartbeat, and records what it receives.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class RegistrarStandIn : IRegistrar
        {
            /// <summary>
            /// Counts down on each Register call. The single service instance allows concurrent
            /// calls, so the decrement must be atomic.
            /// </summary>
            private int m_refusals;
            /// <summary>
            /// Filled on WCF threads and drained by the test thread through Wait.
            /// </summary>
            public readonly BlockingCollection<RegisterRequest> Registrations = new BlockingCollection<RegisterRequest>();
            public readonly BlockingCollection<string> Pings = new BlockingCollection<string>();
            public readonly BlockingCollection<DeregisterRequest> Deregistrations = new BlockingCollection<DeregisterRequest>();

            public RegistrarStandIn(int refusals)
            {
                m_refusals = refusals;
            }

            public ServiceHost Open()
            {
                // The service instance is passed in directly, which WCF allows only with
                // InstanceContextMode.Single as declared on the class.
                var host = new ServiceHost(this, new Uri("http://localhost:" + RegistrarPort + "/Obrotro/FenvavelController/IRegistrar"));
                // The empty relative address puts the endpoint at the base address above.
                host.AddServiceEndpoint(typeof(IRegistrar), new BasicHttpBinding(), string.Empty);
                host.Open();
                return host;
            }

            public T Wait<T>(BlockingCollection<T> received)
            {
                T item;
                // TryTake removes the item, so each Wait consumes one call; after 60 seconds the
                // assertion fails with the message.
                Assert.True(received.TryTake(out item, TimeSpan.FromSeconds(60)), "the registrar received nothing");
                return item;
            }

            public Reply Register(RegisterRequest request)
            {
                if (Interlocked.Decrement(ref m_refusals) >= 0)
                {
                    // A refused call is not recorded, so Registrations holds only accepted
                    // requests.
                    return new Reply { Result = false };
                }
                Registrations.Add(request);
                return new Reply { Result = true, HeartbeatPeriod = 2000 };
            }

            public Reply Ping(string id)
            {
                Pings.Add(id);
                return new Reply { Result = true, HeartbeatPeriod = 2000 };
            }

            public void Deregister(DeregisterRequest request)
            {
                Deregistrations.Add(request);
            }

            public Reply Probe(RegisterRequest request)
            {
                // Probes are accepted but not recorded.
                return new Reply { Result = true, HeartbeatPeriod = 2000 };
            }

            public IAsyncResult BeginProbe(RegisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Reply EndProbe(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginRegister(RegisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Reply EndRegister(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginPing(string id, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public Reply EndPing(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeregister(DeregisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
            public void EndDeregister(IAsyncResult result) { throw new NotSupportedException(); }
        }
    }
}
