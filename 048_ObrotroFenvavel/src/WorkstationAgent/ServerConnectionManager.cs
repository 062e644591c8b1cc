/*
 * Keeps this workstation registered with one controller of its farm. Open resolves the farm and
 * the controller authorization, then starts a background thread that walks each controller's
 * registrar endpoints in order until one accepts a Register call; the accepted channel becomes a
 * ServerConnection that heartbeats at half the period the registrar returns. A heartbeat failure
 * drops that connection and signals m_retryEvent, so the thread registers again with reason
 * Failover; a call from a controller signals it the same way while unregistered. Close signals
 * m_closeEvent, joins the thread and deregisters, and m_lock guards m_connection and
 * m_registrationThread across these threads.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;
    using Obrotro.Fenvavel.ADSupport;
    using Obrotro.Fenvavel.DorraZo;
    using Obrotro.Fenvavel.DorraZo.EventLogManagement;
    using Obrotro.Fenvavel.Protocol.Controller;
    using Obrotro.Fenvavel.Protocol.Worker;
    using Obrotro.FENVAVEL.EventLog;

    /// <summary>
    /// Finds the controllers of the farm (the registry list ListOfDDCs, else Active Directory),
    /// registers this workstation with the first registrar that accepts it, keeps the heartbeat
    /// with it and registers again when the heartbeat fails. The authorization manager of the
    /// worker services admits the farm's controllers.
    /// </summary>
    public sealed class ServerConnectionManager : IServerConnectionManager
    {
        private readonly WorkerStateCache m_cache;
        /// <summary>
        /// Created eagerly so AuthorizationManager can be handed out before Open; until FindFarm
        /// runs, its SamServiceConnectionManager is unset.
        /// </summary>
        private readonly ServiceConnectionManagerSAM m_authorizationManager = new ServiceConnectionManagerSAM();
        private readonly object m_lock = new object();
        /// <summary>
        /// Auto-reset: several Set calls before the thread waits wake it only once, after which the
        /// event is clear again.
        /// </summary>
        private readonly AutoResetEvent m_retryEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Close sets it both the thread's WaitAny and the per-attempt
        /// WaitOne(0) keep seeing it until Open resets it.
        /// </summary>
        private readonly ManualResetEvent m_closeEvent = new ManualResetEvent(false);
        private IADFarm m_farm;
        private Thread m_registrationThread;
        private IServerConnection m_connection;
        /// <summary>
        /// True only when FindFarm created the cache's AD provider; Dispose then disposes it, and
        /// leaves a provider supplied by others alone.
        /// </summary>
        private bool m_ownsADProvider;

        public ServerConnectionManager(WorkerStateCache cache)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }
            m_cache = cache;
        }

        public bool IsConnected
        {
            get
            {
                lock (m_lock)
                {
                    return m_connection != null;
                }
            }
        }

        /// <summary>
        /// Admits the farm's controllers; it asks the farm once the controllers are known.
        /// </summary>
        public ServiceAuthorizationManager AuthorizationManager
        {
            get { return m_authorizationManager; }
        }

        /// <summary>
        /// Finds the farm and starts registering in the background.
        /// </summary>
        public void Open()
        {
            Log.TraceEntryExit("ServerConnectionManager.Open - entry");
            lock (m_lock)
            {
                // A second Open while the thread runs does nothing; Close clears the field, so
                // Restore after Suspend starts a new thread.
                if (m_registrationThread != null)
                {
                    return;
                }
                FindFarm();
                // Close leaves this event set; without the reset the new thread's first WaitAny
                // would return 0 and it would exit after one round.
                m_closeEvent.Reset();
                m_registrationThread = new Thread(RegistrationThread);
                m_registrationThread.IsBackground = true;
                m_registrationThread.Name = "Registration";
                m_registrationThread.Start();
            }
            Log.TraceEntryExit("ServerConnectionManager.Open - exit");
        }

        private void FindFarm()
        {
            // Hard-coded controllers win over the ListOfDDCs list; when both are null the farm
            // comes from Active Directory instead of the registry-based provider.
            ReadOnlyCollection<string> controllers = m_cache.HardCodedControllers ?? m_cache.ProcessIniFileListOfDDCs;
            // An existing provider is reused, so a FindFarm on Restore does not create a second
            // one.
            if (m_cache.ADProvider == null)
            {
                m_cache.ADProvider = controllers != null ? ADSupport.CreateVdaRegistryBasedProvider() : ADSupport.CreateProvider();
                m_ownsADProvider = true;
            }

            // The registry-based provider builds its farm from the agent's settings each time.
            Log.TraceMsg("ServerConnectionManager: controllers from {0}: {1}", controllers != null ? "the registry" : "Active Directory",
                controllers == null ? string.Empty : string.Join(" ", controllers.ToArray()));
            // The provider's own Farm is used when set; otherwise the farm is looked up by the
            // organizational unit GUID.
            m_farm = m_cache.ADProvider.Farm ?? m_cache.ADProvider.FindFarmByGuid(m_cache.OrganizationalUnitGuid);
            m_authorizationManager.SamServiceConnectionManager = m_farm.ServerAuthorisationManager(OnUnauthorizedController);
        }

        private void OnUnauthorizedController(string userSid, string userName, string machineIP)
        {
            Log.TraceErr("ServerConnectionManager: call from unauthorized controller {0} ({1}) at {2}", userName, userSid, machineIP);
            if (m_cache.EventLogManager != null)
            {
                // Warnings go to a group built per controller SID by PerControllerAuthorization,
                // under the UnauthorizedController group.
                m_cache.EventLogManager.DetectedWarning(EventLogGroup.UnauthorizedController, EventLogGroup.PerControllerAuthorization(userSid),
                    MessageEnum.ConnectionError, userName + " (" + userSid + ")", machineIP);
            }
        }

        /// <summary>
        /// Registers until registered or closed; after a failed round it waits a random time up
        /// to MaxRegistrationRetryPeriodInSeconds, or until a controller makes contact.
        /// </summary>
        private void RegistrationThread()
        {
            Random random = new Random();
            // Reason is Startup only until the first successful registration; later registrations
            // after a dropped heartbeat send Failover.
            RegisterReason reason = RegisterReason.Startup;
            do
            {
                if (!IsConnected)
                {
                    if (RegisterWithAnyController(reason))
                    {
                        reason = RegisterReason.Failover;
                        // continue in a do-while jumps to the condition, so the thread then waits,
                        // without limit while connected, for a retry or close signal.
                        continue;
                    }
                }
            }
            // WaitAny returns 0 only for m_closeEvent, which ends the loop; a retry signal or a
            // timeout starts another round. Unconnected, the wait is random: with
            // MaxRegistrationRetryPeriodInSeconds 30 it is Next(1000, 30001), 1000 to 30000 ms;
            // with 0 or less, Math.Max gives Next(1000, 1001), exactly 1000 ms.
            while (WaitHandle.WaitAny(new WaitHandle[] { m_closeEvent, m_retryEvent },
                       IsConnected ? Timeout.Infinite : random.Next(1000, Math.Max(1000, m_cache.MaxRegistrationRetryPeriodInSeconds * 1000) + 1)) != 0);
        }

        private bool RegisterWithAnyController(RegisterReason reason)
        {
            // A null controller list becomes empty, so the round makes no attempt and ends in the
            // not-registered warning.
            IList<ADControllerInfo> controllers = m_farm.FindControllers() ?? new List<ADControllerInfo>();
            Log.TraceMsg("ServerConnectionManager: {0} controllers to register with", controllers.Count);
            if (m_cache.EventLogManager != null)
            {
                m_cache.EventLogManager.DetectedInfo(EventLogGroup.ControllerList, MessageEnum.ConnectionError,
                    string.Join(" ", controllers.Select(controller => controller.ControllerDns).ToArray()), "ListOfDDCs");
            }

            foreach (ADControllerInfo controller in controllers)
            {
                foreach (RegistrarEndpointInfo registrar in controller.ControllerRegistrarInfo)
                {
                    // Checked before each attempt so Close need not wait for the remaining
                    // registrars; this path returns false without the warning.
                    if (m_closeEvent.WaitOne(0))
                    {
                        return false;
                    }
                    // Controllers and their registrar endpoints are tried in the order the farm
                    // returns them; the first acceptance ends the round.
                    if (Register(controller, registrar, reason))
                    {
                        return true;
                    }
                }
            }

            Log.TraceErr("ServerConnectionManager: not registered with any controller");
            if (m_cache.EventLogManager != null)
            {
                m_cache.EventLogManager.DetectedWarning(EventLogGroup.NotRegisteredWithAnyControllers, MessageEnum.ConnectionError,
                    "no controller accepted the registration", typeof(ServerConnectionManager));
            }
            return false;
        }

        /// <summary>
        /// One registration attempt. The registrar's binding is the client endpoint of the
        /// configuration named after RegistrarEndpointInfo.Binding.
        /// </summary>
        private bool Register(ADControllerInfo controller, RegistrarEndpointInfo registrar, RegisterReason reason)
        {
            // Each registrar address has its own event group, added on first use.
            string group = EventLogGroup.PerControllerRegistration(registrar.Address);
            AddRegistrationEventGroup(group);
            Log.TraceMsg("ServerConnectionManager: registering with {0} at {1}", controller.ControllerDns, registrar.Address);
            IRegistrar channel = null;
            try
            {
                ChannelFactory<IRegistrar> factory = new ChannelFactory<IRegistrar>(registrar.Binding, new EndpointAddress(registrar.Address));
                channel = factory.CreateChannel();
                // The computer's SID identifies the worker; without a directory, its DNS name.
                string workerId = string.IsNullOrEmpty(m_cache.ComputerSID) ? m_cache.ComputerDnsName : m_cache.ComputerSID;
                Protocol.Controller.Reply reply = channel.Register(CreateRegisterRequest(workerId, reason));
                // A null reply and Result false are both treated as a refusal.
                if (reply == null || !reply.Result)
                {
                    Log.TraceErr("ServerConnectionManager: {0} refused the registration", registrar.Address);
                    CloseChannel(channel);
                    return false;
                }

                ServerConnection connection = new ServerConnection(m_cache, registrar.Address, controller.ControllerName, channel);
                connection.HeartbeatFailure += OnHeartbeatFailure;
                // The heartbeat runs at half the registrar's period: a HeartbeatPeriod of 60000
                // gives a heartbeat every 30000 ms.
                connection.StartHeartbeat(reply.HeartbeatPeriod / 2, connection.ConnectionId);
                lock (m_lock)
                {
                    // Published under m_lock because IsConnected and DropConnection read it from
                    // other threads.
                    m_connection = connection;
                }
                m_cache.ServerConnectionWorkerId = workerId;
                // The desktop is known to the controller by its worker id (Launcher.Validate sends it).
                m_cache.SetData(KeyName.DesktopId, workerId);
                m_cache.RegisteredDdcFqdn = controller.ControllerDns;
                Log.TraceMsg("ServerConnectionManager: registered with {0}, heartbeat every {1} ms", registrar.Address, reply.HeartbeatPeriod / 2);
                return true;
            }
            catch (Exception e)
            {
                Log.TraceErr("ServerConnectionManager: registration with {0} failed: {1}", registrar.Address, e);
                if (m_cache.EventLogManager != null)
                {
                    m_cache.EventLogManager.DetectedWarning(group, MessageEnum.ConnectionError, registrar.Address + ": " + e.Message, e.GetType());
                }
                // channel is still null when the factory or CreateChannel threw; CloseChannel then
                // does nothing.
                CloseChannel(channel);
                return false;
            }
        }

        private RegisterRequest CreateRegisterRequest(string workerId, RegisterReason reason)
        {
            RegisterRequest request = new RegisterRequest();
            request.WorkerId = workerId;
            request.Sid = workerId;
            request.DnsName = m_cache.ComputerDnsName;
            request.IPAddresses = m_cache.ComputerIPAddressList;
            // AgentVersion is this assembly's version, not a configured value.
            request.AgentVersion = typeof(ServerConnectionManager).Assembly.GetName().Version.ToString();
            request.Reason = reason;
            request.Capabilities = new List<Capability> { Capability.DesktopDelivery, Capability.IcaProtocol };
            // Every service in the cache is advertised, one ServiceReference per service with all
            // its endpoints.
            request.Services = m_cache.Services.Select(ToServiceReference).ToList();
            return request;
        }

        private static Protocol.Worker.ServiceReference ToServiceReference(ServiceDescription service)
        {
            Protocol.Worker.ServiceReference reference = new Protocol.Worker.ServiceReference();
            // Binding is set but is not a DataMember, so it does not travel; the receiver rebuilds
            // it from the address scheme.
            reference.Endpoints = service.Endpoints.Select(endpoint => new EndpointReference
            {
                Address = endpoint.Address.Uri.ToString(),
                Contract = endpoint.Contract.ContractType.FullName,
                Binding = endpoint.Binding,
            }).ToList();
            return reference;
        }

        private void AddRegistrationEventGroup(string group)
        {
            IEventLogManager eventLog = m_cache.EventLogManager;
            // Groups are added once per name; a later attempt with the same registrar reuses the
            // existing group.
            if (eventLog == null || eventLog.HasEventGroup(group))
            {
                return;
            }
            if (m_cache.SuppressPerControllerRegistrationMessages)
            {
                // The config supplies the threshold count, window and quiet duration passed to the
                // rule that suppresses the group after too many occurrences.
                TimeBasedSuppressConfig config = m_cache.PerControllerRegistrationTimeBasedSuppressConfig;
                eventLog.AddEventGroup(group, new SuppressRepeatedMessage(),
                    new SuppressEventGroupAfterNOccurrence(config.SuppressThresholdCount, config.ThresholdWindowDuration,
                        MessageEnum.SuppressEvenSourceSinceTooManyException, config.RemoveSuppressQuietDuration, null));
            }
            else
            {
                eventLog.AddEventGroup(group);
            }
        }

        private void OnHeartbeatFailure(object sender, EventArgs e)
        {
            Log.TraceErr("ServerConnectionManager: heartbeat with {0} failed, registering again", ((IServerConnection)sender).RegistrarLocation);
            // Passing the sender means a failure reported by a connection that has already been
            // replaced does not drop the current one.
            DropConnection(sender as IServerConnection, false);
            // Wakes the registration thread out of its unbounded wait so it registers again at
            // once.
            m_retryEvent.Set();
        }

        /// <summary>
        /// Drops the connection (the given one only if it is still current); with deregister, tells
        /// the registrar first.
        /// </summary>
        private void DropConnection(IServerConnection expected, bool deregister)
        {
            IServerConnection connection;
            lock (m_lock)
            {
                connection = m_connection;
                // expected null, as from Close, drops whatever connection is current.
                if (connection == null || (expected != null && expected != connection))
                {
                    return;
                }
                m_connection = null;
            }
            // The deregister call runs after leaving m_lock, so a slow registrar does not block
            // IsConnected.
            if (deregister)
            {
                try
                {
                    DeregisterRequest request = new DeregisterRequest();
                    request.WorkerId = m_cache.ServerConnectionWorkerId;
                    request.Reason = DeregisterReason.Shutdown;
                    connection.Channel.Deregister(request);
                }
                catch (Exception ex)
                {
                    Log.TraceErr("ServerConnectionManager: deregistration from {0} failed: {1}", connection.RegistrarLocation, ex.Message);
                }
            }
            // The heartbeat timer may be the caller; dispose on another thread.
            ThreadPool.QueueUserWorkItem(state => ((IServerConnection)state).Dispose(), connection);
        }

        private static void CloseChannel(IRegistrar channel)
        {
            IClientChannel clientChannel = channel as IClientChannel;
            if (clientChannel != null)
            {
                // Abort tears the channel down at once without the graceful close handshake, which
                // can itself block or throw on a failed channel.
                clientChannel.Abort();
            }
        }

        /// <summary>
        /// A controller called: if not registered, try again now.
        /// </summary>
        public void NotifyContactedByController()
        {
            // When already registered the call changes nothing.
            if (!IsConnected)
            {
                m_retryEvent.Set();
            }
        }

        /// <summary>
        /// Stops registering and deregisters.
        /// </summary>
        public void Close()
        {
            Thread registrationThread;
            // The thread is taken and cleared under the lock, but the join happens outside it,
            // since the thread's IsConnected checks need m_lock.
            lock (m_lock)
            {
                registrationThread = m_registrationThread;
                m_registrationThread = null;
            }
            m_closeEvent.Set();
            if (registrationThread != null)
            {
                registrationThread.Join();
            }
            // Deregisters last, after the thread can no longer register again; with no connection
            // this returns at once.
            DropConnection(null, true);
        }

        public void Suspend()
        {
            Log.TraceMsg("ServerConnectionManager: suspending");
            // Suspend is a full Close, so Restore repeats FindFarm and starts a fresh thread.
            Close();
        }

        public void Restore()
        {
            Log.TraceMsg("ServerConnectionManager: restoring");
            Open();
        }

        public void Dispose()
        {
            Close();
            if (m_ownsADProvider && m_cache.ADProvider != null)
            {
                m_cache.ADProvider.Dispose();
                m_cache.ADProvider = null;
            }
            // The events are closed only after Close has joined the thread that waits on them.
            m_retryEvent.Close();
            m_closeEvent.Close();
        }
    }
}
