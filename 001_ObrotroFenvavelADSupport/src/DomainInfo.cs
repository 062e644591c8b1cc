/*
 * Keeps a process-wide table that maps the domain SIDs of trusted domains to their NetBIOS name
 * and forest, so a security identifier or NetBIOS name can be resolved to a forest.
 * MaintainDomainInfo(settings) resets all static state, records the configured domain at once and
 * starts a background thread that refreshes the table every RefreshIntervalMins minutes. Each
 * refresh walks the domains of the configured forest, of forests trusting it inbound and of
 * externally trusting domains, handing each unseen domain to the thread pool with at most
 * MaxThreads items pending. Workers read the SID and NetBIOS name over LDAP and store them under a
 * lock on the table, and they cancel themselves once the thread field is cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Linq;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    using ForestName = System.String;
    using NetBIOSName = System.String;
    using DNSName = System.String;

    using ForestToDomains = System.Collections.Generic.Dictionary<System.String, System.Collections.Generic.List<System.DirectoryServices.ActiveDirectory.Domain>>;
    using SidToDomainInfo = System.Collections.Generic.Dictionary<System.Security.Principal.SecurityIdentifier, Obrotro.Fenvavel.ADSupport.DomainInfo>;

    internal sealed class DomainInfo
    {
        internal SecurityIdentifier DomainSid { get; private set; }
        internal NetBIOSName NetBIOSName { get; private set; }
        internal ForestName ForestName { get; private set; }
        internal Forest Forest { get; private set; }


        /// <summary>
        /// Only the forest is required; the default entry is built with a null SID and a null
        /// NetBIOS name.
        /// </summary>
        private DomainInfo(SecurityIdentifier domainSid, NetBIOSName netBIOSName, ForestName forestName, Forest forest)
        {
            if (forest == null)
                throw new ArgumentNullException("forest");

            this.DomainSid = domainSid;
            this.NetBIOSName = netBIOSName;
            this.ForestName = forestName;
            this.Forest = forest;
        }

        #region static members

        /// <summary>
        /// Reconfigures the provider under StateLock, so two calls never interleave; passing null
        /// stops maintenance and leaves the provider unconfigured, so Get(sid) and the forest
        /// getters then throw InvalidOperationException.
        /// </summary>
        internal static void MaintainDomainInfo(IDomainInfoSettings settings)
        {
            lock (StateLock)
            {
                if (DomainInfoRefreshThread != null)
                {
                    Log.TraceMsg("Stopping DomainInfo Maintenance thread...");
                    // Abort ends the loop through its ThreadAbortException handler, and Join waits
                    // for that before the field is cleared.
                    DomainInfoRefreshThread.Abort();
                    DomainInfoRefreshThread.Join();
                    DomainInfoRefreshThread = null;
                }
                // The field is already null here, so pending workers throw
                // OperationCanceledException at their next check and this wait ends sooner.
                AwaitWorkItemCompletion();

                lock (TrustingDomains)
                {
                    TrustingDomains.Clear();
                    DefaultDomainInfo = null;
                }

                Settings = null;

                if (settings != null)
                {
                    Settings = settings;

                    var domain = Settings.TrustedDomain;
                    // The default entry is kept apart from TrustingDomains; it has no NetBIOS
                    // name, so Get(NetBIOSName) never returns it.
                    DefaultDomainInfo = new DomainInfo(null, null, domain.Forest.Name, domain.Forest);
                    // The thread must be assigned before RecordDomainInfo runs, because
                    // StopWorkItemIfCanceled treats a null field as cancellation and would skip
                    // the configured domain.
                    DomainInfoRefreshThread = new Thread(MaintainDomainInfo) { Name = "AD DomainInfo Maintenance", IsBackground = true };
                    // Runs synchronously on the caller, and it disposes the domain object in its
                    // finally block.
                    RecordDomainInfo(domain);

                    Log.TraceMsg("Starting DomainInfo Maintenance thread...");
                    DomainInfoRefreshThread.Start();
                }
            }
        }

        /// <summary>
        /// Reduces the SID to its account domain SID, so a user or group SID finds its domain's
        /// entry; unknown domains fall back to the default entry, and SIDs with no account domain
        /// give null.
        /// </summary>
        internal static DomainInfo Get(SecurityIdentifier sid)
        {
            sid = sid.AccountDomainSid;
            if (sid == null)
                return null;

            DomainInfo o;
            lock(TrustingDomains)
            {
                TrustingDomains.TryGetValue(sid, out o);

                if (o == null)
                    o = GetDefaultDomainInfo();
            }
            return o;
        }

        /// <summary>
        /// Linear scan with ordinal, case-sensitive comparison; returns null when nothing matches
        /// and does not fall back to the default entry.
        /// </summary>
        internal static DomainInfo Get(NetBIOSName domainName)
        {
            lock (TrustingDomains)
            {
                foreach (DomainInfo o in TrustingDomains.Values)
                {
                    if (domainName == o.NetBIOSName)
                        return o;
                }
            }
            return null;
        }

        internal static Forest GetDefaultForest()
        {
            Forest forest;
            lock (TrustingDomains)
            {
                forest = GetDefaultDomainInfo().Forest;
            }
            return forest;
        }

        /// <summary>
        /// The default forest always comes first; other forests are added once each, deduplicated
        /// by forest name rather than by object.
        /// </summary>
        internal static IEnumerable<Forest> GetAllForests()
        {
            var forests = new List<Forest>();
            var forestNames = new HashSet<ForestName>();
            lock (TrustingDomains)
            {
                var defaultForest = GetDefaultDomainInfo();
                forests.Add(defaultForest.Forest);
                forestNames.Add(defaultForest.ForestName);

                lock (TrustingDomains)
                {
                    foreach (var o in TrustingDomains.Values)
                    {
                        if (!forestNames.Contains(o.ForestName))
                        {
                            forests.Add(o.Forest);
                            forestNames.Add(o.ForestName);
                        }
                    }
                }
            }
            return forests;
        }


        /// <summary>
        /// Throws when MaintainDomainInfo has not been given settings, or has since been called
        /// with null.
        /// </summary>
        private static DomainInfo GetDefaultDomainInfo()
        {
            DomainInfo o = DefaultDomainInfo;
            if (o == null)
                throw new InvalidOperationException("DomainInfo provider not configured");
            return o;
        }

        /// <summary>
        /// Runs on the maintenance thread; it wakes once a minute and rereads the interval each
        /// time, so a changed setting takes effect within a minute.
        /// </summary>
        private static void MaintainDomainInfo()
        {
            try
            {
                // Starting one below Int32.MaxValue lets the first increment reach MaxValue
                // without overflow, which is at least any interval, so the first pass refreshes at
                // once.
                const int ignoreRefresh = Int32.MaxValue - 1;
                const int sleepMsecs = 60000; // 1 minute

                Log.TraceMsg("DomainInfo Maintenance thread active.");
                int minutesLeft = ignoreRefresh;
                for (;;)
                {
                    int refreshMinutes = Settings.RefreshIntervalMins;
                    if (refreshMinutes > 0)
                    {
                        // With an interval of 5, a refresh sets the counter to 0, and the fifth
                        // wake-up after it raises it to 5 and refreshes again, about five minutes
                        // later.
                        if (++minutesLeft >= refreshMinutes)
                        {
                            try
                            {
                                RefreshDomainInfo();
                            }
                            catch (ThreadAbortException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Log.TraceMsg("MaintainDomainInfo(): Error: {0}", GetExceptionInfo(ex));
                            }
                            minutesLeft = 0;
                        }
                    }
                    else
                    {
                        // While refreshing is disabled the counter is parked, so re-enabling it
                        // triggers a refresh on the next wake-up.
                        minutesLeft = ignoreRefresh;
                    }

                    Thread.Sleep(sleepMsecs);
                }
            }
            catch (ThreadAbortException)
            {
                Log.TraceMsg("DomainInfo Maintenance thread stopped.");
            }
        }

        /// <summary>
        /// Entries are only added or updated here, never removed, so a domain whose trust
        /// disappears stays in the table.
        /// </summary>
        private static void RefreshDomainInfo()
        {
            var seenDomains = new HashSet<DNSName>();
            List<ForestName> inboundForestTrusts;
            List<DNSName> inboundExternalTrusts;

            using (var trustedDomain = Settings.TrustedDomain)
            {
                using (var trustedForest = trustedDomain.Forest)
                {
                    foreach (Domain domain in trustedForest.Domains)
                    {
                        // trust this domain
                        ProcessDomain(domain, seenDomains);
                    }

                    // Include all organizational forest sids and domain sids we trust.
                    // To ensure we don't miss groups from the full trust forest tree, iterate over all domains in each trusted forest
                    inboundForestTrusts = trustedForest.GetAllTrustRelationships().Cast<TrustRelationshipInformation>()
                        .Where(t => IsInboundTrust(t, TrustType.Forest))
                        .Select(t => t.TargetName).ToList();
                }
                // Only trusts that are inbound or bidirectional count, per IsInboundTrust; forest
                // trust targets are expanded to all their domains below, external ones are taken
                // singly.
                inboundExternalTrusts = trustedDomain.GetAllTrustRelationships().Cast<TrustRelationshipInformation>()
                    .Where(t => IsInboundTrust(t, TrustType.External))
                    .Select(t => t.TargetName).ToList();
            }

            foreach (string forestName in inboundForestTrusts)
            {
                try
                {
                    var context = new DirectoryContext(DirectoryContextType.Forest, forestName);
                    using (var trustedForest = Forest.GetForest(context))
                    {
                        foreach (Domain domain in trustedForest.Domains)
                        {
                            ProcessDomain(domain, seenDomains);
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("RefreshDomainInfo(forest:{0}): Error: {1}", forestName, GetExceptionInfo(ex));
                }
            }

            foreach (string domainName in inboundExternalTrusts)
            {
                try
                {
                    var context = new DirectoryContext(DirectoryContextType.Domain, domainName);
                    var domain = Domain.GetDomain(context);
                    ProcessDomain(domain, seenDomains);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("RefreshDomainInfo(domain:{0}): Error: {1}", domainName, GetExceptionInfo(ex));
                }
            }

            // Waits for every queued worker so the log below shows the finished table.
            AwaitWorkItemCompletion();

            Log.TraceMsg("DomainInfo: Trusting domain information:");
            int n = 1;
            // Sorted by the SID's string form so the log order is stable between refreshes.
            foreach (var sid in TrustingDomains.Keys.OrderBy(r => r.Value))
            {
                Log.TraceMsg(@"  #{0}: SID({1}) => Domain({2}) in Forest({3})", n++, sid, TrustingDomains[sid].NetBIOSName, TrustingDomains[sid].ForestName);
            }
        }

        /// <summary>
        /// Outbound-only trusts are excluded, as is any trust whose type differs from the one asked
        /// for.
        /// </summary>
        private static bool IsInboundTrust(TrustRelationshipInformation tri, TrustType type)
        {
            return tri.TrustType == type && (tri.TrustDirection == TrustDirection.Inbound || tri.TrustDirection == TrustDirection.Bidirectional);
        }

        /// <summary>
        /// Ownership of the domain object passes to the worker only when queuing succeeds; in every
        /// other case, including a domain name already seen, the finally block disposes it.
        /// </summary>
        private static void ProcessDomain(Domain domain, HashSet<DNSName> seenDomains)
        {
            bool trustingDomain = false;
            try
            {
                var domainName = domain.Name;
                lock (WorkItemsLock)
                {
                    if (seenDomains.Contains(domainName))
                        return;

                    seenDomains.Add(domainName);

                    // Must run while holding WorkItemsLock, since it waits on that monitor.
                    AwaitFreeWorkItemThread();

                    try
                    {
                        if (ThreadPool.QueueUserWorkItem(AsyncRecordDomainInfo, domain))
                        {
                            ++PendingWorkItems;
                            trustingDomain = true;
                        }
                    }
                    finally
                    {
                        // Wakes any waiters when no work item was added.
                        if (!trustingDomain)
                            Monitor.PulseAll(WorkItemsLock);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceMsg("ProcessDomain({0}): Error: {1}", domain.Name, GetExceptionInfo(ex));
            }
            finally
            {
                if (!trustingDomain)
                    Dispose(domain);
            }
        }

        /// <summary>
        /// The finally block decrements the count and wakes both AwaitWorkItemCompletion and
        /// AwaitFreeWorkItemThread, even if recording failed.
        /// </summary>
        private static void AsyncRecordDomainInfo(object domain)
        {
            try
            {
                RecordDomainInfo((Domain)domain);
            }
            finally
            {
                lock (WorkItemsLock)
                {
                    --PendingWorkItems;
                    Monitor.PulseAll(WorkItemsLock);
                }
            }
        }

        /// <summary>
        /// Cancellation checks sit between the network calls, so a stopped provider abandons work
        /// early and the catch below skips logging it.
        /// </summary>
        private static void RecordDomainInfo(Domain domain)
        {
            Forest forest = null;
            try
            {
                StopWorkItemIfCanceled();
                forest = domain.Forest;

                // oddly, Domain does not include a SID in its classes, so look it up on the domain controller
                var forestName = forest.Name;
                var domainName = domain.Name;
                var domainNameAsDN = ToDN(domainName);
                var forestNameAsDN = ToDN(forestName);

                StopWorkItemIfCanceled();

                var domainSid = (SecurityIdentifier)null;
                // The search runs on the domain's root object, for example DC=sales,DC=a,DC=b; if
                // nothing is found, the null result throws and the outer catch drops the domain.
                string lookupAdName = @"LDAP://" + forestName + @"/" + domainNameAsDN;
                using (var de = new DirectoryEntry(lookupAdName))
                using (var ds = new DirectorySearcher(de))
                {
                    ds.PropertiesToLoad.Add(ADSupportConstants.SidProperty);
                    var result = ds.FindOne();

                    var sidProp = result.Properties[ADSupportConstants.SidProperty][0];
                    domainSid = new SecurityIdentifier((byte[])sidProp, 0);
                }

                StopWorkItemIfCanceled();

                NetBIOSName netBIOSName = null;
                // A missing NetBIOS name is tolerated: the entry is still stored, with a null
                // name.
                try
                {
                    lookupAdName = @"LDAP://" + forestName + @"/CN=Partitions,CN=Configuration," + forestNameAsDN;
                    using (var de = new DirectoryEntry(lookupAdName))
                    using (var ds = new DirectorySearcher(de))
                    {
                        ds.Filter = "nCName=" + domainNameAsDN;
                        ds.PropertiesToLoad.Add("nETBIOSName");

                        var result = ds.FindOne();
                        var netBIOSNameObj = result.Properties["nETBIOSName"][0];
                        netBIOSName = netBIOSNameObj.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("RecordDomainInfo({0}): Error getting NetBIOS name: {1}", domainName, GetExceptionInfo(ex));
                }

                StopWorkItemIfCanceled();

                Log.TraceMsg("DomainInfo: Domain({0}) => Forest({1}), SID({2})", netBIOSName, forestName, domainSid);

                lock (TrustingDomains)
                {
                    DomainInfo info;
                    TrustingDomains.TryGetValue(domainSid, out info);
                    // An existing entry in the same forest keeps its Forest object and only takes
                    // a newly found NetBIOS name; an entry in another forest is replaced.
                    if (info != null)
                    {
                        if (info.ForestName == forestName)
                        {
                            if (netBIOSName != null)
                                info.NetBIOSName = netBIOSName;
                            Dispose(forest);
                        }
                        else
                            info = null;
                    }

                    if (info == null)
                    {
                        info = new DomainInfo(domainSid, netBIOSName, forestName, forest);
                        TrustingDomains[domainSid] = info;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the forest is disposed here. After success it is kept by a new
                // DomainInfo, or disposed above when an entry in the same forest already exists.
                Dispose(forest);
                if (!(ex is OperationCanceledException))
                    Log.TraceMsg("RecordDomainInfo({0}): Error: {1}", domain.Name, GetExceptionInfo(ex));
            }
            finally
            {
                Dispose(domain);
            }
        }

        /// <summary>
        /// The null thread field is the only cancellation signal, set when MaintainDomainInfo stops
        /// maintenance.
        /// </summary>
        private static void StopWorkItemIfCanceled()
        {
            if (DomainInfoRefreshThread == null)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Blocks until PendingWorkItems reaches zero, woken by each finishing worker.
        /// </summary>
        private static void AwaitWorkItemCompletion()
        {
            lock (WorkItemsLock)
            {
                while (PendingWorkItems > 0)
                    Monitor.Wait(WorkItemsLock);
            }
        }

        /// <summary>
        /// Caller must hold WorkItemsLock; it waits until fewer than MaxThreads items are pending.
        /// </summary>
        private static void AwaitFreeWorkItemThread()
        {
            while (PendingWorkItems >= Settings.MaxThreads)
                Monitor.Wait(WorkItemsLock);
        }

        /// <summary>
        /// Swallows disposal errors so cleanup in finally blocks cannot replace the original
        /// exception.
        /// </summary>
        private static void Dispose(IDisposable o)
        {
            if (o != null)
            {
                try { o.Dispose(); }
                catch { }
            }
        }


        /// <summary>
        /// Turns a DNS name into a DN: "sales.a.b" becomes "DC=sales,DC=a,DC=b".
        /// </summary>
        private static string ToDN(string name)
        {
            return "DC=" + String.Join(",DC=", name.Split('.'));
        }

        /// <summary>
        /// Type name and message only, without the stack trace.
        /// </summary>
        private static string GetExceptionInfo(Exception ex)
        {
            return ex.GetType() + ": " + ex.Message;
        }

        #endregion

        #region static fields

        // mapping of trusting domains and all of their trusted domains and forests
        private static SidToDomainInfo TrustingDomains = new SidToDomainInfo();

        // our default domain info
        private static DomainInfo DefaultDomainInfo;

        // maintenance configuration
        private static IDomainInfoSettings Settings;

        // our maintenance thread
        private static Thread DomainInfoRefreshThread = null;

        /// <summary>
        /// Count of queued domain workers not yet finished; read and changed only under
        /// WorkItemsLock.
        /// </summary>
        private static int PendingWorkItems = 0;
        /// <summary>
        /// Guards PendingWorkItems and the seen-domain sets, and serves as the monitor that workers
        /// pulse.
        /// </summary>
        private static object WorkItemsLock = new object();
        /// <summary>
        /// Serializes calls to MaintainDomainInfo(settings).
        /// </summary>
        private static object StateLock = new object();

        #endregion
    }
}
