using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceModel;
using System.Xml.Serialization;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Class exposing farm wide Active Directory functionality to
    /// a broker controller.
    /// Functionality includes:
    /// 1) Maintaining SCSs/SCPs required by WCF contract
    /// 2) Caching values like farm name
    /// </summary>
    class ADFarm : IADFarm, IDisposable
    {
        /// <summary>
        /// Initialize the class and set the base OU DirectoryEntry.
        /// </summary>
        /// <param name="farmOU">Base OU</param>
        /// <param name="provider">Instance of active directory provider</param>
        public ADFarm(DirectoryEntry farmOU, ADProvider provider)
        {
            if (farmOU == null)
            {
                throw new ArgumentNullException("farmOU");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            m_baseOU = farmOU;
            m_provider = provider;
            // Verification runs in the constructor, so an ADFarm is only created for an OU that
            // has the expected containers and farm keywords.
            VerifyBaseOUStructure();
        }

        /// <summary>
        /// Initialize the class and set the base OU DirectoryEntry.
        /// </summary>
        /// <param name="farmOU">Base OU</param>
        /// <param name="provider">Instance of active directory provider</param>
        /// <param name="serversGroup">Controllers group</param>
        public ADFarm(DirectoryEntry farmOU, ADProvider provider, DirectoryEntry serversGroup)
        {
            if (farmOU == null)
            {
                throw new ArgumentNullException("farmOU");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (serversGroup == null)
            {
                throw new ArgumentNullException("serversGroup");
            }
            m_baseOU = farmOU;
            m_provider = provider;
            m_serversGroup = serversGroup;
            // The given group is kept, so verification looks up only the RegistrationServices
            // container and the Farm SCP.
            VerifyBaseOUStructure();
        }

        /// <summary>
        /// Destructor to ensure that all resources are released.
        /// </summary>
        ~ADFarm()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        /// <summary>
        /// Called from the dispose pattern to close/dispose of the
        /// object, and mark that the Dispose method has been called
        /// so that the object can be cleaned up properly.
        /// Needs to be virtual to let inherited object override
        /// if needed.
        /// </summary>
        /// <param name="disposing">Were we called from Dispose() or the destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            // The DirectoryEntry objects are closed only on an explicit Dispose. The finalizer
            // path leaves them alone because they may already have been finalized.
            if(disposing)
            {
                m_serversGroup.Close();
                m_serversGroup = null;

                m_registrationServicesContainer.Close();
                m_registrationServicesContainer = null;

                m_baseOU.Close();
                m_baseOU = null;
            }
        }

        /// <summary>
        /// Disposes of object for public callers
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Add the Farm Members nested group to the Servers group.
        /// Add the DDC registrar SCP to the Servers group.
        /// Add the ddc security group to the DDC registrar SCP.
        /// </summary>
        /// <param name="controllerDN">Controller DistinguishedName</param>
        public void AddControllerToFarm(string controllerDN)
        {
            Log.TraceEntryExit("AddControllerToFarm - Enter");

            PropertyValueCollection serversCollection = m_serversGroup.Properties["member"];

            // add to farm members group
            if (serversCollection.Contains(controllerDN))
            {
                Log.TraceErr("Controller {0} is already member of Servers group", controllerDN);
            }
            else
            {
                try
                {
                    serversCollection.Add(controllerDN);
                    m_serversGroup.CommitChanges();
                    Log.TraceMsg("Controller {0} added to Servers group", controllerDN);
                }
                catch (DirectoryServicesCOMException e)
                {
                    Log.TraceMsg("Exception while adding controller {0} to farm\n{1}", controllerDN, e);
                    throw new ADSupportException(ADSupportError.FailedToAddControllerToServersGroup, controllerDN, e);
                }
            }

            SecurityIdentifier controllerSid = m_provider.FindObjectSid(controllerDN);
            try
            {
                // create a unique scp identifier
                string scpCommonName = m_provider.FindObjectGuid(controllerDN);

                // create scp
                using(DirectoryEntry scp = CreateControllerScp(m_registrationServicesContainer, scpCommonName))
                {
                    // Grant access to SCP
                    scp.Options.SecurityMasks = SecurityMasks.Dacl;
                    // These rights go to the controller's own account on its SCP. WriteProperty is
                    // what lets that controller rewrite url and serviceDNSName in
                    // UpdateControllerScp.
                    ActiveDirectoryRights rights = ActiveDirectoryRights.ReadControl | 
                                    ActiveDirectoryRights.ListChildren | 
                                    ActiveDirectoryRights.ReadProperty | 
                                    ActiveDirectoryRights.WriteProperty | 
                                    ActiveDirectoryRights.ListObject;

                    Log.TraceMsg("AddControllerToFarm: adding access rule to SCP for {0}", (object)controllerSid);
                    scp.ObjectSecurity.AddAccessRule(new ActiveDirectoryAccessRule(controllerSid, rights, AccessControlType.Allow));

                    scp.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                Log.TraceMsg("Failed to create SCP for {0}\n{1}", controllerDN, e);
                // Undoes the group membership added above, so a controller whose SCP could not be
                // created or secured is not left in the Controllers group. Only
                // DirectoryServicesCOMException triggers this rollback.
                m_serversGroup.Properties["member"].Remove(controllerDN);
                m_serversGroup.CommitChanges();
                throw new ADSupportException(ADSupportError.FailedToPublishScp, controllerDN, e);
            }

            Log.TraceEntryExit("AddControllerToFarm - Exit");
        }

        /// <summary>
        /// Remove the Farm Members nested group from the Servers group.
        /// Remove the DDC registrar SCP from the Servers group.
        /// Remove the ddc security group from the DDC registrar SCP.
        /// </summary>
        /// <param name="controllerDN">Controller DistinguishedName</param>
        public void RemoveControllerFromFarm(string controllerDN)
        {
            Log.TraceEntryExit("Removing Controller {0} - Enter", controllerDN);

            // remove from farm members group
            try
            {
                m_serversGroup.Properties["member"].Remove(controllerDN);
                m_serversGroup.CommitChanges();
            }
            catch (DirectoryServicesCOMException e)
            {
                Log.TraceMsg("Controller {0} could not be removed from Servers group membership\n{1}", controllerDN, e);
                throw new ADSupportException(ADSupportError.FailedToRemoveScp, e);
            }

            // remove SCP
            try
            {
                string controllerScpCommonName = m_provider.FindObjectGuid(controllerDN);

                using(DirectoryEntry scp = m_registrationServicesContainer.Children.Find("CN=" + controllerScpCommonName))
                {
                    m_registrationServicesContainer.Children.Remove(scp);
                    m_registrationServicesContainer.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                Log.TraceMsg("Error removing controller's SCP\n{0}", e);
                throw new ADSupportException(ADSupportError.FailedToRemoveScp, e);
            }

            Log.TraceEntryExit("RemoveControllerFromFarm - Exit");
        }

        /// <summary>
        /// Update the controller's SCP is updated. If the scp url
        /// and service name do not match those provided at run time,
        /// they are updated. (for upgrade support)
        /// </summary>
        /// <param name="controllerDN">Controller DistinguishedName</param>
        /// <param name="wcfEndpoints">IP address and port the controller should use</param>
        public void UpdateControllerScp(string controllerDN, IList<RegistrarEndpointInfo> wcfEndpoints)
        {
            Log.TraceEntryExit("UpdateControllerScp for {0}", controllerDN);
            try
            {
                using(DirectoryEntry controller = new DirectoryEntry("LDAP://" + controllerDN))
                {
                    controller.RefreshCache();

                    // The SCP is found by the controller object's GUID in its default string form,
                    // which must match the name given when the SCP was created.
                    using(DirectoryEntry scp = m_registrationServicesContainer.Children.Find("CN=" + controller.Guid.ToString()))
                    {
                        bool updateScp = false;
                        String currentEndpointNAme = (String)scp.Properties["url"].Value;
                        String expectedEndpointName = RegistrarEndpointInfoListToString(wcfEndpoints);

                        // A case-insensitive string match is checked first. Only when it fails are
                        // both lists parsed and compared element by element, so XML that differs
                        // only in element order does not force a write.
                        if (String.Compare(currentEndpointNAme, expectedEndpointName, StringComparison.InvariantCultureIgnoreCase) != 0)
                        {
                            // try and deserialize the endpoint and compare it. This only works if we were doing a two way comparison,
                            // in which case we are only checking if the current endpoint bindings are still in use.
                            IList<RegistrarEndpointInfo> currentEndpoints = null;
                            try
                            {
                                currentEndpoints = StringToRegistrarEndpointInfoList(currentEndpointNAme);
                                updateScp = !EndpointListsAreEquivalent(currentEndpoints, wcfEndpoints);
                            }
                            catch
                            {
                                // If the stored url cannot be parsed, the SCP is always rewritten.
                                updateScp = true;
                            }
                        }

                        // Deterimine if the DNS name is the same as expected
                        String currentServiceName  = (String)scp.Properties["serviceDnsName"].Value;
                        // With no endpoints, the expected url is null and the expected DNS name is
                        // empty. So a controller that publishes nothing has both values cleared.
                        String expectedServiceName = (wcfEndpoints == null || wcfEndpoints.Count == 0) ? String.Empty : ((String)controller.Properties["dNSHostName"].Value);
                        
                        // Don't bother with this one if we have already decided to update the SCP based on the url name
                        if (!updateScp)
                        {
                            try
                            {
                                updateScp = !(String.Compare(currentServiceName, expectedServiceName, StringComparison.InvariantCultureIgnoreCase) == 0);
                            }
                            catch
                            {
                                updateScp = true;
                            }
                        }

                        if (updateScp)
                        {
                            // Both attributes are written together whenever either one differs.
                            // LDAP attribute names are case-insensitive, so serviceDNSName names
                            // the same attribute as serviceDnsName read above.
                            scp.Properties["url"].Value            = expectedEndpointName;
                            scp.Properties["serviceDNSName"].Value = expectedServiceName;
                            scp.CommitChanges();
                        }
                    }
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                Log.TraceMsg("Error updating controller's SCP\n{0}", e);
                throw new ADSupportException(ADSupportError.FailedToUpdateScp, controllerDN, e);
            }

            Log.TraceEntryExit("UpdateControllerScp for {0} successful", controllerDN);
        }

        /// <summary>
        /// Get all controllers in farm.
        /// </summary>
        /// <returns>List of controllers in the farm</returns>
        public IList<ADControllerInfo> FindControllers()
        {
            List<ADControllerInfo> controllers = new List<ADControllerInfo>();
            Log.TraceEntryExit("FindControllers - entry");
            using(DirectorySearcher searcher = new DirectorySearcher(m_baseOU))
            {
                // A nonzero PageSize turns on paged search, so more results than the server's size
                // limit can be returned.
                searcher.PageSize = 1000;
                const string DDC_SERVICE_CONNECTION_POINT_KEYWORDS = "CC071D3E-773B-A7C1-BC8979313FAE";
                const string DDC_KEYWORD_1                         = "0A1988B8-9B6F-4CA0-BBA4-6C7BD4D020B4";
                string farmScpKeyword = "XDFarm:" + m_farmFriendlyName;
                // The filter requires all three keywords. The farm keyword limits the results to
                // this farm's SCPs, since other farms can sit under the same subtree.
                searcher.Filter = @"(&(objectCategory=serviceConnectionPoint)(keywords="
                    + DDC_SERVICE_CONNECTION_POINT_KEYWORDS + ")(keywords=" + DDC_KEYWORD_1 + ")(keywords=" + farmScpKeyword + "))";
                searcher.SearchScope = SearchScope.Subtree;

                using(SearchResultCollection searchColl = searcher.FindAll())
                {

                Log.TraceMsg("Found {0} controller SCPs for farm {1}", searchColl.Count, m_farmFriendlyName);

                // Create and populate a controller object for each
                // SearchResult
                foreach (SearchResult searchResult in searchColl)
                {
                    //crete controller object and populate the DDC registrar properties
                    ADControllerInfo controller = new ADControllerInfo();

                    if (searchResult.Properties.Contains("url"))
                    {
                        controller.ControllerRegistrarInfo.Clear();
                        controller.ControllerRegistrarInfo.AddRange(StringToRegistrarEndpointInfoList(searchResult.Properties["url"][0].ToString()));
                    }

                    // Get controller info for each SCP
                    try
                    {
                        // The SCP name is the controller's object GUID, so it is parsed back into
                        // a Guid to bind to the controller account.
                        string name = searchResult.Properties["name"][0].ToString();
                        using(var controllerDE = m_provider.BindToObject(new Guid(name)))
                        {
                            controllerDE.RefreshCache();

                            // get the information for each search result into the controller...
                            controller.ControllerName = controllerDE.Name.ToString().Substring(3);
                            controller.ControllerDN   = controllerDE.Properties["distinguishedName"].Value.ToString();
                            controller.ControllerDns  = controllerDE.Properties["dNSHostName"].Value.ToString();
                            controller.ControllerSid  = new SecurityIdentifier((byte[])controllerDE.Properties["objectSid"].Value, 0);

                            controllers.Add(controller);
                        }
                    }
                    catch (DirectoryServicesCOMException e)
                    {
                        Log.TraceMsg("The controller for SCP {0} cannot be found\n{1}", searchResult.Properties["name"][0], e);
                    } // end try/catch
                }
                }
            }
            Log.TraceEntryExit("FindControllers found {0} controllers exiting", controllers.Count);
            return controllers;
        }

        /// <summary>
        /// Get the authorization manager for this farm
        /// </summary>
        /// <param name="unauthorizedUserHandler"></param>
        /// <returns>Service Authorization Manager.</returns>
        public ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler)
        {
            // Callers are authorized against membership of the Controllers group held by this
            // farm.
            return new DirectoryGroupAuthorizationManager(m_serversGroup, unauthorizedUserHandler);
        }

        /// <summary>
        /// Get the security identifier of the Controllers group
        /// </summary>
        public SecurityIdentifier ControllersGroupSid
        {
            get
            {
                // The SID is read once and then cached. If the read fails, null is returned and
                // the read is tried again on the next access.
                if (m_serversGroupSid == null)
                {
                    try
                    {
                        byte[] serversGroupSecurityIdentifierData = m_serversGroup.Properties["objectSid"][0] as byte[];
                        // we need to convert this byte array to a printable string that represents SIE..
                        // Do this by creating a SecurityIdentifier and use it to get the string..
                        m_serversGroupSid = new SecurityIdentifier(serversGroupSecurityIdentifierData, 0);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceMsg("Failed to get SID for 'Controllers' AD security group: {0}", ex);
                    }
                }
                return m_serversGroupSid;
            }
        }

        /// <summary>
        /// If a current controller has already published a registrar SCP on 
        /// each running of the controller, this command ensures that all but the first 
        /// SCP will be marked as disabled so that they do not show up when 
        /// searching for controllers to authenticate or client to admin
        /// </summary>
        public void DisableStaleScpsForCurrentController()
        {
            try
            {
                // Failures are only logged and never reach the caller.
                m_provider.DisableStaleScpsForController(CurrentMachineDN, m_registrationServicesContainer);

            }
            catch (Exception e)
            {
                Log.TraceMsg("An error occurred disabling stale scps\n {0}", e);
            }
            
        }

        /// <summary>
        /// Get the controller distinguished name of caller
        /// </summary>
        public string CurrentMachineDN
        {
            get
            {
                // Cached after the first lookup. A null or empty result is looked up again on the
                // next access.
                if (string.IsNullOrEmpty(m_thisMachinesDN))
                {
                    m_thisMachinesDN = m_provider.FindThisComputerDN();
                }
                return m_thisMachinesDN;
            }
        }

        /// <summary>
        /// Converts a list of RegistrarEndpoints into a storable string form
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public static string RegistrarEndpointInfoListToString(IList<RegistrarEndpointInfo> wcfEndpointList)
        {
            // Null or empty input gives null rather than an empty XML list. When written to url,
            // that clears the attribute.
            if (wcfEndpointList == null || wcfEndpointList.Count == 0)
            {
                return null;
            }
            
            // The serializer is typed to List<RegistrarEndpointInfo>, so any other IList is copied
            // into a List first. The stored XML must have the type that
            // StringToRegistrarEndpointInfoList deserializes.
            List<RegistrarEndpointInfo> endpointList = wcfEndpointList as List<RegistrarEndpointInfo> ?? new List<RegistrarEndpointInfo>(wcfEndpointList);
            XmlSerializer serializer = new XmlSerializer(typeof(List<RegistrarEndpointInfo>));

            using (TextWriter textWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(textWriter, endpointList);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Checks that each element of the updated is included in the old, and each element in the current are included in the updated. Note that typical
        /// comparisons performed using .Equals do not work as expected since the ReistrarEndpointMetadata will have a different gid from the endpoint
        /// built on broker startup.
        /// </summary>
        public static bool EndpointListsAreEquivalent(IList<RegistrarEndpointInfo> current, IList<RegistrarEndpointInfo> updated)
        {
            // A null list on either side counts as not equivalent, which makes UpdateControllerScp
            // rewrite the SCP.
            if (current == null || updated == null)
            {
                return false;
            }

            if (current.Count != updated.Count)
            {
                return false;
            }

            // first get the serialized form of an element
            XmlSerializer serializer = new XmlSerializer(typeof(RegistrarEndpointInfo));
            
            // then populate a dictionary with whether it is accounted for. Again we are doing this with the serialized version since a naieve comparison
            // doesn't work as expected
            Dictionary<String, bool> accountedFor = new Dictionary<string, bool>();
            StringBuilder sb;

            // One writer is reused for every element. Setting sb.Length to 0 clears its buffer, so
            // each key holds exactly one element's XML.
            using(StringWriter textWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                sb = textWriter.GetStringBuilder();
                foreach (RegistrarEndpointInfo endpoint in current)
                {
                    serializer.Serialize(textWriter, endpoint);
                    accountedFor[sb.ToString()] = false;
                    sb.Length = 0;
                }

                foreach (RegistrarEndpointInfo endpoint in updated)
                {
                    serializer.Serialize(textWriter, endpoint);
                    String key = sb.ToString();
                    // Elements of updated that are not in current are ignored here. The
                    // equal-count check above is what keeps extra elements from passing.
                    if (accountedFor.ContainsKey(key))
                    {
                        accountedFor[key] = true;
                    }
                    sb.Length = 0;
                }
            }

            // True only when every distinct serialized element of current was also produced from
            // updated.
            return accountedFor.Values.All(x => x);
        }

        /// <summary>
        /// Get list of registrar endpoints
        /// </summary>
        public static IList<RegistrarEndpointInfo> StringToRegistrarEndpointInfoList(string endpointXml)
        {
            List<RegistrarEndpointInfo> endpointList = new List<RegistrarEndpointInfo>();
            // Null or empty XML gives an empty list, never null. Malformed XML is logged and
            // rethrown to the caller.
            if (!String.IsNullOrEmpty(endpointXml))
            {
                // Serialize the endpoint to an xml string
                XmlSerializer serializer = new XmlSerializer(typeof(List<RegistrarEndpointInfo>));

                using (TextReader textReader = new StringReader(endpointXml))
                {
                    try
                    {
                        endpointList = (List<RegistrarEndpointInfo>)serializer.Deserialize(textReader);
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("An error has occured while reading registrar endpoint info.\n {0}", e);
                        throw;
                    }
                }
            }
            return endpointList;
        }

        #region Private members
        /// <summary>
        /// Create a SCP for a controller.
        /// Throws a unauthorized exception if controller doesn't have admin rights.
        /// Possible errors:
        /// 8333 if the OU where the SCP is being published to is invalid or does not exist.
        /// </summary>
        /// <param name="parent">DirectoryEntry object</param>
        /// <param name="scpCommonName">Common name </param>
        /// <returns></returns>
        private DirectoryEntry CreateControllerScp(
            DirectoryEntry parent,
            string scpCommonName)
        {
            Log.TraceEntryExit("ADSupportADProvider.PublishServiceConnectionPoint - Enter");

            DirectoryEntry scp;
            try
            {
                // An existing SCP is reused and keywords are added only when missing, so calling
                // AddControllerToFarm again for the same controller does not duplicate anything.
                scp = parent.Children.Find("CN=" + scpCommonName, "serviceConnectionPoint");
                Log.TraceMsg("Using already existing SCP for controller {0}", scpCommonName);

            }
            catch(DirectoryServicesCOMException e)
            {
                // Only extended error 8333, the not-found case in the summary above, leads to
                // creating the SCP. Any other directory error propagates to the caller.
                if (e.ExtendedError != 8333)
                {
                    throw;
                }

                Log.TraceMsg("Could not locate SCP '{0}' in '{1}'", scpCommonName, parent.Path);

                Log.TraceMsg("Creating SCP and saving SCP...");
                scp = parent.Children.Add("CN=" + scpCommonName, "serviceConnectionPoint");
                // Committed at once so the object exists in the directory before its keywords and
                // class name are written below.
                scp.CommitChanges();

                Log.TraceMsg("OK");
            }

            if (scp != null)
            {
                PropertyValueCollection scpKeywords = scp.Properties["keywords"];

                const string DDC_SERVICE_CONNECTION_POINT_KEYWORDS = "CC071D3E-773B-A7C1-BC8979313FAE";
                const string CLOUDBROKER_KEYWORD1  = "0A1988B8-9B6F-4CA0-BBA4-6C7BD4D020B4";
                const string XENDESKTOP_KEYWORD1   = "XenDesktop";
                const string OBROTRO_SYSTEM_KEYWORD = "Obrotro Systems Inc";
                // FindControllers filters on this farm keyword together with the two GUID-style
                // keywords. An SCP missing any of them does not show up for the farm.
                string farmScpKeyword = "XDFarm:" + m_farmFriendlyName;

                List<object> keywordsToAdd = new List<object>();

                if (!scpKeywords.Contains(CLOUDBROKER_KEYWORD1))
                {
                    keywordsToAdd.Add(CLOUDBROKER_KEYWORD1);
                }
                if (!scpKeywords.Contains(XENDESKTOP_KEYWORD1))
                {
                    keywordsToAdd.Add(XENDESKTOP_KEYWORD1);
                }
                if (!scpKeywords.Contains(farmScpKeyword))
                {
                    keywordsToAdd.Add(farmScpKeyword);
                }
                if (!scpKeywords.Contains(DDC_SERVICE_CONNECTION_POINT_KEYWORDS))
                {
                    keywordsToAdd.Add(DDC_SERVICE_CONNECTION_POINT_KEYWORDS);
                }
                if (!scpKeywords.Contains(OBROTRO_SYSTEM_KEYWORD))
                {
                    keywordsToAdd.Add(OBROTRO_SYSTEM_KEYWORD);
                }

                if (keywordsToAdd.Count > 0)
                {
                    scpKeywords.AddRange(keywordsToAdd.ToArray());

                    Log.TraceMsg("The following values will be added to the keywords field of the controller SCP:");
                    // This logs every keyword now on the SCP, including those already present, not
                    // only the ones just added.
                    foreach (var kw in scpKeywords)
                    {
                        Log.TraceMsg(kw.ToString());
                    }
                    
                }
                else
                {
                    Log.TraceMsg("The SCP already contains all necessary keywords");
                }

                Log.TraceMsg("Saving keywords to SCP...");
                // serviceClassName is rewritten and committed on every call, even when no keywords
                // were missing.
                const string serviceClassName = "DDCRegistrar";
                scp.Properties["serviceClassName"].Value = serviceClassName;
                scp.CommitChanges();
                Log.TraceMsg("OK");
            }
            return scp;
        }

        /// <summary>
        /// On startup, need to update the base OU structure.
        /// </summary>
        private void VerifyBaseOUStructure()
        {
            string dnSegment = string.Empty;
            try
            {
                // Only containers not already set are looked up. The constructor that takes
                // serversGroup skips the Controllers lookup.
                if (m_registrationServicesContainer == null)
                {
                    Log.TraceMsg("Verifying RegistrationServices container");
                    dnSegment = "CN=RegistrationServices";
                    m_registrationServicesContainer = m_baseOU.Children.Find(dnSegment);//NOTE. Do not dispose of this DE, since it will instead be closed when the ADFarm is closed.
                    m_registrationServicesContainer.RefreshCache();
                    Log.TraceMsg("OK");
                }

                if (m_serversGroup == null)
                {
                    Log.TraceMsg("Verifying Servers container");
                    dnSegment = "CN=Controllers";
                    m_serversGroup = m_baseOU.Children.Find(dnSegment); //NOTE. Do not dispose of this DE, since it will instead be closed when the ADFarm is closed.
                    m_serversGroup.RefreshCache();
                    Log.TraceMsg("OK");
                }

                // Verify Base OU structure
                DirectoryEntry baseOUScp = m_baseOU.Children.Find("CN=Farm SCP");
                PropertyValueCollection keywords = baseOUScp.Properties["keywords"];
                const string ADMIN_CONSOLES_USE_DDC_KEYWORD = "54AFB4D3-4736-881E-421C4DA1EAAC";
                const string DDC_FILTER_KEYWORD = "CC071D3E-773B-A7C1-BC8979313FAE";

                if (!keywords.Contains(ADMIN_CONSOLES_USE_DDC_KEYWORD))
                {
                    throw new ADSupportException(ADSupportError.InvalidBaseOUStructure, dnSegment, null);
                }

                if (!keywords.Contains(DDC_FILTER_KEYWORD))
                {
                    throw new ADSupportException(ADSupportError.InvalidBaseOUStructure, dnSegment, null);
                }

                bool farmNameFound = false;
                for (int idx = 0; idx < keywords.Count; idx++)
                {
                    string keyword = keywords[idx] as string;
                    // The first "XDFarm:" keyword wins. E.g. "XDFarm:Sales" gives the farm name
                    // "Sales", which is then used in SCP keywords and controller searches.
                    if (keyword.StartsWith("XDFarm:"))
                    {
                        m_farmFriendlyName = keyword.Substring("XDFarm:".Length);
                        farmNameFound = true;
                        break;
                    }
                }
                if (!farmNameFound)
                {
                    throw new ADSupportException(ADSupportError.InvalidBaseOUStructure, dnSegment, null);
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                // Any directory error during verification is reported as an invalid base OU
                // structure, tagged with the container being looked up at the time.
                throw new ADSupportException(ADSupportError.InvalidBaseOUStructure, dnSegment, e);
            }
        }
        #endregion

        #region Private variables
        private ADProvider m_provider;
        private DirectoryEntry m_baseOU;
        private DirectoryEntry m_registrationServicesContainer;

        private DirectoryEntry m_serversGroup;
        private SecurityIdentifier m_serversGroupSid;

        private string m_farmFriendlyName;
        private string m_thisMachinesDN;
        #endregion

    } // end class ADFarm
}
