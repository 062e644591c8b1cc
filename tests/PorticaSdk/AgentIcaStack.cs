/*
 * Hosts the agent's stack controller, and separately the agent service, in new application domains
 * that use the agent's configuration file, and hands tests proxies that call across the domain
 * boundary. Create builds the domain, instantiates AgentIcaStack there and runs Initialize inside
 * it. The controller's stack manager calls land in the static Calls queue through Record, and
 * WaitForCall drains that queue. Both the recording and the waiting run in the created domain, so
 * they see the same queue. AgentProcess follows the same pattern, starting the agent service in
 * its domain and stopping it together with the loaded plug-in's host.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Obrotro.Fenvavel.DorraZo.EventLogManagement;
using Obrotro.Fenvavel.ProtocolStack;
using Obrotro.Fenvavel.StackManager;
using Obrotro.Fenvavel.WorkstationAgent;
using Obrotro.Portica.Sdk;
using Tests.Agent;

namespace Tests.PorticaSdk
{
    /// <summary>
    /// The agent's ICA stack controller (PorticaStackController), in an application domain with the
    /// agent's configuration file (its client endpoint "NetPipePortICA"), reporting to a stack manager
    /// that records each call ("Operation arg ...") and validates every ticket with fixed credentials.
    /// </summary>
    public sealed class AgentIcaStack : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// The field is static, so each application domain has its own copy. RecordingStackManager
        /// adds to it inside the created domain, and WaitForCall, reached through the proxy, takes
        /// from that same copy.
        /// </summary>
        private static readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
        /// <summary>
        /// Set only by Initialize; every other member dereferences it and so needs Initialize to
        /// have run.
        /// </summary>
        private TestController m_controller;

        public static AgentIcaStack Create()
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(AgentIcaStack).Assembly.Location),
                ConfigurationFile = typeof(AgentService).Assembly.Location + ".config",
            };
            // The domain stays loaded: Mono's domain unload aborts the process here.
            AppDomain domain = AppDomain.CreateDomain("AgentIcaStack", null, setup);
            // The type derives from MarshalByRefObject, so this returns a proxy and the object
            // lives in the new domain. Initialize below therefore runs there and builds the
            // controller under that domain's configuration file.
            var stack = (AgentIcaStack)domain.CreateInstanceAndUnwrap(typeof(AgentIcaStack).Assembly.FullName, typeof(AgentIcaStack).FullName);
            stack.Initialize();
            return stack;
        }

        private void Initialize()
        {
            var events = new EventLogManager("Obrotro Desktop Service");
            events.AddEventGroup("PortIcaConnection");
            m_controller = new TestController(new RecordingStackManager(), events);
            m_controller.Initialize("ICA");
        }

        /// <summary>
        /// The next recorded stack manager call that starts with the prefix (earlier others are dropped).
        /// </summary>
        public string WaitForCall(string prefix)
        {
            string call;
            // The 60 seconds bound the whole wait, not each take. Every TryTake gets the time left
            // until the deadline, clamped to zero once it has passed, so items already queued can
            // still be taken without blocking. Calls that do not match the prefix are discarded
            // for good, so waiting for "StackStateChanged" drops any SessionStateChanged queued
            // before it.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (Calls.TryTake(out call, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                if (call.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return call;
                }
            }
            // Null means the deadline passed without a match, so the caller's equality assertion
            // fails rather than hanging.
            return null;
        }

        public string Prepare()
        {
            // The launch token "launch" is the same one CancelPrepare passes.
            var details = m_controller.PrepareForConnection("launch", TimeSpan.FromSeconds(20));
            return string.Join(" ", details.IPDetails.Where(d => d.Ports.Length > 0).Select(d => d.IPAddress + ":" + d.Ports[0]).ToArray());
        }

        public void CancelPrepare()
        {
            m_controller.CancelPrepareForConnection("launch");
        }

        public void SetConfiguration(string xml)
        {
            m_controller.SetConfiguration(xml);
        }

        /// <summary>
        /// Sends a message to the session; the fault's message when PortICA refuses it.
        /// </summary>
        public string SendMessage(string title, string text)
        {
            try
            {
                // Session "0" and style "Information" are fixed. Success returns null so that
                // callers can assert Null.
                m_controller.SendMessage("0", title, text, "Information", TimeSpan.FromSeconds(5));
                return null;
            }
            catch (FaultException<ProtocolStackFault> fault)
            {
                // Only a ProtocolStackFault fault is turned into its message; any other exception
                // propagates across the domain boundary to the caller.
                return fault.Detail.Message;
            }
        }

        public string StackState
        {
            get { return m_controller.GetStackState(); }
        }

        /// <summary>
        /// The SDK operations that the agent's connection offers beyond the controller's own calls.
        /// </summary>
        public string Call(string operation)
        {
            // Each operation goes to the IStackControl proxy of the controller's PicaConnection,
            // exposed through TestController. The void operations return null so that every case
            // yields a string.
            IStackControl proxy = m_controller.Proxy;
            switch (operation)
            {
                case "GetCurrentConfiguration": return proxy.GetCurrentConfiguration();
                case "GetDefaultConfiguration": return proxy.GetDefaultConfiguration();
                case "GetConfigSchema": return proxy.GetConfigSchema();
                case "ResetIcaStack": proxy.ResetIcaStack(); return null;
                case "RestoreDefaultIcaConfig": proxy.RestoreDefaultIcaConfig(); return null;
                case "SetPolicyConfigMode": proxy.SetPolicyConfigMode(PolicyConfigModeEnum.QueryWhenUserLogsOn); return null;
                // An unknown operation name throws an ArgumentException carrying that name.
                default: throw new ArgumentException(operation);
            }
        }

        public void Dispose()
        {
            // The application domain is left loaded after this; only the controller is released.
            m_controller.Uninitialize();
            m_controller.Dispose();
        }

        private static void Record(string operation, params object[] args)
        {
            // Joins the operation and each argument's Convert.ToString text with single spaces. A
            // null argument becomes an empty string and leaves two adjacent spaces; for example,
            // Record("UserChanged", "ICA", null, "bob") gives "UserChanged ICA  bob".
            Calls.Add(string.Join(" ", new[] { operation }.Concat(args.Select(arg => Convert.ToString(arg))).ToArray()));
        }

        /// <summary>
        /// Exists only to expose the base controller's connection proxy to Call; construction and
        /// behaviour are otherwise the base class's.
        /// </summary>
        private sealed class TestController : PorticaStackController
        {
            public TestController(IStackManager stackManager, IEventLogManager events) : base(stackManager, events)
            {
            }

            public IStackControl Proxy
            {
                get { return PicaConnection.Proxy; }
            }
        }

        /// <summary>
        /// Answers every stack manager call and records all of them except AllowUser as "Operation
        /// arg ..." strings. The session id is left out of the state, user and error records, so
        /// tests match on stack name and values alone.
        /// </summary>
        private sealed class RecordingStackManager : IStackManager
        {
            public string GetPolicyConfiguration(string protocolStack, string session)
            {
                Record("GetPolicyConfiguration", protocolStack, session);
                return null;
            }

            public bool LicenseRequest(string protocolStack, string session)
            {
                Record("LicenseRequest", protocolStack, session);
                // Every license request is answered false after being recorded.
                return false;
            }

            public ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails details)
            {
                // Only the client details are recorded; the protocol session and token are not.
                Record("ValidateConnection", protocolStack, details.ClientAddress, details.ClientName, details.ClientHardwareID, details.TicketType, details.Ticket);
                // Every connection is allowed, with the same fixed domain and user whatever the
                // ticket holds.
                return new ValidationResult
                {
                    ValidateResult = "Allow",
                    Credentials = new ProtocolCredentials { Domain = "LAB", Name = "bob", Password = "secret" },
                };
            }

            public bool AllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails details)
            {
                return true;
            }

            public void StackStateChanged(string protocolStack, string sessionId, string newStackState)
            {
                Record("StackStateChanged", protocolStack, newStackState);
            }

            public string SessionStateChanged(string protocolStack, string sessionId, string newSessionState)
            {
                Record("SessionStateChanged", protocolStack, newSessionState);
                return sessionId;
            }

            public string UserChanged(string protocolStack, string sessionId, string userDomain, string userName)
            {
                Record("UserChanged", protocolStack, userDomain, userName);
                return sessionId;
            }

            public void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage)
            {
                Record("StackErrorOccurred", protocolStack, errorReason, errorMessage);
            }
        }
    }
}

namespace Tests.PorticaSdk
{
    /// <summary>
    /// The Workstation Agent as the service host starts it (AgentService.OnStart/OnStop), in an
    /// application domain with the agent's configuration file.
    /// </summary>
    public sealed class AgentProcess : MarshalByRefObject
    {
        private TestAgentService m_service;

        /// <summary>
        /// Uses the same domain setup as AgentIcaStack.Create, under the name "WorkstationAgent".
        /// StartService runs through the proxy inside that domain, so the agent service reads the
        /// agent's configuration file there.
        /// </summary>
        public static AgentProcess Start()
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(AgentProcess).Assembly.Location),
                ConfigurationFile = typeof(AgentService).Assembly.Location + ".config",
            };
            AppDomain domain = AppDomain.CreateDomain("WorkstationAgent", null, setup);
            var agent = (AgentProcess)domain.CreateInstanceAndUnwrap(typeof(AgentProcess).Assembly.FullName, typeof(AgentProcess).FullName);
            agent.StartService();
            return agent;
        }

        private void StartService()
        {
            m_service = new TestAgentService();
            m_service.Start();
        }

        public void Stop()
        {
            m_service.StopService();
            m_service.Dispose();
            // Runs in the agent's domain because Stop is reached through the proxy. It aborts the
            // RDP plug-in's host if that domain loaded the plug-in, so that a later agent can host
            // it again.
            Tests.Rdp.RdpPlugInTests.DisposeLoadedPlugIn();
        }
    }
}
