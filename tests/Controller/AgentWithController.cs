/*
 * Starts the workstation agent in its own application domain against a local controller, and gives
 * tests ways to drive and observe it. The constructor writes the agent's registry configuration,
 * opens the controller, then creates AgentRunner inside the new domain and starts the service
 * there. Dispose stops the agent, closes the controller and deletes the registry key. Every query
 * of agent state goes through the AgentRunner proxy, which polls the agent's state cache and State
 * key, talks to the AppCom server over COM, and reads what TestProtocolStack recorded.
 * ControllerOutput queues each line the controller prints, so tests can wait for one by its
 * prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.ProtocolStack;
using Obrotro.Fenvavel.StackManager;
using Obrotro.Fenvavel.WorkstationAgent;
using Xunit;
using Tests.Agent;

namespace Tests.Controller
{
    /// <summary>
    /// The agent started as the service host starts it (AgentService.OnStart/OnStop), in an
    /// application domain with the agent's configuration file, registered with the controller
    /// stand-in; a third-party protocol plug-in (TestProtocolStack) is installed beside ICA.
    /// </summary>
    public sealed class AgentWithController : IDisposable
    {
        /// <summary>
        /// The key must not exist when a fixture is built, and Dispose deletes the whole tree, so
        /// only one fixture can use it at a time.
        /// </summary>
        public const string AgentKey = @"Software\Obrotro\VirtualDesktopAgent";
        /// <summary>
        /// Used both for the agent's ControllerRegistrarPort value and for the controller's
        /// listening URL, so both sides meet on the same port.
        /// </summary>
        private const int RegistrarPort = 8191;

        public readonly ControllerStandIn.Controller Controller;
        /// <summary>
        /// Handed to the controller as its output writer; WaitForRegistration and the tests read
        /// what the controller prints from here.
        /// </summary>
        public readonly ControllerOutput Output = new ControllerOutput();
        private readonly ServiceHost m_host;
        /// <summary>
        /// A proxy into the agent's application domain; every query of agent state goes through it.
        /// </summary>
        private readonly AgentRunner m_runner;
        /// <summary>
        /// Set by the first Stop, so that Dispose after an explicit Stop does not stop the service
        /// a second time.
        /// </summary>
        private bool m_stopped;

        public AgentWithController()
        {
            // Refuses to run over an existing agent configuration, since Dispose would delete it.
            using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(AgentKey))
            {
                Assert.True(existing == null, AgentKey + " is in use");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                // Points the agent at this machine, where the controller opened below listens.
                key.SetValue("ListOfDDCs", "localhost");
                key.SetValue("ListOfSIDs", "S-1-5-32-544");
                key.SetValue("ControllerRegistrarPort", RegistrarPort);
                key.SetValue("StartUpRetryDelaySec", 1);
                key.SetValue("MaxStartUpRetryDelayDeltaSec", 1);
                key.SetValue("MaxRegistrationRetryPeriodSec", 1);
                // Created empty so that WaitForStateValue can open it before the agent has written
                // any value.
                key.CreateSubKey("State").Close();
                using (RegistryKey protocols = key.CreateSubKey(@"Protocols"))
                {
                    // A space-separated list of stacks; the second name matches the subkey made
                    // next, whose AssemblyFile is this test assembly, so the agent loads
                    // TestProtocolStack from it.
                    protocols.SetValue("ProtocolsInUse", "ICA " + TestProtocolStack.Name);
                    using (RegistryKey stack = protocols.CreateSubKey(TestProtocolStack.Name))
                    {
                        stack.SetValue("AssemblyFile", typeof(TestProtocolStack).Assembly.Location);
                    }
                }
            }

            // Opened before the agent starts, so the agent's first registration finds a listener.
            Controller = new ControllerStandIn.Controller("http://localhost:" + RegistrarPort + "/Obrotro/FenvavelController/", Output);
            m_host = Controller.Open();

            string agent = typeof(AgentService).Assembly.Location;
            // ApplicationBase is the test directory, so the new domain can load AgentRunner and
            // TestProtocolStack; ConfigurationFile is the agent assembly's own .config, which the
            // agent reads as its configuration.
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(AgentWithController).Assembly.Location),
                ConfigurationFile = agent + ".config",
            };
            // The domain stays loaded: Mono's domain unload aborts the process here.
            AppDomain domain = AppDomain.CreateDomain("WorkstationAgent", null, setup);
            // Creates AgentRunner inside the new domain and returns a proxy to it, so Start runs
            // the service there.
            m_runner = (AgentRunner)domain.CreateInstanceAndUnwrap(typeof(AgentRunner).Assembly.FullName, typeof(AgentRunner).FullName);
            m_runner.Start();
        }

        /// <summary>
        /// Waits until the controller has the worker's registration.
        /// </summary>
        public string WaitForRegistration()
        {
            // Consumes controller output up to the first registration line and throws
            // TimeoutException after 60 seconds; the worker id is read only after that line, when
            // the controller holds it.
            Output.WaitFor("<- Register:");
            return Controller.Worker.WorkerId;
        }

        public object WaitForData(string key)
        {
            return m_runner.WaitForData(key);
        }

        /// <summary>
        /// A value of the agent's State key, as the agent's process sees it.
        /// </summary>
        public object WaitForStateValue(string name)
        {
            return m_runner.WaitForStateValue(name);
        }

        /// <summary>
        /// Read in the agent's domain through the runner, since TestProtocolStack.Token is static
        /// and each application domain has its own copy.
        /// </summary>
        public string StackToken
        {
            get { return m_runner.StackToken; }
        }

        /// <summary>
        /// The AppCom server of the agent, reached through its COM registration.
        /// </summary>
        public AgentRunner AppCom
        {
            get { return m_runner; }
        }

        /// <summary>
        /// Waits for a call that reached the protocol plug-in ("Operation arg1 arg2 ...").
        /// </summary>
        public string WaitForStackCall(string prefix)
        {
            return m_runner.WaitForStackCall(prefix);
        }

        /// <summary>
        /// The agent's stack manager, as the protocol plug-in reaches it.
        /// </summary>
        public static IStackManager StackManager()
        {
            // Builds a new unsecured TCP channel to the agent's fixed stack manager endpoint on
            // each call.
            return new ChannelFactory<IStackManager>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://localhost:8085/ObrotroIStackManagerEndPoint")).CreateChannel();
        }

        /// <summary>
        /// The plug-in reports that it listens, so that it can be activated for a launch.
        /// </summary>
        public void StackListens()
        {
            // Initialize must have arrived first because it sets StackToken, which identifies the
            // stack in the state change that follows.
            Assert.NotNull(m_runner.WaitForStackCall("Initialize"));
            StackManager().StackStateChanged(StackToken, "0", "Listening");
        }

        public void Stop()
        {
            // Stop runs at most once per fixture.
            if (!m_stopped)
            {
                m_stopped = true;
                m_runner.Stop();
            }
        }

        public void Dispose()
        {
            // Stop comes before closing the controller, so the agent's deregistration still
            // reaches it.
            try
            {
                Stop();
                m_host.Close();
            }
            finally
            {
                // Runs even if stopping or closing throws, so the next fixture's check in the
                // constructor finds no key.
                Registry.LocalMachine.DeleteSubKeyTree(AgentKey);
            }
        }

        /// <summary>
        /// What the controller stand-in prints, line by line.
        /// </summary>
        public sealed class ControllerOutput : TextWriter
        {
            /// <summary>
            /// Thread-safe queue: the controller adds lines from its own threads while a test
            /// thread takes them.
            /// </summary>
            private readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();

            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }

            /// <summary>
            /// Each string written through WriteLine becomes one queued line.
            /// </summary>
            public override void WriteLine(string value)
            {
                m_lines.Add(value);
            }

            /// <summary>
            /// The next printed line that starts with the prefix (earlier others are dropped).
            /// </summary>
            public string WaitFor(string prefix)
            {
                string line;
                // The deadline is fixed once, and each TryTake waits only for the time left,
                // clamped at zero because a negative timeout other than -1 ms makes TryTake throw.
                // Lines that do not match are taken and lost, so a later WaitFor cannot see them:
                // waiting for "<- Ping" drops a "<- Register:" line queued before it.
                DateTime end = DateTime.Now.AddSeconds(60);
                while (m_lines.TryTake(out line, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
                {
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return line;
                    }
                }
                // Reached when no matching line arrives within 60 seconds in total.
                throw new TimeoutException("the controller printed no line starting with " + prefix);
            }
        }

        /// <summary>
        /// Derives from MarshalByRefObject, so it lives in the agent's application domain and is
        /// called from the test domain by proxy; its arguments and results cross the domain
        /// boundary.
        /// </summary>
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
                    // Reads the service's private workerStateCache field by reflection; if that
                    // field is renamed, GetField returns null and this property fails.
                    return (IWorkerStateCache)typeof(AgentService)
                        .GetField("workerStateCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_service);
                }
            }

            public object WaitForData(string key)
            {
                // Polls up to 300 times, 100 ms apart, for about 30 seconds, and returns null
                // instead of throwing if no value appears.
                for (int i = 0; i < 300; i++)
                {
                    // Takes the first value of whatever the query returns; an empty result counts
                    // as not yet set.
                    object value = Cache.QueryData(key).Values.FirstOrDefault();
                    if (value != null)
                    {
                        // Enum values are returned as their names, so tests compare them with
                        // strings such as "Active".
                        return value is Enum ? value.ToString() : value;
                    }
                    Thread.Sleep(100);
                }
                return null;
            }

            public object WaitForStateValue(string name)
            {
                for (int i = 0; i < 300; i++)
                {
                    // Uses the same 30-second polling as WaitForData, but reads the registry State
                    // key instead of the cache.
                    using (RegistryKey state = Registry.LocalMachine.OpenSubKey(AgentKey + @"\State"))
                    {
                        object value = state.GetValue(name);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                    Thread.Sleep(100);
                }
                return null;
            }

            public string StackToken
            {
                // Static, so this reads the copy in the runner's domain.
                get { return TestProtocolStack.Token; }
            }

            [DllImport("ole32.dll")]
            private static extern int CoGetClassObject(ref Guid clsid, int context, IntPtr serverInfo, ref Guid iid, out IntPtr classObject);

            /// <summary>
            /// The AppCom server as a client in a session reaches it: its class object from COM.
            /// </summary>
            private static IAppComInterface AppCom()
            {
                // Gets the class factory registered for AppComImpl from a local server and
                // requires S_OK both from that call and from CreateInstance. It then wraps the
                // interface pointer as IAppComInterface, so each call makes a new instance.
                Guid clsid = typeof(AppComImpl).GUID, factoryIid = typeof(IClassFactory).GUID, appComIid = typeof(IAppComInterface).GUID;
                IntPtr factory, appCom;
                Assert.Equal(0, CoGetClassObject(ref clsid, 4 /* CLSCTX_LOCAL_SERVER */, IntPtr.Zero, ref factoryIid, out factory));
                Assert.Equal(0, ((IClassFactory)Marshal.GetObjectForIUnknown(factory)).CreateInstance(IntPtr.Zero, ref appComIid, out appCom));
                return (IAppComInterface)Marshal.GetObjectForIUnknown(appCom);
            }

            public string GetAppLaunchInfo(string browserName)
            {
                ValidateAppReply reply = AppCom().GetAppLaunchInfo(browserName);
                // The result name, plus the executable when launch info comes back: "Allow
                // /usr/bin/editor", or just "Deny".
                return reply.ValidateAppResult + (reply.AppLaunchInfo == null ? string.Empty : " " + reply.AppLaunchInfo.CommandLineExecutable);
            }

            public void NotifyAppState(string browserName, AppState state)
            {
                AppCom().NotifyAppState(browserName, state);
            }

            public string[] EnumerateRSApps()
            {
                // Only the browser names are passed back across the domain boundary.
                return AppCom().EnumerateRSApps().Apps.Cast<RSApp>().Select(app => app.BrowserName).ToArray();
            }

            public string WaitForStackCall(string prefix)
            {
                return TestProtocolStack.WaitForCall(prefix);
            }

            public void Stop()
            {
                // Stops the service before disposing it, then calls
                // RdpPlugInTests.DisposeLoadedPlugIn in this domain.
                m_service.StopService();
                m_service.Dispose();
                Tests.Rdp.RdpPlugInTests.DisposeLoadedPlugIn();
            }
        }
    }

    /// <summary>
    /// A third-party protocol plug-in, as the agent loads one from Protocols\&lt;name&gt;\AssemblyFile:
    /// ProtocolStart hosts its IProtocolStack where the agent asks; it records each call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class TestProtocolStack : IProtocolStack
    {
        /// <summary>
        /// Must equal the name listed in ProtocolsInUse and used as the subkey in the fixture's
        /// constructor.
        /// </summary>
        public const string Name = "TestStack";
        /// <summary>
        /// Shared by all calls, which may run at the same time under ConcurrencyMode.Multiple,
        /// hence a thread-safe queue.
        /// </summary>
        private static readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
        /// <summary>
        /// Replaced on each ProtocolStart; Uninitialize aborts whichever host is current when it is
        /// called.
        /// </summary>
        private static ServiceHost s_host;

        /// <summary>
        /// Set by Initialize and null until the agent has initialized the stack.
        /// </summary>
        public static string Token { get; private set; }

        public static bool ProtocolStart(string stackManagerAddress, string thisProtocolsAddress)
        {
            // Hosting an existing instance requires InstanceContextMode.Single, which the class
            // attribute sets. The empty relative address puts the endpoint at the address the
            // agent chose; stackManagerAddress is not used.
            s_host = new ServiceHost(new TestProtocolStack(), new Uri(thisProtocolsAddress));
            s_host.AddServiceEndpoint(typeof(IProtocolStack), new NetTcpBinding(SecurityMode.None), string.Empty);
            s_host.Open();
            return true;
        }

        public static string WaitForCall(string prefix)
        {
            string call;
            DateTime end = DateTime.Now.AddSeconds(60);
            // Uses the same deadline handling as ControllerOutput.WaitFor and likewise drops calls
            // that do not match, but returns null on timeout instead of throwing.
            while (Calls.TryTake(out call, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                if (call.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return call;
                }
            }
            return null;
        }

        private static void Record(string operation, params object[] args)
        {
            // Joins the operation and its arguments with spaces, and a null argument becomes an
            // empty string: Record("Detach", "3") gives "Detach 3".
            Calls.Add(string.Join(" ", new[] { operation }.Concat(args.Select(arg => Convert.ToString(arg))).ToArray()));
        }

        public void Initialize(string protocolStack)
        {
            // Kept for StackManager calls, which name this stack by the token.
            Token = protocolStack;
            Record("Initialize", protocolStack);
        }

        public void Uninitialize()
        {
            Record("Uninitialize");
            // Copied to a local so a later ProtocolStart cannot change which host gets aborted;
            // the abort runs on a pool thread so this call can return first.
            ServiceHost host = s_host;
            ThreadPool.QueueUserWorkItem(state => host.Abort());
        }

        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            Record("PrepareForConnection", launchToken);
            // Echoes the launch token and reports one address with port 1494, which the tests
            // check in the controller's reply.
            return new ProtocolConnectionDetails
            {
                Fqdn = "localhost",
                Token = launchToken,
                IPDetails = new[] { new ProtocolIPPortDetails { IPAddress = "127.0.0.1", IPAddressType = "IP", Ports = new[] { 1494 } } },
            };
        }

        public void CancelPrepareForConnection(string launchToken) { Record("CancelPrepareForConnection", launchToken); }

        public void Detach(string session, TimeSpan timeout) { Record("Detach", session); }

        public void Disconnect(string session, TimeSpan timeout) { Record("Disconnect", session); }

        public void LogOff(string session, TimeSpan timeout) { Record("LogOff", session); }

        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout) { Record("SendMessage", session, title, text, style); }

        public void NotifyDetectedLogOff(int sessionId) { Record("NotifyDetectedLogOff", sessionId); }

        /// <summary>
        /// Fixed answers: no monitoring data, always listening, version 1.0 and session 1.
        /// </summary>
        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session) { return new MonitorInfoKeyValuePair[0]; }

        public string GetStackState() { return "Listening"; }

        public string GetStackName() { return Name; }

        public string GetStackVersion() { return "1.0"; }

        public int GetActualSessionId() { return 1; }
    }
}
