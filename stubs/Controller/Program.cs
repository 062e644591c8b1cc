// Stand-in for the controller (broker): a server that commands other machines. It hosts the
// controller services that the Workstation Agent (048) calls - IRegistrar, ITicketing and
// IDynamicDataSink, basicHttp on localhost - and on typed commands calls the agent's worker
// services (IConfiguration, ILaunch, IDynamicDataQuery, ISessionManager) at the endpoints the
// agent registered, printing what it sends and what comes back. It grants no licence.
namespace ControllerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Xml;
    using Obrotro.Fenvavel.Protocol.Controller;
    using Obrotro.Fenvavel.Protocol.Worker;
    using Reply = Obrotro.Fenvavel.Protocol.Controller.Reply;
    using ServiceReference = Obrotro.Fenvavel.Protocol.Worker.ServiceReference;

    /// <summary>
    /// The controller's services and commands. One instance serves every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Controller : IRegistrar, ITicketing, IDynamicDataSink
    {
        /// <summary>The agent's farm default: http://{ddc}:{port}/Obrotro/FenvavelController/IRegistrar.</summary>
        public const string DefaultBaseAddress = "http://localhost:8090/Obrotro/FenvavelController/";

        /// <summary>The heartbeat period handed to the worker (ms); it pings at half of it.</summary>
        public const int HeartbeatPeriod = 20000;

        /// <summary>The applications this controller publishes (browser name, executable).</summary>
        private static readonly string[][] PublishedApps = { new[] { "editor", "Editor", "/usr/bin/editor" } };

        private readonly TextWriter m_out;
        private readonly string m_baseAddress;
        private readonly object m_lock = new object();
        private readonly HashSet<string> m_issuedTickets = new HashSet<string>();
        private RegisterRequest m_worker;
        private bool m_appLaunchPrepared;
        private int m_queryCount;

        public Controller(string baseAddress, TextWriter output)
        {
            m_baseAddress = baseAddress.EndsWith("/") ? baseAddress : baseAddress + "/";
            m_out = output;
        }

        public ServiceHost Open()
        {
            ServiceHost host = new ServiceHost(this, new Uri(m_baseAddress));
            host.AddServiceEndpoint(typeof(IRegistrar), new BasicHttpBinding(), "IRegistrar");
            host.AddServiceEndpoint(typeof(ITicketing), new BasicHttpBinding(), "ITicketing");
            host.AddServiceEndpoint(typeof(IDynamicDataSink), new BasicHttpBinding(), "IDynamicDataSink");
            host.Open();
            Print("controller listening at {0}{{IRegistrar,ITicketing,IDynamicDataSink}}", m_baseAddress);
            return host;
        }

        private void Print(string format, params object[] args)
        {
            lock (m_out)
            {
                m_out.WriteLine(format, args);
                m_out.Flush();
            }
        }

        #region IRegistrar

        public Reply Register(RegisterRequest request)
        {
            lock (m_lock)
            {
                m_worker = request;
            }
            Print("<- Register: worker {0} ({1}), reason {2}, agent {3}, addresses {4}", request.WorkerId, request.DnsName, request.Reason,
                request.AgentVersion, request.IPAddresses);
            foreach (EndpointReference endpoint in WorkerEndpoints(request))
            {
                Print("   service {0} at {1}", endpoint.Contract, endpoint.Address);
            }
            Print("-> accepted, heartbeat period {0} ms", HeartbeatPeriod);
            return new Reply { Result = true, HeartbeatPeriod = HeartbeatPeriod };
        }

        public Reply Probe(RegisterRequest request)
        {
            Print("<- Probe: worker {0}", request.WorkerId);
            return new Reply { Result = true, HeartbeatPeriod = HeartbeatPeriod };
        }

        /// <summary>
        /// Accepts the heartbeat of a registered worker; without a registration the worker is told
        /// to register again.
        /// </summary>
        public Reply Ping(string id)
        {
            bool registered = Worker != null;
            Print("<- Ping {0}: {1}", id, registered ? "accepted" : "rejected, not registered");
            return new Reply { Result = registered, HeartbeatPeriod = HeartbeatPeriod };
        }

        public void Deregister(DeregisterRequest request)
        {
            lock (m_lock)
            {
                m_worker = null;
            }
            Print("<- Deregister: worker {0}, reason {1}", request.WorkerId, request.Reason);
        }

        #endregion

        #region ITicketing

        /// <summary>
        /// Allows a logon whose ticket (or, without one, the launch token) is a ticket issued with
        /// PrepareSession and not used yet; the reply carries the unlicensed reminder, since this
        /// controller grants no licence.
        /// </summary>
        public ValidateReply Validate(ValidateRequest request)
        {
            string ticket = request.Ticket != null ? request.Ticket.Data : request.LaunchToken;
            bool allow;
            lock (m_lock)
            {
                allow = ticket == request.LaunchToken && m_issuedTickets.Remove(ticket);
            }
            Print("<- Validate: worker {0}, desktop {1}, launch token {2}, ticket {3}, client {4}: {5}", request.WorkerId,
                request.DetectedSessionInformation == null ? null : request.DetectedSessionInformation.DesktopId,
                request.LaunchToken, request.Ticket == null ? "(none)" : request.Ticket.Data,
                request.ClaimedSessionInformation == null ? null : request.ClaimedSessionInformation.ClientName, allow ? "Allow" : "Deny");
            ValidateReply reply = new ValidateReply { ValidateResult = allow ? ValidateResult.Allow : ValidateResult.Deny };
            if (allow)
            {
                reply.RequestType = "DesktopSession";
                XmlDocument settings = new XmlDocument();
                settings.LoadXml("<Settings><LicensingResult><AnnoyanceProfile>WindowTitle=Unlicensed;Message=This desktop has no valid licence.;LogOn=true</AnnoyanceProfile></LicensingResult></Settings>");
                reply.Settings = settings.DocumentElement;
            }
            return reply;
        }

        /// <summary>
        /// Allows a published application once an application launch (PrepareAppSession or
        /// PrepareSession) was prepared for the registered worker.
        /// </summary>
        public ValidateAppReply ValidateApp(ValidateAppRequest request)
        {
            string[] app = PublishedApps.FirstOrDefault(published => published[0] == request.BrowserName);
            bool allow;
            lock (m_lock)
            {
                allow = app != null && m_appLaunchPrepared && m_worker != null && m_worker.WorkerId == request.WorkerId;
            }
            Print("<- ValidateApp: worker {0}, application {1}: {2}", request.WorkerId, request.BrowserName, allow ? "Allow" : "Deny");
            ValidateAppReply reply = new ValidateAppReply { ValidateAppResult = allow ? "Allow" : "Deny" };
            if (allow)
            {
                reply.AppLaunchInfo = new AppLaunchInfo { DisplayName = app[1], CommandLineExecutable = app[2], ConfiguredFtaList = new ConfiguredFta[0] };
            }
            return reply;
        }

        #endregion

        #region IDynamicDataSink

        public NotifyReply Notify(NotifyRequest request)
        {
            Print("<- Notify: query {0}, time stamp {1}", request.QueryId, request.TimeStamp);
            foreach (KeyValuePair<string, string> property in request.Properties ?? new KeyValuePair<string, string>[0])
            {
                Print("   {0} = {1}", property.Key, property.Value ?? "(deleted)");
            }
            return new NotifyReply { CancelRegistration = false, KeepAlivePeriod = 60000 };
        }

        #endregion

        #region Commands

        public RegisterRequest Worker
        {
            get
            {
                lock (m_lock)
                {
                    return m_worker;
                }
            }
        }

        private static IEnumerable<EndpointReference> WorkerEndpoints(RegisterRequest worker)
        {
            return (worker.Services ?? new List<ServiceReference>()).SelectMany(service => service.Endpoints ?? new List<EndpointReference>());
        }

        /// <summary>
        /// A channel to the registered worker's service of contract T.
        /// </summary>
        private T WorkerChannel<T>()
        {
            RegisterRequest worker = Worker;
            if (worker == null)
            {
                throw new InvalidOperationException("no worker is registered");
            }
            EndpointReference endpoint = WorkerEndpoints(worker).FirstOrDefault(e => e.Contract == typeof(T).FullName);
            if (endpoint == null)
            {
                throw new InvalidOperationException("the worker registered no " + typeof(T).FullName);
            }
            return new ChannelFactory<T>(endpoint.Binding, new EndpointAddress(endpoint.Address)).CreateChannel();
        }

        private static void Close(object channel)
        {
            ICommunicationObject communication = (ICommunicationObject)channel;
            if (communication.State == CommunicationState.Faulted)
            {
                communication.Abort();
            }
            else
            {
                communication.Close();
            }
        }

        private ServiceReference OwnService<T>()
        {
            return new ServiceReference
            {
                Endpoints = new List<EndpointReference>
                {
                    new EndpointReference { Address = m_baseAddress + typeof(T).Name, Contract = typeof(T).FullName },
                },
            };
        }

        /// <summary>
        /// IConfiguration.Set: the worker settings of this site (no valid licence); with "ica",
        /// also ICA protocol settings.
        /// </summary>
        public SetResult Set(bool withIcaSettings)
        {
            SetRequest request = new SetRequest
            {
                WorkerSettings = new WorkerSettings
                {
                    BrokerVersion = "1.0.0.0",
                    ProductLicenseName = "Stand-in",
                    ProductEdition = "STD",
                    LicensingModel = "Concurrent",
                    LicenseBurnInDate = "2026.0101",
                    LicenseServerName = "localhost",
                    LicenseServerPort = 27000,
                    HasValidLicense = false,
                    DesktopGroupName = "Stand-in desktops",
                    DesktopGroupId = "1",
                    FarmName = "Stand-in site",
                    FarmId = "1",
                    DesktopCatalogName = "Stand-in catalog",
                    DesktopCatalogId = "1",
                    DesktopKind = "Private",
                    DesktopTypeUuid = new Guid("5a0f7f2c-7d34-4e0e-9d0a-6c0d0e1f2a3b"),
                    DesktopTags = new List<string> { "standin" },
                },
            };
            if (withIcaSettings)
            {
                XmlDocument settings = new XmlDocument();
                settings.LoadXml("<Config xmlns=\"Portica.xsd\"><Session><IdleTimer><Enable>true</Enable><Interval>60</Interval></IdleTimer></Session></Config>");
                request.ProtocolSettings = new List<ProtocolSettings> { new ProtocolSettings { ProtocolName = "IcaProtocol", Settings = settings.DocumentElement } };
            }
            IConfiguration channel = WorkerChannel<IConfiguration>();
            try
            {
                SetResult result = channel.Set(request);
                Print("Set: {0}", result);
                return result;
            }
            finally
            {
                Close(channel);
            }
        }

        /// <summary>
        /// ILaunch.PrepareSession with a new launch token, which is also the client's ticket; the
        /// ticket services point back at this controller.
        /// </summary>
        public PrepareReply PrepareSession(string protocol, out string ticket)
        {
            // 30 characters: the longest ticket that an ICA client's credentials carry.
            ticket = Guid.NewGuid().ToString("N").Substring(0, 30);
            PrepareRequest request = new PrepareRequest
            {
                LaunchToken = ticket,
                BrokeringToken = "S-1-5-21-1000-1000-1000-1001",
                Protocol = protocol,
                Timeout = 120000,
                TicketServices = new List<ServiceReference> { OwnService<ITicketing>() },
                SessionProperties = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Brokering.UserName", "standin\\user"),
                },
                ReverseSeamlessApps = new List<ReverseSeamlessApp>
                {
                    new ReverseSeamlessApp { DisplayName = "Client Editor", BrowserName = "clienteditor", CommandLineExecutable = "editor", Extensions = new List<ConfiguredFTA>() },
                },
            };
            lock (m_lock)
            {
                m_issuedTickets.Add(ticket);
                m_appLaunchPrepared = true;
            }
            ILaunch channel = WorkerChannel<ILaunch>();
            try
            {
                PrepareReply reply = channel.PrepareSession(request);
                Print("PrepareSession ({0}): {1}, ticket {2}", protocol, reply.Result, ticket);
                foreach (Address address in reply.Addresses ?? new List<Address>())
                {
                    Print("   listening at {0} ({1}) ports {2}", address.AddressValue, address.AddressType,
                        string.Join(",", (address.Ports ?? new int[0]).Select(port => port.ToString()).ToArray()));
                }
                return reply;
            }
            finally
            {
                Close(channel);
            }
        }

        public PrepareAppReply PrepareAppSession()
        {
            lock (m_lock)
            {
                m_appLaunchPrepared = true;
            }
            ILaunch channel = WorkerChannel<ILaunch>();
            try
            {
                PrepareAppReply reply = channel.PrepareAppSession(new PrepareAppRequest { TicketServices = new List<ServiceReference> { OwnService<ITicketing>() } });
                Print("PrepareAppSession: {0}", reply.Result);
                return reply;
            }
            finally
            {
                Close(channel);
            }
        }

        /// <summary>
        /// IDynamicDataQuery.Get of the given properties; this controller is the sink of changes.
        /// </summary>
        public GetReply Get(IList<string> properties)
        {
            GetRequest request = new GetRequest
            {
                QueryId = "query" + (++m_queryCount),
                Query = new QueryExpression { Properties = properties },
                SinkServices = new List<ServiceReference> { OwnService<IDynamicDataSink>() },
                KeepAlivePeriod = 60000,
                CallbackDelay = 500,
                MinimumDelayBetweenCallbacks = 500,
            };
            IDynamicDataQuery channel = WorkerChannel<IDynamicDataQuery>();
            try
            {
                GetReply reply = channel.Get(request);
                Print("Get {0}: {1} values, time stamp {2}", request.QueryId, reply.Properties.Count, reply.Timestamp);
                foreach (KeyValuePair<string, string> property in reply.Properties)
                {
                    Print("   {0} = {1}", property.Key, property.Value ?? "(deleted)");
                }
                return reply;
            }
            finally
            {
                Close(channel);
            }
        }

        /// <summary>
        /// ISessionManager: "disconnect", "logoff" or "message" for the sessions (none: all).
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Worker.Reply ManageSessions(string action, IList<string> sessions, string text)
        {
            SessionList list = new SessionList { Sessions = sessions, MaximumWaitTime = 10000 };
            ISessionManager channel = WorkerChannel<ISessionManager>();
            try
            {
                Obrotro.Fenvavel.Protocol.Worker.Reply reply;
                switch (action)
                {
                    case "disconnect":
                        reply = channel.Disconnect(list);
                        break;
                    case "logoff":
                        reply = channel.LogOff(list);
                        break;
                    default:
                        reply = channel.SendMessage(list, new Message { Title = "Controller", Text = text, Style = MessageStyle.Information });
                        break;
                }
                Print("{0} {1}: failed sessions: {2}", action, sessions.Count == 0 ? "(all)" : string.Join(" ", sessions.ToArray()),
                    reply.Failed == null || reply.Failed.Count == 0 ? "none" : string.Join(" ", reply.Failed.ToArray()));
                return reply;
            }
            finally
            {
                Close(channel);
            }
        }

        /// <summary>
        /// Runs one typed command; false for "quit".
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            string[] rest = words.Skip(1).ToArray();
            try
            {
                string ticket;
                switch (words[0].ToLowerInvariant())
                {
                    case "quit":
                    case "exit":
                        return false;
                    case "status":
                        RegisterRequest worker = Worker;
                        Print(worker == null ? "no worker registered" : "registered worker {0} ({1})", worker == null ? null : worker.WorkerId,
                            worker == null ? null : worker.DnsName);
                        break;
                    case "set":
                        Set(rest.Contains("ica"));
                        break;
                    case "prepare":
                        PrepareSession(rest.Length > 0 ? rest[0] : "RDP", out ticket);
                        break;
                    case "prepareapp":
                        PrepareAppSession();
                        break;
                    case "get":
                        Get(rest.Length > 0 ? rest.ToList() : new List<string> { "Workstation.*" });
                        break;
                    case "disconnect":
                    case "logoff":
                        ManageSessions(words[0].ToLowerInvariant(), rest.ToList(), null);
                        break;
                    case "message":
                        if (rest.Length < 2)
                        {
                            Print("usage: message <session|*> <text>");
                            break;
                        }
                        ManageSessions("message", rest[0] == "*" ? new List<string>() : new List<string> { rest[0] }, string.Join(" ", rest.Skip(1).ToArray()));
                        break;
                    default:
                        Print("commands: status | set [ica] | prepare [RDP|ICA|<protocol>] | prepareapp | get [<property> ...] |");
                        Print("          disconnect [<session> ...] | logoff [<session> ...] | message <session|*> <text> | quit");
                        break;
                }
            }
            catch (FaultException<Obrotro.Fenvavel.Protocol.Worker.Fault> fault)
            {
                Print("{0}: fault {1}: {2}", words[0], fault.Detail.Reason, fault.Detail.Message);
            }
            catch (Exception e)
            {
                Print("{0} failed: {1}", words[0], e.Message);
            }
            return true;
        }

        #endregion

        #region Asynchronous forms (unused by this host)

        public IAsyncResult BeginProbe(RegisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public Reply EndProbe(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginRegister(RegisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public Reply EndRegister(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginPing(string id, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public Reply EndPing(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginDeregister(DeregisterRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndDeregister(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginValidate(ValidateRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public ValidateReply EndValidate(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginValidateApp(ValidateAppRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public ValidateAppReply EndValidateApp(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginNotify(NotifyRequest request, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public NotifyReply EndNotify(IAsyncResult result) { throw new NotSupportedException(); }

        #endregion
    }

    public static class Program
    {
        /// <summary>
        /// ControllerStandIn.exe [base address]; reads commands from standard input.
        /// </summary>
        public static int Main(string[] args)
        {
            Controller controller = new Controller(args.Length > 0 ? args[0] : Controller.DefaultBaseAddress, Console.Out);
            using (ServiceHost host = controller.Open())
            {
                controller.Execute("help");
                string line;
                while ((line = Console.ReadLine()) != null && controller.Execute(line))
                {
                }
                host.Close();
            }
            return 0;
        }
    }
}
