/*
 * Works out, on a virtual desktop machine, which broker controllers it should trust, and builds
 * their registrar endpoints from a configured list of controller names. Initialize takes that
 * list, optional hard-coded SID strings, a port and an optional XML endpoint pattern, and resolves
 * the names through DNS or the account database. CreateControllerInfo then looks each name up in
 * the directory's global catalog, or fakes an entry, and stores both a controller info list and a
 * SID list. FindControllers hands back the stored info list. An authorization manager reads the
 * current SID list through FarmFetchCurrentSidList, under a lock shared with the writers. The add,
 * remove and update operations of the farm interface are refused with an exception.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;
using Obrotro.Fenvavel.DorraZo;

#endregion

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    ///   Represents a VDA's view of which broker farms it should trust. Not relevant to a DDC.
    /// </summary>
    public class VdaRegistryBasedFarm : IADFarm
    {
        #region Private members - constants

        /// <summary>
        /// Used when no endpoint pattern is configured: the controller's DNS name is placed at {0}
        /// and the port at {1}.
        /// </summary>
        private const string DEFAULT_REGISTRAR_ADDRESS_FORMAT = "http://{0}:{1}/Obrotro/FenvavelController/IRegistrar";
        private const string DEFAULT_REGISTRAR_BINDING = "WsHttpBindingIRegistrarEndpoint";
        private const string DEFAULT_REGISTRAR_CONTRACT = "Obrotro.Fenvavel.Protocol.Controller.IRegistrar";

        #endregion

        #region Private members

        /// <summary>
        /// Guards only reads and writes of m_controllerSids; m_controllerInfoList is replaced
        /// without taking it.
        /// </summary>
        private object m_ControllerSidLock;
        /// <summary>
        /// Initialize rebuilds its lists only while this is true; it starts out true.
        /// </summary>
        private bool m_ListOfDDCsChanged = true;

        /// <summary>
        /// Stays null until a build produces at least one controller, and keeps its previous value
        /// when a later build produces none.
        /// </summary>
        private List<ADControllerInfo> m_controllerInfoList = null;

        /// <summary>
        /// Replaced on every build, even by an empty list, and set to null when Initialize gets no
        /// controller list.
        /// </summary>
        private List<SecurityIdentifier> m_controllerSids = null;

        #endregion

        #region Public constructors

        /// <summary>
        ///   Create a new object that will return a server authority manager that will authorize
        ///   an incoming request to connect.
        /// </summary>
        internal VdaRegistryBasedFarm()
        {
            m_ControllerSidLock = new object();
        }

        #endregion

        #region Destructors and Dispose

        /// <summary>
        ///   The destructor - called implicitly by the GC
        /// </summary>
        ~VdaRegistryBasedFarm()
        {
            // Runs only when Dispose was not called, so disposing is false and managed objects are
            // not touched.
            Dispose(false);
        }

        /// <summary>
        ///   Initiates the closedown process for this object. This enables the GC to
        ///   reclaim managed resources and you should not be calling methods on this
        ///   object after this method has been called. 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already done the cleanup, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///   Implements the standard disposable pattern. Override and implement this
        ///   method in subclasses to release their resources too.
        /// </summary>
        /// <param name = "disposing">If true, the Dispose() method has been called, otherwise destructor has</param>
        protected virtual void Dispose(Boolean disposing)
        {
        }

        #endregion

        #region IADFarm methods

        /// <summary>
        /// Every mutating operation below throws ADSupportException with InvalidOperation, wrapping
        /// a NotImplementedException, because this farm's membership comes only from the list given
        /// to Initialize.
        /// </summary>
        public void AddControllerToFarm(string controllerDN)
        {
            Log.TraceErr("VDARegistryBasedFarm - AddControllerToFarm not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot add controllers to a registry-based farm"));
        }

        public void RemoveControllerFromFarm(string controllerDN)
        {
            Log.TraceErr("VDARegistryBasedFarm - RemoveControllerFromFarm not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot remove controllers from a registry-based farm"));
        }

        public void UpdateControllerScp(string controllerDN, IList<RegistrarEndpointInfo> wcfEndpoints)
        {
            Log.TraceErr("VDARegistryBasedFarm - UpdateControllerScp not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot update controller SCP in a registry-based farm"));
        }

        public void DisableStaleScpsForCurrentController()
        {
            Log.TraceErr("VDARegistryBasedFarm - DisableStaleScpsForCurrentController not implemented");
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot disable controllers SCP's in a registry-based farm"));
        }

        /// <summary>
        /// Also throws, so callers must not read this property on this farm type.
        /// </summary>
        public string CurrentMachineDN 
        {
            get
            {
                Log.TraceErr("VDARegistryBasedFarm - CurrentMachineDN not implemented");
                throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot retrieve controllers CN in a registry-based farm"));
            }
        }


        public IList<ADControllerInfo> FindControllers()
        {
            Log.TraceEntryExit("VDARegistryBasedFarm - FindControllers - entry");

            // Returns the shared list itself, not a copy; it is null if Initialize has not yet
            // built any controller.
            return m_controllerInfoList;
        }

        public ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler)
        {
            Log.TraceEntryExit("VDARegistryBasedFarm - returning server authorization manager - entry");

            // Passes the method rather than a list, so each time the manager calls it, it gets
            // whatever SID list was stored most recently, including one from a later Initialize.
            return new SidBasedAuthorizationManager(FarmFetchCurrentSidList);
        }

        #endregion

        public List<SecurityIdentifier> FarmFetchCurrentSidList()
        {
            // Taking the lock pairs this read with the locked writes in Initialize and
            // CreateControllerInfo; the caller gets the stored list instance, which may be null.
            lock (m_ControllerSidLock)
            {
                return m_controllerSids;
            }
        }

        #region IADFarm Implementation

        public SecurityIdentifier ControllersGroupSid
        {
            // This farm has no controllers group, so callers get null and must rely on the SID
            // list instead.
            get { return null; }
        }

        #endregion

        #region Initialization

        public void Initialize(ReadOnlyCollection<string> ddcs, int port, ReadOnlyCollection<string> sids, string endpointPattern, bool supportMultipleForestEnvironment)
        {
            // Flow: with hard-coded SIDs, the names are used as given and the SIDs are parsed;
            // without them, each name is expanded through DNS and, in a multi-forest setup, mapped
            // to an account SID; otherwise SIDs come from the directory later.
            Log.TraceEntryExit("VDARegistryBasedFarm - Initialize - entry ListOfDDCs Changed: {0}",m_ListOfDDCsChanged);

            if (m_ListOfDDCsChanged)
            {
                // Build the new list of DDCs...
                List<string> controllers = null;
                // Stays null when neither hard-coded SIDs nor multi-forest mapping apply, which
                // sends CreateControllerInfo down the directory-lookup path.
                List<SecurityIdentifier> initialSids = null;
                if (null != ddcs)
                {
                    foreach (string ddc in ddcs)
                    {
                        Log.TraceMsg(string.Format(CultureInfo.InvariantCulture, "\t{0}", ddc));
                    }

                    controllers = new List<string>();
                    if (null != sids)
                    {
                        Log.TraceMsg("VDARegistryBasedFarm: found hard-coded list of SIDs:");
                        List<SecurityIdentifier> sidList = new List<SecurityIdentifier>();
                        // Names are taken as given here, with no DNS lookup.
                        controllers.AddRange(ddcs);
                        foreach (string sid in sids)
                        {
                            Log.TraceMsg(string.Format(CultureInfo.InvariantCulture, "\t{0}", sid));
                            try
                            {
                                // A string that does not parse is logged and dropped; if every one
                                // fails, the list is empty and CreateControllerInfo falls back to
                                // directory lookups.
                                sidList.Add(new SecurityIdentifier(sid));
                                Log.TraceMsg("Sid is valid");
                            }
                            catch (Exception e)
                            {
                                Log.TraceMsg("Sid is invalid\n{0}", e);
                            }
                        }
                        initialSids = sidList;
                    }
                    else
                    {
                        foreach (string ddc in ddcs)
                        {
                            try
                            {
                                // The resolved host name and all aliases are kept, and the
                                // configured name too if it is not already among them; a name that
                                // does not resolve is dropped entirely.
                                IPHostEntry hostEntry = Dns.GetHostEntry(ddc);
                                controllers.Add(hostEntry.HostName);
                                Log.TraceMsg("ddc {0} got dns {1}", ddc, hostEntry.HostName);
                                controllers.AddRange(hostEntry.Aliases);
                                foreach (string alias in hostEntry.Aliases)
                                {
                                    Log.TraceMsg("ddc {0} got dns alias {1}", ddc, alias);
                                }
                                if (!controllers.Contains(ddc))
                                    controllers.Add(ddc);
                            }
                            catch (Exception)
                            {
                                Log.TraceErr("Failed to find '{0}' in DNS; discarding from list.", ddc);
                            }
                        }

                        if (supportMultipleForestEnvironment)
                        {
                            Log.TraceMsg("VDARegistryBasedFarm: mapping hard-coded list of DDCs to SIDs:");
                            List<SecurityIdentifier> sidList = new List<SecurityIdentifier>();
                            List<string> badDdcs = new List<string>();
                            foreach (string ddc in controllers)
                            {
                                // Splits a fully qualified name into labels; a single-label name
                                // cannot be mapped and is dropped.
                                String[] nameParts = (ddc).Split(new char[] { '.' });
                                if (nameParts.Length > 1)
                                {
                                    // Builds a domain\machine$ account name from the first two
                                    // labels, for example ddc1.corp.local becomes corp\ddc1$.
                                    string sAMAccountName = nameParts[1] + "\\" + nameParts[0] + "$";
                                    Log.TraceMsg("converting FQDN {0} to {1}", ddc, sAMAccountName);
                                    try
                                    {
                                        NTAccount account = new NTAccount(sAMAccountName);
                                        // Translation asks the account database for the machine
                                        // account's SID; a failure drops this name from the
                                        // controller list.
                                        SecurityIdentifier sid = account.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                                        sidList.Add(sid);
                                        Log.TraceMsg("Mapped {0} to SID {1}", sAMAccountName, sid.ToString());
                                    }
                                    catch (Exception e)
                                    {
                                        badDdcs.Add(ddc);
                                        Log.TraceMsg("Failed to map DDC {0} to SID\n{1}", ddc, e);
                                    }
                                }
                                else
                                {
                                    badDdcs.Add(ddc);
                                    Log.TraceMsg("Can't map DDC {0} to SID\n", ddc);
                                }
                            }

                            // Remove any bad DDCs (no SAM Account)...
                            if (badDdcs.Count > 0)
                            {
                                foreach (string ddc in badDdcs)
                                {
                                    // Removes every copy of a failed name that precedes the first,
                                    // since the DNS step can add the same name more than once.
                                    controllers.Remove(ddc);
                                }
                            }
                            // A non-empty list here makes CreateControllerInfo skip the directory
                            // and use these SIDs.
                            initialSids = sidList;
                        }
                    }
                    if (!string.IsNullOrEmpty(endpointPattern))
                    {
                        Log.TraceMsg("VDARegistryBasedFarm: found endpoint pattern:\n{0}", endpointPattern);
                        // Check the endpoint pattern is valid...
                        try
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(RegistrarEndpointInfo));
                            // A trial deserialization only checks that the pattern is well-formed;
                            // the result is discarded and it is parsed again per controller later.
                            serializer.Deserialize(new StringReader(endpointPattern));
                        }
                        catch (Exception e)
                        {
                            // Clearing the pattern makes CreateControllerInfo use the default
                            // address, binding and contract.
                            endpointPattern = null;
                            Log.TraceMsg("VDARegistryBasedFarm: Endpoint pattern is not valid. Defaults will be tried.\n{0}", e);
                        }
                    }

                    CreateControllerInfo(controllers, initialSids, port, endpointPattern, supportMultipleForestEnvironment);
                }
                else
                {
                    lock (m_ControllerSidLock)
                    {
                        // With no controller list the SID list becomes null, while the controller
                        // info list from an earlier build is kept.
                        m_controllerSids = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one ADControllerInfo per usable name, each with a single registrar endpoint, then
        /// publishes the info list and SID list; it uses either the given SIDs or SIDs read from
        /// the global catalog.
        /// </summary>
        private void CreateControllerInfo(IList<String> controllers, List<SecurityIdentifier> hardcodedSIDs, int port, string endpointPattern, bool supportMultipleForestEnvironment)
        {
            Log.TraceMsg("Creating controller info for {0} controllers", controllers.Count);
            List<ADControllerInfo> controllerInfoList = new List<ADControllerInfo>();
            List<SecurityIdentifier> controllerSids;

            // If an endpoint pattern was supplied, pull in a serializer ready to convert it into registrar addresses...
            XmlSerializer serializer = string.IsNullOrEmpty(endpointPattern) ? null : new XmlSerializer(typeof(RegistrarEndpointInfo));

            // An empty hard-coded list counts as none, so the directory is queried instead.
            if (null != hardcodedSIDs && hardcodedSIDs.Count > 0)
            {
                // We have a DDC list, but no need to query AD...
                controllerSids = hardcodedSIDs;
                foreach (var controller in controllers)
                {
                    ADControllerInfo controllerInfo = new ADControllerInfo();
                    Log.TraceMsg("Using SIDs from registry, faking up entry...", controller);
                    controllerInfo.ControllerDN = "Fake DN";
                    controllerInfo.ControllerDns = controller;
                    controllerInfo.ControllerName = controller;
                    // Each faked entry gets the built-in Administrators SID, but the published SID
                    // list is the hard-coded one, not these per-entry values.
                    controllerInfo.ControllerSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                    RegistrarEndpointInfo rei;
                    if (null == serializer)
                    {
                        Log.TraceMsg("No endpoint pattern found, using defaults");
                        // No registry-specified format string for this controller, so use the default...
                        rei = new RegistrarEndpointInfo();
                        // The default address takes the DNS name at {0} and the port at {1}.
                        rei.Address = string.Format(CultureInfo.InvariantCulture, DEFAULT_REGISTRAR_ADDRESS_FORMAT,controllerInfo.ControllerDns, port);
                        rei.Binding = DEFAULT_REGISTRAR_BINDING;
                        rei.Contract = DEFAULT_REGISTRAR_CONTRACT;
                    }
                    else
                    {
                        // Use the controller-supplied format string to fill in gaps in the endpoint pattern...
                        rei = (RegistrarEndpointInfo)serializer.Deserialize(new StringReader(endpointPattern));
                        // Deserializing again for each controller gives every entry its own
                        // endpoint object; the pattern's Address is itself a format string, filled
                        // with the DNS name at {0} and the port at {1}.
                        rei.Address = string.Format(CultureInfo.InvariantCulture, rei.Address, controllerInfo.ControllerDns, port);
                    }

                    controllerInfo.ControllerRegistrarInfo.Add(rei);
                    controllerInfoList.Add(controllerInfo);
                    Log.TraceMsg("Adding controller to list: {0}, {1}, {2}", controllerInfo.ControllerDns, controllerInfo.ControllerName, controllerInfo.ControllerRegistrarInfo[0].Address);
                }
            }
            else
            {
                // No hardcoded SIDs, so we have to query AD for info about the controllers we've been told about within our registry...
                controllerSids = new List<SecurityIdentifier>();

                // Searches the global catalog of the computer's own forest; the three using blocks
                // release the domain, catalog and searcher in reverse order.
                using (Domain domain = Domain.GetComputerDomain())
                using (GlobalCatalog globalCatalog = domain.Forest.FindGlobalCatalog())
                using (DirectorySearcher directorySearcher = globalCatalog.GetDirectorySearcher())
                {
                    directorySearcher.PropertiesToLoad.Clear();
                    // Only these four attributes are read from each result later.
                    directorySearcher.PropertiesToLoad.AddRange(new String[] { "objectSid", "distinguishedName", "name", "dNSHostName" });

                    // Remembers the SID added most recently, so a name that resolves to the same
                    // machine as the one just before it is skipped.
                    SecurityIdentifier lastSid = null;

                    foreach (string controller in controllers)
                    {
                        SecurityIdentifier controllerSid = null;
                        SearchResult result = null;
                        String[] nameParts = controller.Split(new char[] { '.' });
                        /* HACK: Because AD has a bug with filters against truncated CN attribute value, we cut off 15 characters at most. */
                        int nameLengthToUse = Math.Min(nameParts[0].Length, 15);
                        // The search matches on cn using at most the first 15 characters of the
                        // first label, escaped; a 24-character label is cut to its first 15.
                        directorySearcher.Filter = "(&(objectCategory=computer)(cn=" + EscapeLdapFilterValue(nameParts[0].Substring(0, nameLengthToUse)) + "))";
                        Log.TraceMsg("Attempting to validate controller {0} by looking up {1} filter in AD", nameParts[0], directorySearcher.Filter);
                        
                        foreach (SearchResult searchResult in directorySearcher.FindAll())
                        {
                            // A result with no dNSHostName gives null, which never equals the
                            // controller name, so it is passed over.
                            string dnsName = searchResult.Properties["dNSHostName"].Count > 0 ? searchResult.Properties["dNSHostName"][0].ToString() : null;
                            if (string.Equals(dnsName, controller, StringComparison.OrdinalIgnoreCase))	//Both machine controller name and DNS name __should be__ case-insensitive
                            {
                                try
                                {
                                    result = searchResult;
                                    // objectSid holds the binary SID, read from offset 0.
                                    controllerSid = new SecurityIdentifier(result.Properties["objectSid"][0] as byte[], 0 /*offset*/);
                                    Log.TraceMsg("Obtained controller SID: {0}", controllerSid.Value);
                                    // Stops at the first result whose DNS name matches; if the SID
                                    // cannot be parsed, result is already set, so the name counts
                                    // as found with a null SID and later results are still
                                    // checked.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    Log.TraceErr("Failed to obtain controller SID\n{0}", ex);
                                }
                            }
                        }

                        // A second search runs only when the cn search found no matching DNS name.
                        if (result == null)
                        {
                            // Try looking for this name given a wildcard search (which is needed for truncation - default truncated length is 15 characters
                            // When we made a registration, we applied some naming rules to a host name, so here we apply the same rule to a registered host name.
                            directorySearcher.Filter = "(&(objectCategory=computer)(dNSHostName=" + EscapeLdapFilterValue(nameParts[0]) + "*))";
                            Log.TraceMsg("Attempting to validate controller {0} by looking up {1} filter in AD", nameParts[0], directorySearcher.Filter);

                            foreach (SearchResult searchResult in directorySearcher.FindAll())
                            {
                                string dnsName = searchResult.Properties["dNSHostName"][0].ToString();
                                if (string.Equals(dnsName, controller, StringComparison.OrdinalIgnoreCase))	//Both machine controller name and DNS name __should be__ case-insensitive
                                {
                                    try
                                    {
                                        result = searchResult;
                                        controllerSid = new SecurityIdentifier(result.Properties["objectSid"][0] as byte[], 0 /*offset*/);
                                        Log.TraceMsg("Obtained controller SID from DNS hostname search: {0}", controllerSid.Value);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.TraceErr("Failed to obtain controller SID from DNS hostname search\n{0}", ex);
                                    }
                                }
                            }
                        }

                        // Any exception while reading attributes or building the endpoint skips
                        // only this controller.
                        try
                        {
                            ADControllerInfo controllerInfo = new ADControllerInfo();
                            if (result == null)
                            {
                                // In a multi-forest setup a name not found in the directory is
                                // still kept, with the built-in Administrators SID, and that SID
                                // is added to the published list; otherwise the name is skipped.
                                if(supportMultipleForestEnvironment)
                                { 
                                    Log.TraceMsg("Failed to find controller {0} in AD, faking up entry...", controller);
                                    controllerInfo.ControllerDN = "Fake DN";
                                    controllerInfo.ControllerDns = controller;
                                    controllerInfo.ControllerName = controller;
                                    controllerSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                                }
                                else
                                {
                                    Log.TraceErr("Failed to find controller {0} in AD, skipping...", controller);
                                    continue;
                                }
                            }
                            else
                            {
                                // Only a match with the entry just before is skipped; the same
                                // machine appearing again later, or a lost SID, is not caught by
                                // this check.
                                if ((null != lastSid) && (controllerSid == lastSid))
                                {
                                    // Controller names come in pairs and we want only one...
                                    continue;
                                }

                                if (null != controllerSid)
                                {
                                    lastSid = controllerSid;
                                }

                                Log.TraceMsg("AD object found");
                                // These three attributes are read without a count check; an empty
                                // one throws and is handled by the catch below.
                                controllerInfo.ControllerDN = result.Properties["distinguishedName"][0].ToString();
                                controllerInfo.ControllerDns = result.Properties["dNSHostName"][0].ToString();
                                controllerInfo.ControllerName = result.Properties["name"][0].ToString();
                            }

                            controllerInfo.ControllerSid = controllerSid;

                            RegistrarEndpointInfo rei;
                            if (null == serializer)
                            {
                                Log.TraceMsg("No endpoint pattern found, using defaults");
                                // No registry-specified format string for this controller, so use the default...
                                rei = new RegistrarEndpointInfo();
                                rei.Address = string.Format(CultureInfo.InvariantCulture, DEFAULT_REGISTRAR_ADDRESS_FORMAT, controllerInfo.ControllerDns, port);
                                rei.Binding = DEFAULT_REGISTRAR_BINDING;
                                rei.Contract = DEFAULT_REGISTRAR_CONTRACT;
                            }
                            else
                            {
                                // Use the controller-supplied format string to fill in gaps in the endpoint pattern...
                                rei = (RegistrarEndpointInfo)serializer.Deserialize(new StringReader(endpointPattern));
                                rei.Address = string.Format(CultureInfo.InvariantCulture, rei.Address, controllerInfo.ControllerDns, port);
                            }

                            controllerInfo.ControllerRegistrarInfo.Add(rei);
                            controllerInfoList.Add(controllerInfo);
                            Log.TraceMsg("Adding controller to list: {0}, {1}, {2}", controllerInfo.ControllerDns, controllerInfo.ControllerName, controllerInfo.ControllerRegistrarInfo[0].Address);
                            // The SID list receives one entry per stored controller, in the same
                            // order as the info list.
                            controllerSids.Add(controllerSid);
                        }
                        catch (Exception ex)
                        {
                            Log.TraceMsg("Failed to get sufficient information for controller ({0}) in AD, skipping...\n{1}", controller, ex);
                        }
                    }
                }
            }

            if (controllerInfoList.Count > 0)
            {
                // An empty build leaves the previous info list in place, so FindControllers keeps
                // returning earlier controllers while the SID list below is replaced.
                m_controllerInfoList = controllerInfoList;
            }

            lock (m_ControllerSidLock)
            {
                // The SID list is published under the lock so authorization readers always see a
                // whole list; it replaces the old one even when it is empty.
                m_controllerSids = controllerSids;
            }
        }

        /// <summary>
        ///   Escapes the characters that have a special meaning inside an LDAP filter value.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Each of the five special characters becomes a backslash plus its two-digit hex code,
            // so a*b becomes a\2ab and cannot widen or break the filter.
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        #endregion
    }
}
