using System;
using System.Collections.Generic;
using System.Text;
using Obrotro.Fenvavel.DorraZo;
using System.DirectoryServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Security.AccessControl;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Class which provides access to the Active Directory in an organization
    /// </summary>
    internal class ADProvider : IADSupportProvider, IDisposable
    {
        internal enum ADS_GROUP_TYPE_ENUM
        {
            ADS_GROUP_TYPE_GLOBAL_GROUP = (2),
            ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP = (4),
            /// <summary>
            /// DOMAIN_LOCAL and LOCAL share the value 4. The enum allows duplicates, so the two
            /// names are interchangeable and ToString may return either one.
            /// </summary>
            ADS_GROUP_TYPE_LOCAL_GROUP = (4),
            ADS_GROUP_TYPE_UNIVERSAL_GROUP = (8),
            /// <summary>
            /// unchecked is needed because 0x80000000 is outside the int range as a literal. The
            /// cast makes it int.MinValue, the sign bit.
            /// </summary>
            ADS_GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000),
        };
        #region --- Construction / Dispose ---

        /// <summary>
        /// Constructor
        /// </summary>
        public ADProvider()
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ADProvider()
        {
            // Passing false keeps the finalizer away from m_farm, since that object may already
            // have been finalized by then.
            Dispose(false);
        }

        #endregion

        #region --- Private Members ---

        /// <summary>
        /// The instance of the farm object
        /// </summary>
        protected IADFarm m_farm;

        /// <summary>
        /// The list of characters that cannot be present in a net bios name.
        /// (Values compliant with .Net API (ref: brutal testing))
        /// </summary>
        static readonly List<char> invalidNetBiosChars =
                new List<char>(new char[] { '<', ':', '?', '\\', '"', '>', '/', '*', '|', ' ' });

        #endregion

        ///<summary>
        /// Returns IADFarm
        ///</summary>
        public IADFarm Farm
        {
            get { return m_farm; }
        }

        #region -- FindAttributesForComputerSid --
        /// <summary>
        /// Find a computer object's attributes
        /// </summary>
        /// <param name="computerSid">The security identifier to use to lookup the computer object</param>
        /// <returns>A ComputerAttributes object containing the computer object's attributes.</returns>
        public ComputerAttributes FindAttributesForComputerSid(SecurityIdentifier computerSid)
        {
            Log.TraceEntryExit("FindAttributesForComputerSid - Entry");

            ComputerAttributes computerAttributes = new ComputerAttributes();
            // Spns starts as an empty array, so callers get an empty array rather than null when
            // no array of values is read.
            computerAttributes.Spns = new String[0] {};

            string ldapPath = string.Format(CultureInfo.InvariantCulture, "{0}<SID={1}>",
                                                    "LDAP://", BuildOctetString(computerSid));
            Log.TraceMsg("Using SID binding: {0}", ldapPath);

            try
            {
                // The bind goes through BindToObject's fallback chain. ldapPath above is used only
                // for the log and the exception text, and does not show which path succeeded.
                using (DirectoryEntry object_directoryEntry = ADProvider.BindToObject(computerSid))
                {
                    // Only these three attributes are loaded into the cache.
                    object_directoryEntry.RefreshCache(new string[] { "dNSHostName",
                                                                        "sAMAccountName",
                                                                        "servicePrincipalName"
                                                                    });

                    computerAttributes.Dns = object_directoryEntry.Properties["dNSHostName"].Value.ToString();
                    computerAttributes.SamAccountName = object_directoryEntry.Properties["sAMAccountName"].Value.ToString();
                    object[] spns = object_directoryEntry.Properties["servicePrincipalName"].Value as object[];

                    if (spns != null)
                    {
                        computerAttributes.Spns = new String[spns.Length];
                        for (int i = 0; i < spns.Length; i++)
                        {
                            computerAttributes.Spns[i] = spns[i] as string;
                        }
                    }
                }
            }
            catch (COMException comEx)
            {
                Log.TraceMsg("FindAttributesForComputerSid:Error getting attributes from SID.COM Error {0}\n{1}",
                             computerSid.Value,
                             comEx);

                // COM errors surface as FailedToGetAttributes, carrying the serverless SID path.
                throw new ADSupportException(ADSupportError.FailedToGetAttributes,
                                             ldapPath
                                             , comEx);
            }

            Log.TraceEntryExit("FindAttributesForComputerSid - Exit");

            return computerAttributes;
        }
        #endregion

        #region -- FindThisComputerSid --
        /// <summary>
        /// Find the SID of the computer which this method is being called from.
        /// </summary>
        /// <returns>The SID of the computer which this method is being called from.</returns>
        public SecurityIdentifier FindThisComputerSid()
        {
            SecurityIdentifier objectSid = null;
            string distinguishedName = UnsafeNativeMethods.ComputerDN;
            if (null == distinguishedName)
            {
                throw new ADSupportException(ADSupportError.FailedToFindObjectSid,
                                             "this computer's own DN", null);
            }
            objectSid = FindObjectSid(distinguishedName);
            return objectSid;
        }
        #endregion

        #region --- FindThisComputerDN --
        /// <summary>
        /// Find the Distinguished Name of the computer which this method is being called from.
        /// </summary>
        /// <returns>The Distinguished Name of the computer which this method is being called from.</returns>
        public string FindThisComputerDN()
        {
            string distinguishedName = UnsafeNativeMethods.ComputerDN;
            if (null == distinguishedName)
            {
                throw new ADSupportException(ADSupportError.FailedToFindObjectDN,
                                             "this computer's own DN", null);
            }
            return distinguishedName;
        }
        #endregion

        /// <summary>
        /// Find the parent OU of this computer.
        /// </summary>
        /// <returns>The OU Guid</returns>
        public Guid? FindThisComputerParentOU()
        {
            // Returns null when this computer's DN is unknown, because the ADSupportException from
            // FindThisComputerDN is caught here. It also returns null when the bound entry has no
            // parent. Other exception types propagate.
            Guid? ouGuid = null;
            try
            {
                string computerDN = FindThisComputerDN();
                Log.TraceMsg("FindThisComputerParentOU found DN: {0}", computerDN);
                using (DirectoryEntry directoryEntry = BindToObject(computerDN))
                {
                    if (directoryEntry != null)
                    {
                        if (directoryEntry.Parent != null)
                        {
                            ouGuid = directoryEntry.Parent.Guid;
                            Log.TraceMsg("Parent GUID found: {0}", ouGuid.ToString());
                        }
                    }
                }
            }
            catch (ADSupportException e)
            {
                Log.TraceMsg("FindThisComputerParentOU: failed to get computer DN with exception {0}", e);
            }
            return ouGuid;
        }

        #region -- FindObjectSid --
        /// <summary>
        /// Find the security identifier associated with an object by finding the object and reading
        /// its object SID attribute.
        /// This information is stored in the directory.
        /// </summary>
        /// <param name="objectDN">The distinguished name of the object</param>
        /// <returns>The object's security ID</returns>
        public SecurityIdentifier FindObjectSid(string objectDN)
        {
            if (objectDN == null)
            {
                throw new ArgumentNullException("objectDN");
            }

            SecurityIdentifier objectSid = null;

            using (DirectoryEntry object_directoryEntry = this.BindToObject(objectDN))
            {
                try
                {
                    // A null bind result makes this method return null rather than throw. Only COM
                    // errors while reading become FailedToFindObjectSid.
                    if (object_directoryEntry != null)
                    {
                        object_directoryEntry.RefreshCache();
                        objectSid = new SecurityIdentifier(
                            (byte[])object_directoryEntry.Properties["objectSid"].Value, 0);
                    }
                }
                catch (COMException comEx)
                {
                    Log.TraceMsg("Object {0} not found for DN: {1}", objectDN, comEx);
                    throw new ADSupportException(ADSupportError.FailedToFindObjectSid,
                                                 objectDN, comEx);
                }
            }  // End of using statement.

            return objectSid;
        }
        #endregion

        #region -- FindObjectGuid --
        /// <summary>
        /// Find the GUID associated with an object by finding the object and reading
        /// its objectGUID attribute.
        /// This information is stored in the directory.
        /// </summary>
        /// <param name="objectDN">The distinguished name of the object</param>
        /// <returns>The GUID associated with the object found</returns>
        public string FindObjectGuid(string objectDN)
        {
            Log.TraceEntryExit("FindObjectGuid - Enter");

            if (objectDN == null)
            {
                throw new ArgumentNullException("objectDN");
            }

            string objectGuid = null;

            using (DirectoryEntry object_directoryEntry = this.BindToObject(objectDN))
            {
                try
                {
                    object_directoryEntry.RefreshCache();
                    // Guid.ToString() gives the "D" form: lower-case hex with dashes.
                    // DisableStaleScpsForController uses this text as the SCP CN and search name,
                    // so the format has to stay as it is.
                    objectGuid = object_directoryEntry.Guid.ToString();
                }
                catch (COMException comEx)
                {
                    Log.TraceMsg("Object {0} not found for DN: {1}", objectDN, comEx);
                    throw new ADSupportException(ADSupportError.FailedToFindObjectGuid,
                                                 objectDN, comEx);
                }
            }  // End of using statement.

            Log.TraceEntryExit("FindObjectGuid - Exit");

            return objectGuid;
        }
        #endregion

        #region -- FindObjectDN --
        /// <summary>
        /// Find the DN associated with an object by finding the object and reading
        /// its distinguishedName attribute.
        /// This information is stored in the directory.
        /// </summary>
        /// <param name="objectGuid">The GUID of the object</param>
        /// <returns>The DN associated with the object found</returns>
        public string FindObjectDN(string objectGuid)
        {
            Log.TraceEntryExit("FindObjectDN - Enter");

            if (objectGuid == null)
            {
                throw new ArgumentNullException("objectGuid");
            }

            string objectDN = null;

            // new Guid throws FormatException for malformed text before the try, so that error is
            // not wrapped in ADSupportException.
            using (DirectoryEntry object_directoryEntry = this.BindToObject(new Guid(objectGuid)))
            {
                try
                {
                    object_directoryEntry.RefreshCache();
                    objectDN = object_directoryEntry.Properties["distinguishedName"].Value.ToString();
                    Log.TraceMsg("DN: {0}", objectDN);
                }
                catch (COMException comEx)
                {
                    Log.TraceMsg("Object {0} not found for Guid: {1}", objectGuid, comEx);
                    throw new ADSupportException(ADSupportError.FailedToFindObjectDN, comEx);
                }

            }  // End of using statement.

            Log.TraceEntryExit("FindObjectDN - Exit");

            return objectDN;
        }
        #endregion

        #region -- CreateFarm  --


        /// <summary>
        /// Create the properties for the Farm inside an OU
        /// </summary>
        /// <param name="normalizedFarmDN">The distinguished name of the farm object. Note: This should be normalized first</param>
        /// <param name="farmName">The name of the Farm</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        /// <returns>The configured farm</returns>
        public IADFarm CreateFarm(string normalizedFarmDN, string farmName, CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("ADSupport.CreateFarm - Enter");

            try
            {
                // An empty DN is also reported as ArgumentNullException. Every exception in this
                // method, including ADSupportException from the steps, is wrapped again as
                // InvalidOperation.
                if (String.IsNullOrEmpty(normalizedFarmDN)) throw new ArgumentNullException("normalizedFarmDN");
                Log.TraceMsg("FarmDN: {0}", normalizedFarmDN);

                Log.TraceMsg("Binding to Farm OU...");
                DirectoryEntry farmOU = this.BindToObject(normalizedFarmDN);
                Log.TraceMsg("Farm OU bound");

                Log.TraceMsg("Populating Farm OU...");
                PopulateFarmOU(farmOU,
                               normalizedFarmDN,
                               farmName,
                               progressCallback);
                Log.TraceMsg("Farm OU populated");

                m_farm = CreateADFarm(farmOU);

                Log.TraceEntryExit("ADSupport.CreateFarm - Exit");

                return m_farm;
            }
            catch (Exception e)
            {
                Log.TraceMsg("Unexpected error occurred populating the farm OU\n{0}", e);
                throw new ADSupportException(ADSupportError.InvalidOperation, e);
            }
        }

        /// <summary>
        /// Create the farm objects and the farm itself.
        /// </summary>
        /// <param name="farmContainerDN">The OU underneath which to create the farm</param>
        /// <param name="ouName">The name to give the Farm OU</param>
        /// <param name="farmName">The name of the Farm</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        /// <returns>The configured farm</returns>
        public IADFarm CreateFarm(string farmContainerDN, string ouName, string farmName, CreateFarmProgressCallback progressCallback)
        {
            try
            {
                if (String.IsNullOrEmpty(farmContainerDN))
                {
                    throw new ArgumentNullException("farmContainerDN");
                }

                if (String.IsNullOrEmpty(ouName))
                {
                    throw new ArgumentNullException("ouName");
                }

                if (String.IsNullOrEmpty(farmName))
                {
                    throw new ArgumentNullException("farmName");
                }

                // ouName goes into the DN unescaped. The caller must escape DN special characters
                // first, for example with NormaliseName.
                string farmOUNormalizedDN = CreateFarmOU(farmContainerDN, ouName, progressCallback);

                // The OU has been created. Call CreateFarm to initialise it.
                return this.CreateFarm(farmOUNormalizedDN, farmName, progressCallback);
            }
            catch (ADSupportException)
            {
                // ADSupportException is rethrown as is, so errors from the three-argument overload
                // are not wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                throw new ADSupportException(ADSupportError.InvalidOperation, e);
            }
        }
        #endregion

        #region -- FindFarmByGuid --
        /// <summary>
        /// Finds the farm and returns an ADFarm object that represents
        /// the farm that has the provided GUID
        /// </summary>
        /// <param name="farmGuid">The Guid of the Access Management service</param>
        /// <returns>ADFarm object that represents the farm the user wants</returns>
        public virtual IADFarm FindFarmByGuid(string farmGuid)
        {
            if (String.IsNullOrEmpty(farmGuid))
            {
                throw new ArgumentNullException("farmGuid");
            }

            // The farm is resolved in two steps, GUID to DN and then DN to entry, each with its
            // own fallback chain. FindObjectDN throws for malformed GUID text or an object it
            // cannot read.
            DirectoryEntry farmOU = this.BindToObject(FindObjectDN(farmGuid));
            if (farmOU == null)
            {
                throw new ADSupportException(ADSupportError.InvalidBaseOU);
            }

            // Create our ADFarm object
            m_farm = CreateADFarm(farmOU);

            return m_farm;
        }
        #endregion

        #region -- FindFarmByDN --
        /// <summary>
        /// Finds the farm and returns an ADFarm object that represents
        /// the farm that has the provided DN
        /// </summary>
        /// <param name="distinguishedName">The Distinguished Name of the Access Management service</param>
        /// <returns>ADFarm object that represents the farm the user wants</returns>
        public virtual IADFarm FindFarmByDN(string distinguishedName)
        {
            if (String.IsNullOrEmpty(distinguishedName))
            {
                throw new ArgumentNullException("distinguishedName");
            }

            DirectoryEntry farmOU = this.BindToObject(distinguishedName);
            if (farmOU == null)
            {
                throw new ADSupportException(ADSupportError.InvalidBaseOU);
            }

            // Create our ADFarm object
            m_farm = CreateADFarm(farmOU);

            return m_farm;
        }
        #endregion

        #region -- BindToObject (objectDN) --
        /// <summary>
        /// Binds to an object in the AD
        /// </summary>
        /// <param name="objectDN">The distinguished name for the object to bind</param>
        /// <returns>The DirectoryEntry object representing the bound object or null</returns>
        public DirectoryEntry BindToObject(string objectDN)
        {
            // Binding is tried in four ways, in order: the serverless path, the PDC by IP, the
            // domain DNS name, then a located DC. Constructing a DirectoryEntry does not contact
            // the server, so each attempt is confirmed by RefreshCache, and any exception moves on
            // to the next way. Returns null when all four fail and never throws.
            Log.TraceEntryExit("BindToObject (DN) - Enter");
            DirectoryEntry tmpOu = null;

            // 1. Try using the default ADsPath bind method.
            try
            {
                string ldapPath = "LDAP://" + objectDN;
                Log.TraceMsg("Binding to AD object with default path: {0}", ldapPath);

                tmpOu = new DirectoryEntry(ldapPath);
                tmpOu.RefreshCache();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Default binding path failed\n{0}", e);
                // Ignore, try next method...
                tmpOu = null;
            }

            // 2. Try using the PDC IP Address
            if (tmpOu == null)
            {
                try
                {
                    String pdcIPAddress = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}",
                                                            "LDAP://", pdcIPAddress, objectDN);
                    Log.TraceMsg("Binding to AD object with PDC path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PDC binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            // 3. Try using the domain name (this should work in a single domain scenario, as it is unique anyway.
            if (tmpOu == null)
            {
                try
                {
                    String domainName = Domain.GetComputerDomain().Name;
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}",
                                                            "LDAP://", domainName, objectDN);
                    Log.TraceMsg("Binding to AD object with domain path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Domain specific binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            // 4. Try using the domain controller name
            if (tmpOu == null)
            {
                try
                {
                    DomainController dc = Domain.GetComputerDomain().FindDomainController();
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}",
                                                            "LDAP://", dc.Name, objectDN);
                    Log.TraceMsg("Binding to AD object with DC path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("DC binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            if (tmpOu != null)
            {
                Log.TraceMsg("AD Object successfully bound");
            }
            else
            {
                Log.TraceMsg("AD Object was not found");
            }

            Log.TraceEntryExit("BindToObject (DN) - Exit");
            return tmpOu; // Note that if all else fails, will return NULL.
        }
        #endregion

        #region -- BindToObject (objectGuid) --
        /// <summary>
        /// Binds to an object in the AD
        /// </summary>
        /// <param name="objectGuid">The guid for the object to bind</param>
        /// <returns>The DirectoryEntry object representing the bound object or null</returns>
        public DirectoryEntry BindToObject(Guid objectGuid)
        {
            // This uses the same four-step order as the DN overload, with <GUID=...> binding. The
            // object is therefore found by its GUID alone, with no DN involved.
            Log.TraceEntryExit("BindToObject (Guid) - Enter");

            DirectoryEntry tmpOu = null;
            // Convert the GUID to a string.
            // ("D" formats the value with dashes but without braces or parentheses.)
            string guidText = objectGuid.ToString("D");

            // 1. Try using the default ADsPath bind method.
            try
            {
                string ldapPath = string.Format(CultureInfo.InvariantCulture, "{0}<GUID={1}>",
                                                "LDAP://", guidText);
                Log.TraceMsg("Binding to object with default path: {0}", ldapPath);

                tmpOu = new DirectoryEntry(ldapPath);
                tmpOu.RefreshCache();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Default binding path failed\n{0}", e);
                // Ignore, try next method...
                tmpOu = null;
            }

            // 2. Try using the PDC IP Address
            if (tmpOu == null)
            {
                try
                {
                    String pdcIPAddress = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/<GUID={2}>",
                                                            "LDAP://", pdcIPAddress, guidText);
                    Log.TraceMsg("Binding to object with PDC path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PDC binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            // 3. Try using the domain name (this should work in a single domain scenario, as it is unique anyway.
            if (tmpOu == null)
            {
                try
                {
                    String domainName = Domain.GetComputerDomain().Name;
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/<GUID={2}>",
                                                            "LDAP://", domainName, guidText);
                    Log.TraceMsg("Binding to object with domain path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Domain specific binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            // 4. Try using the domain controller name
            if (tmpOu == null)
            {
                try
                {
                    DomainController dc = Domain.GetComputerDomain().FindDomainController();
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/<GUID={2}>",
                                                            "LDAP://", dc.Name, guidText);
                    Log.TraceMsg("Binding to AD object with DC path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("DC binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }


            if (tmpOu != null)
            {
                Log.TraceMsg("Object successfully bound");
            }
            else
            {
                Log.TraceMsg("Object was not found");
            }

            Log.TraceEntryExit("BindToObject (Guid) - Exit");
            return tmpOu; // Note that if all else fails, will return NULL.
        }
        #endregion

        #region -- IsCriticalSystemObject --
        /// <summary>
        /// Check if the object indicated by the distinguished name parameter is such that it might be critical for the well functioning
        /// of the active directory.
        /// </summary>
        /// <param name="objectDN">String representing the distinguished name of the object to check</param>
        /// <returns>True if the object has been 'flagged' as an object potentially critical to the functioning of the AD.</returns>
        public bool IsCriticalSystemObject(string objectDN)
        {
            Log.TraceEntryExit("IsCriticalSystemObject - Enter");

            bool isCritical;
            using (DirectoryEntry object_directoryEntry = this.BindToObject(objectDN))
            {
                object_directoryEntry.RefreshCache();
                if (object_directoryEntry.Properties.Contains("isCriticalSystemObject"))
                {
                    Log.TraceMsg("IsCriticalSystemObject property found");
                    // An object without this attribute counts as not critical.
                    isCritical = (bool)object_directoryEntry.Properties["isCriticalSystemObject"].Value;
                }
                else
                {
                    Log.TraceMsg("IsCriticalSystemObject property not found");
                    isCritical = false;
                }
            }

            Log.TraceMsg("Returning value: {0}", isCritical);

            Log.TraceEntryExit("IsCriticalSystemObject - Exit");
            return isCritical;
        }
        #endregion

        #region -- IsDomainRoot --
        /// <summary>
        /// Check if the object indicated by the distinguished name parameter belongs to the class 'domain'.
        /// </summary>
        /// <param name="objectDN">String representing the distinguished name of the object to check</param>
        /// <returns>True if the object is of 'objectClass=domain'</returns>
        public bool IsDomainRoot(string objectDN)
        {
            Log.TraceEntryExit("IsDomainRoot - Enter");

            bool isDomainRoot;
            using (DirectoryEntry object_directoryEntry = this.BindToObject(objectDN))
            {
                object_directoryEntry.RefreshCache();
                // objectClass holds the whole class chain, so this is true when "domain" appears
                // anywhere in it.
                isDomainRoot = object_directoryEntry.Properties["objectClass"].Contains(
                                    "domain");
            }

            Log.TraceMsg("Returning value: {0}", isDomainRoot);

            Log.TraceEntryExit("IsDomainRoot - Exit");
            return isDomainRoot;
        }
        #endregion

        #region -- BindToObject (objectSid) --
        /// <summary>
        /// Binds to an object in the AD
        /// </summary>
        /// <param name="objectSid">The security identifier for the object to bind</param>
        /// <returns>The DirectoryEntry object representing the bound object or null</returns>
        private static DirectoryEntry BindToObject(SecurityIdentifier objectSid)
        {
            // This uses the same four-step order, with <SID=...> binding on the hex from
            // BuildOctetString.
            Log.TraceEntryExit("BindToObject (Sid) - Enter");

            DirectoryEntry tmpOu = null;
            string sidOctetString = BuildOctetString(objectSid);

            // 1. Try using the default ADsPath bind method.
            try
            {
                string ldapPath = string.Format(CultureInfo.InvariantCulture, "{0}<SID={1}>",
                                                "LDAP://", sidOctetString);
                Log.TraceMsg("Binding to object with default path: {0}", ldapPath);

                tmpOu = new DirectoryEntry(ldapPath);
                tmpOu.RefreshCache();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Default binding path failed\n{0}", e);
                // Ignore, try next method...
                tmpOu = null;
            }

            // 2. Try using the PDC IP Address
            if (tmpOu == null)
            {
                try
                {
                    String pdcIPAddress = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/<SID={2}>",
                                                            "LDAP://", pdcIPAddress, sidOctetString);
                    Log.TraceMsg("Binding to object with PDC path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PDC binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            // 3. Try using the domain name (this should work in a single domain scenario, as it is unique anyway.
            if (tmpOu == null)
            {
                try
                {
                    String domainName = Domain.GetComputerDomain().Name;
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/<SID={2}>",
                                                            "LDAP://", domainName, sidOctetString);
                    Log.TraceMsg("Binding to object with domain path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Domain specific binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }

            // 4. Try using the domain controller name
            if (tmpOu == null)
            {
                try
                {
                    DomainController dc = Domain.GetComputerDomain().FindDomainController();
                    string ldapPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/<SID={2}>",
                                                            "LDAP://", dc.Name, sidOctetString);
                    Log.TraceMsg("Binding to AD object with DC path: {0}", ldapPath);

                    tmpOu = new DirectoryEntry(ldapPath);
                    tmpOu.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("DC binding path failed\n{0}", e);
                    // Ignore, try next method...
                    tmpOu = null;
                }
            }


            if (tmpOu != null)
            {
                Log.TraceMsg("Object successfully bound");
            }
            else
            {
                Log.TraceMsg("Object was not found");
            }

            Log.TraceEntryExit("BindToObject (Sid) - Exit");
            return tmpOu;
            // Note that if all else fails, will return NULL.
        }
        #endregion

        #region -- CreateFarmOU --
        /// <summary>
        /// Create the farm ou beneath the specified base container (usually domain or some existing ou).
        /// </summary>
        /// <param name="farmContainerDN">The ou underneath which to create the farm ou.</param>
        /// <param name="farmFriendlyName">The friendly name of the farm.</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        /// <returns>Returns the normalized distinguished name of the OU (in the form OU={name},DC={component1},DC={component2}...</returns>
        private static string CreateFarmOU(string farmContainerDN,
                                           string farmFriendlyName,
                                           CreateFarmProgressCallback progressCallback)
        {
            string pdcLdapAddress = "LDAP://" + ADProvider.LookupPdcIPAddress() + "/" + farmContainerDN;
            string friendlyFarmDN = "OU=" + farmFriendlyName;
            string friendlyFullFarmPath = "LDAP://" + friendlyFarmDN + "," + farmContainerDN;

            // progressCallback is called directly, so it must not be null.
            progressCallback(ProgressAction.CreatingObject, friendlyFarmDN);
            progressCallback(ProgressAction.Information, friendlyFullFarmPath);

            // Check the container... SID will be the Domain SID, or the ParentOUs SID.
            if (!DirectoryEntry.Exists(pdcLdapAddress))
            {
                // The parent is checked on the PDC by IP. A missing parent throws InvalidBaseOU
                // after CreatingObject has been reported, without a Failure callback.
                throw new ADSupportException(ADSupportError.InvalidBaseOU);
            }


            // Built from the unescaped input: "Desktops" under "DC=corp,DC=local" gives
            // "OU=Desktops,DC=corp,DC=local".
            string farmOUDistinguishedName = friendlyFarmDN + "," + farmContainerDN;

            // Call AD to create the Farm OU...
            using (DirectoryEntry farmOU = new DirectoryEntry(pdcLdapAddress))
            {
                DirectoryEntry childSearch = null;
                try
                {
                    Log.TraceMsg("Adding Farm OU...");
                    using (childSearch = farmOU.Children.Add(friendlyFarmDN, "organizationalUnit"))
                    {
                        childSearch.CommitChanges();
                        Log.TraceMsg("Farm OU added");
                        progressCallback(ProgressAction.Success, string.Empty);
                    }
                }
                catch (DirectoryServicesCOMException ex)
                {
                    if (ex.ErrorCode != ADSupportConstants.ObjectAlreadyExists)
                    {
                        progressCallback(ProgressAction.Failure, string.Empty);
                        throw; // Rethrow all but the already exists error.
                    }
                    // The already-exists case counts as a skip. The existing OU is reused, and the
                    // same DN is returned as for a new one.
                    Log.TraceMsg("Farm OU already exists");
                    childSearch = farmOU.Children.Find(friendlyFarmDN);
                    // Continue to populate the OU...
                    progressCallback(ProgressAction.Skipping, string.Empty);
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("Error occurred creating Farm OU\n{0}", ex);
                    progressCallback(ProgressAction.Failure, string.Empty);
                    throw; // Rethrow.
                }
            }

            // ... and return the DN created...
            return farmOUDistinguishedName;
        }
        #endregion

        #region -- PopulateFarmOU --
        /// <summary>
        /// Method to call each of the methods to configure the farm OU
        /// </summary>
        /// <param name="farmOU">The farm OU to be populated</param>
        /// <param name="farmOUNormalizedDN">The normalized distinguished name of the farm ou</param>
        /// <param name="farmName">The Name of the farm</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        private void PopulateFarmOU(DirectoryEntry farmOU,
                                    string farmOUNormalizedDN,
                                    string farmName,
                                    CreateFarmProgressCallback progressCallback)
        {
            // The order is SCP, then group, then registration container. The SCP step reports
            // failure without throwing. The other two throw, which ends population, and CreateFarm
            // wraps that as InvalidOperation.
            CreateFarmScp(farmOU, farmOUNormalizedDN, farmName, progressCallback);

            CreateServersGroup(farmOU, farmOUNormalizedDN, progressCallback);

            CreateRegistrationServicesContainer(farmOU, farmOUNormalizedDN, progressCallback);

        }
        #endregion

        #region -- CreateFarmScp --
        /// <summary>
        /// Creates the Service Connection Point Object beneath the Farm OU that handles the farm.
        /// Keywords for the Farm are populated here.
        /// </summary>
        /// <param name="farmOU">The directory object representing the farm OU</param>
        /// <param name="farmOUNormalizedDN">The normalized distinguished name of the farm OU</param>
        /// <param name="farmName">The name of the farm, used to populate keywords</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        private static void CreateFarmScp(DirectoryEntry farmOU,
                                          string farmOUNormalizedDN,
                                          string farmName,
                                          CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("CreateFarmScp - Enter");

            // Existence checks and later binds use the PDC's IP address, looked up again on every
            // call. The child itself is added through farmOU, which BindToObject may have bound
            // through a different path.
            string pdcLdapAddress = "LDAP://" + ADProvider.LookupPdcIPAddress() + "/CN=Farm SCP," + farmOUNormalizedDN;
            DirectoryEntry farmScp = null;
            try
            {
                Callback(progressCallback, ProgressAction.CreatingObject, "CN=Farm SCP");
                Callback(progressCallback, ProgressAction.Information, pdcLdapAddress);
                // Search for the Service Connection Point
                Log.TraceMsg("Does Farm SCP exist?");
                if (!DirectoryEntry.Exists(pdcLdapAddress))
                {
                    Log.TraceMsg("No");
                    // Not found - create it.
                    Log.TraceMsg("Creating Farm SCP...");
                    farmScp = farmOU.Children.Add("CN=Farm SCP", "serviceConnectionPoint");
                    farmScp.CommitChanges();
                    Log.TraceMsg("Farm SCP created");
                }
                else
                {
                    Log.TraceMsg("Yes");
                    Log.TraceMsg("Binding Farm SCP...");
                    farmScp = new DirectoryEntry(pdcLdapAddress);
                    Log.TraceMsg("Farm SCP bound");
                    Callback(progressCallback, ProgressAction.Skipping, string.Empty);
                    Callback(progressCallback, ProgressAction.Verifying, "CN=Farm SCP");
                }

                Log.TraceMsg("Creating/verifying keywords...");
                PropertyValueCollection keywords = farmScp.Properties["keywords"];
                // The farm keyword carries the farm name as given. A different name adds a second
                // farm keyword and never removes the earlier one.
                string farmKeyword = "XDFarm:" + farmName;
                List<object> toAdd = new List<object>();
                // Each keyword is added only if it is missing, so running setup again on an
                // existing SCP adds no duplicates. Values already present, including ones set
                // elsewhere, are kept.
                if (!keywords.Contains("54AFB4D3-4736-881E-421C4DA1EAAC")) toAdd.Add("54AFB4D3-4736-881E-421C4DA1EAAC");
                if (!keywords.Contains("XenDesktop")) toAdd.Add("XenDesktop");
                if (!keywords.Contains(farmKeyword)) toAdd.Add(farmKeyword);
                if (!keywords.Contains("CC071D3E-773B-A7C1-BC8979313FAE")) toAdd.Add("CC071D3E-773B-A7C1-BC8979313FAE");
                if (!keywords.Contains("Obrotro Systems Inc")) toAdd.Add("Obrotro Systems Inc");
                if (toAdd.Count != 0)
                {
                    keywords.AddRange(toAdd.ToArray());
                }
                // This commit runs whether or not any keyword was added.
                farmScp.CommitChanges();
                Log.TraceMsg("Keywords verified");
                Callback(progressCallback, ProgressAction.Success, string.Empty);
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as Failure but not rethrown. PopulateFarmOU then
                // still goes on to the group and registration container steps.
                Log.TraceMsg("Error occurred creating/verfiying Farm SCP\n{0}", ex);
                Callback(progressCallback, ProgressAction.Failure, string.Empty);
            }
            finally
            {
                if (farmScp != null)
                {
                    try
                    {
                        farmScp.Close();
                    }
                    catch (Exception closeEx)
                    {
                        Log.TraceMsg("Error occurred unbinding Farm SCP\n{0}", closeEx);
                    }
                }
                Log.TraceEntryExit("CreateFarmScp - Exit");
            }
        }
        #endregion

        #region -- CreateServersGroup --
        /// <summary>
        /// Creates or verifies the Servers Group
        /// </summary>
        /// <param name="farmOU">The directory object representing the farm OU</param>
        /// <param name="farmOUNormalizedDN">The normalized distinguished name of the farm OU</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        private void CreateServersGroup(DirectoryEntry farmOU,
                                        string farmOUNormalizedDN,
                                        CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("CreateServersGroup - Enter");

            Callback(progressCallback, ProgressAction.CreatingObject, "CN=Controllers");
            // Perform a group redirect check
            string guid = GetServersGroupGuid();
            // A non-empty GUID in the registry means an existing group stands in for
            // CN=Controllers, so nothing is created. This path never throws: a failed lookup is
            // reported as DefaultOverriddenNotFound and then Failure.
            if (!String.IsNullOrEmpty(guid))
            {
                // Redirect is in force, do not create the SAG in the farm container.
                Log.TraceMsg("Alternative 'Servers' security group has been configured. The default group will not be created");
                // progressCallback is invoked directly here, so it must not be null when a group
                // GUID is configured.
                progressCallback(ProgressAction.Skipping, "CN=Controllers");

                // Attempt to find the group to get its DN, just for diagnostic purposes
                try
                {
                    string serversSecurityGroupDN = null;
                    serversSecurityGroupDN = this.FindObjectDN(guid);
                    Callback(progressCallback, ProgressAction.DefaultOverridden, serversSecurityGroupDN);
                    Callback(progressCallback, ProgressAction.Success, "CN=Controllers");
                }
                catch (Exception e)
                {
                    // Fail quietly, we want the farm administrator to resolve the issue and then retry,
                    // so the information is more diagnostic than critical.
                    Log.TraceMsg("Failed to find objectDN\n{0}", e);
                    Log.TraceMsg("The security group represented by GUID '{0}' could not be found");
                    Callback(progressCallback, ProgressAction.DefaultOverriddenNotFound, guid);
                    Callback(progressCallback, ProgressAction.Failure, "CN=Controllers");
                }

                Log.TraceEntryExit("CreateServersGroup - Exit");
                return;
            }

            string pdcLdapAddress = "LDAP://" + ADProvider.LookupPdcIPAddress() + "/CN=Controllers," + farmOUNormalizedDN;
            DirectoryEntry serversGroup = null;

            try
            {
                Callback(progressCallback, ProgressAction.Information, pdcLdapAddress);
                Log.TraceMsg("Does Servers Group exist?");
                if (!DirectoryEntry.Exists(pdcLdapAddress))
                {
                    Log.TraceMsg("No");
                    // Create the object.
                    Log.TraceMsg("Creating Servers Group...");
                    serversGroup = farmOU.Children.Add("CN=Controllers", "group");

                    // Need to compute an account (NETBIOS) name for the object,
                    // based on its common name.
                    Log.TraceMsg("Creating group account (NETBIOS) name...");
                    // The group's account name comes from the farm OU's own "ou" value. Every
                    // character in invalidNetBiosChars is dropped, not replaced, so "My Farm/01"
                    // gives "MyFarm01".
                    string cnValue = farmOU.Properties["ou"].Value.ToString();
                    StringBuilder sb = new StringBuilder();
                    foreach (char c in cnValue)
                    {
                        // Spaces are in the list too, so they are removed along with the other
                        // characters.
                        if (!ADProvider.invalidNetBiosChars.Contains(c))
                        {
                            sb.Append(c);
                        }
                    }
                    string cleanedValue = sb.ToString();
                    string samAccountName = cleanedValue;
                    for (int i = 1; i <= 5; i++)
                    {
                        try
                        {
                            Log.TraceMsg("Attempt: {0}. NETBIOS: {1}...", i, samAccountName);
                            // The first attempt uses the cleaned OU name unchanged. A time suffix
                            // is appended only after a name collision.
                            serversGroup.Properties["sAMAccountName"].Value = samAccountName;
                            // GLOBAL (2) OR SECURITY_ENABLED (0x80000000) is 0x80000002, which is
                            // stored as the signed int -2147483646.
                            serversGroup.Properties["groupType"].Value =
                                (int)(ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_GLOBAL_GROUP | ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED);
                            serversGroup.CommitChanges();
                            Log.TraceMsg("Servers Group saved");
                            break; // Once it succeeds, jump out of the loop.                            
                        }
                        catch (DirectoryServicesCOMException dirEx)
                        {
                            // If the name is already taken and i is not 5, the name is replaced
                            // with a generated one and the commit is tried again. Any other error,
                            // or the same error when i is 5, reports Failure and is rethrown.
                            if (dirEx.ErrorCode == ADSupportConstants.ObjectAlreadyExists && i != 5) // Name Already exists. Not on last iteration.
                            {
                                Log.TraceMsg("NETBIOS name already exists - trying again");
                                // The name is always generated from cleanedValue, not from the
                                // previous attempt, so suffixes never pile up.
                                samAccountName = GenerateAccountName(cleanedValue);
                                i++;
                            }
                            else
                            {
                                // Just log then rethrow.
                                Log.TraceMsg("Error occurred setting the NETBIOS name of the Servers group\n{0}", dirEx);
                                Callback(progressCallback, ProgressAction.Failure, string.Empty);
                                throw;
                            }
                        }
                    }

                    // Save the object...
                    Log.TraceMsg("Saving group...");
                    serversGroup.CommitChanges();

                    Log.TraceMsg("Adding 'WriteProperty' ACL for {0}",
                                 WindowsIdentity.GetCurrent().User);
                    // Limiting the masks to the DACL makes ObjectSecurity read and write only the
                    // DACL, not the owner or SACL. The group has already been committed, so this
                    // is a separate update of a stored object.
                    serversGroup.Options.SecurityMasks = SecurityMasks.Dacl;

                    // The allow entry gives the running account WriteProperty on the new group. No
                    // inheritance flags are given.
                    ActiveDirectoryAccessRule accessRule = new ActiveDirectoryAccessRule(
                        WindowsIdentity.GetCurrent().User,
                        ActiveDirectoryRights.WriteProperty,
                        AccessControlType.Allow);
                    serversGroup.ObjectSecurity.AddAccessRule(accessRule);

                    // ... and save it.
                    Log.TraceMsg("Saving group...");
                    serversGroup.CommitChanges();

                    Log.TraceMsg("Servers Group created");
                }
                else
                {
                    Log.TraceMsg("Yes");
                    Log.TraceMsg("Binding Servers Group...");
                    // An existing group is only bound. Its account name, group type and ACL are
                    // not checked or changed.
                    serversGroup = new DirectoryEntry(pdcLdapAddress);
                    Log.TraceMsg("Servers Group bound");
                    Callback(progressCallback, ProgressAction.Skipping, string.Empty);
                    Callback(progressCallback, ProgressAction.Verifying, "CN=Controllers");
                }

                Callback(progressCallback, ProgressAction.Success, string.Empty);
            }
            finally
            {
                if (serversGroup != null)
                {
                    try
                    {
                        serversGroup.Close();
                    }
                    catch (Exception closeEx)
                    {
                        Log.TraceMsg("Error occurred unbinding the Servers Group\n{0}", closeEx);
                    }
                }

                Log.TraceEntryExit("CreateServersGroup - Exit");
            }
        }
        #endregion

        #region -- CreateRegistrationServicesContainer --
        /// <summary>
        /// Creates or verifies the Registration Services container
        /// </summary>
        /// <param name="farmOU">The directory object representing the farm OU</param>
        /// <param name="normalizedFarmOUDistinguishedName">The normalized distinguished name of the farm OU</param>
        /// <param name="progressCallback">A callback delegate which is used to pass back information on what the method is doing.</param>
        private static void CreateRegistrationServicesContainer(DirectoryEntry farmOU,
                                                                string normalizedFarmOUDistinguishedName,
                                                                CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("CreateRegistrationServicesContainer - Enter");

            string pdcLdapAddress = "LDAP://" + ADProvider.LookupPdcIPAddress() +
                                    "/CN=RegistrationServices," + normalizedFarmOUDistinguishedName;
            DirectoryEntry RegistrationServices = null;

            try
            {
                // progressCallback is called directly, so it must not be null.
                progressCallback(ProgressAction.CreatingObject, "CN=RegistrationServices");
                progressCallback(ProgressAction.Information, pdcLdapAddress);
                // Search for the Registration Services container
                Log.TraceMsg("Does RegistrationServices container exist?");
                if (!DirectoryEntry.Exists(pdcLdapAddress))
                {
                    Log.TraceMsg("No");
                    // Not found - create it and set permissions
                    Log.TraceMsg("Creating RegistrationServices container...");
                    RegistrationServices = farmOU.Children.Add("CN=RegistrationServices", "container");
                    // The container is committed first. Its DACL is then edited and committed as a
                    // second write.
                    RegistrationServices.CommitChanges();

                    // Set the ACL for delete child and create child permission
                    RegistrationServices.Options.SecurityMasks = SecurityMasks.Dacl;
                    // The running account gets CreateChild and DeleteChild, so it can add and
                    // remove objects under this container.
                    ActiveDirectoryAccessRule rule = new ActiveDirectoryAccessRule(WindowsIdentity.GetCurrent().User,
                                                                                   ActiveDirectoryRights.CreateChild |
                                                                                       ActiveDirectoryRights.DeleteChild,
                                                                                   AccessControlType.Allow);
                    RegistrationServices.ObjectSecurity.AddAccessRule(rule);
                    RegistrationServices.CommitChanges();
                    Log.TraceMsg("RegistrationServices container created");
                }
                else
                {
                    // An existing container is left as found, and its ACL is not checked.
                    Log.TraceMsg("Yes");
                    Log.TraceMsg("No further verification required");
                    progressCallback(ProgressAction.Skipping, string.Empty);
                    progressCallback(ProgressAction.Verifying, "CN=RegistrationServices");
                }

                progressCallback(ProgressAction.Success, string.Empty);
            }
            finally
            {
                if (RegistrationServices != null)
                {
                    try
                    {
                        RegistrationServices.Close();
                    }
                    catch (Exception closeEx)
                    {
                        Log.TraceMsg("Error occurred unbinding Registration Services container\n{0}", closeEx);
                    }
                }
                Log.TraceEntryExit("CreateRegistrationServicesContainer - Exit");
            }
        }
        #endregion

        #region -- GetServersGroupGuid --
        /// <summary>
        /// Retrieve the guid of the preferred servers group from the machine's local registry
        /// </summary>
        /// <returns>The guid of the configured group, or null if no override group is configured.</returns>
        internal static string GetServersGroupGuid()
        {
            // Look for policy setting first
            using (IRegistryKey policyKey = (new Win32Registry()).LocalMachine.OpenSubkey("Software\\Policies\\Obrotro\\ADConfig"))
            {
                if (policyKey != null)
                {
                    // When the policy key exists, its value is returned even if it is null, and
                    // the second key is never read. The cast throws if the value is stored as a
                    // non-string type.
                    return (string)policyKey.GetValue("ControllersGroupGuid");
                }
            }

            // Else look for local setting
            using (IRegistryKey localKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Obrotro\\ADConfig"))
            {
                if (localKey != null)
                {
                    return (string)localKey.GetValue("ControllersGroupGuid");
                }
            }

            return null;
        }
        #endregion

        #region -- GenerateAccountName --
        /// <summary>
        /// Generate an account name from the farm name by appending six decimal digits to the farm name.
        /// </summary>
        /// <param name="farmName">The name of the farm.</param>
        /// <returns>The account name to use.</returns>
        private static string GenerateAccountName(string farmName)
        {
            string accountGenPostfix = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
            // Ticks.ToString gives an 18-digit string for current clock values. Substring(Length -
            // 7, 6) takes six digits and stops one short of the last digit. For the ticks text
            // "638412345678901234" the suffix is "890123".
            accountGenPostfix = accountGenPostfix.Substring(accountGenPostfix.Length - 7, 6);
            // The name is created by taking the first X letters of the name, and then appending
            // six decimal digits to that substring to make it unique. Six decimal digits represents
            // a million possibilities for the start of that string, so the chance of a collision is minimal.
            if (farmName.Length > 15 - accountGenPostfix.Length)
            {
                // The account name is kept to 15 characters, so the stem is cut to 15 - 6 = 9
                // characters. "ControllersFarm" becomes "Controlle" + "890123" =
                // "Controlle890123". A stem of 9 characters or fewer is kept whole.
                farmName = farmName.Substring(0,
                                              15 - accountGenPostfix.Length);
            }
            farmName += accountGenPostfix;
            return farmName;
        }
        #endregion

        #region -- PopulateUserDetails --
        /// <summary>
        /// Collection subroutine - Used to collect all of the operations performed on our behalf
        /// so that we can lighten the memory load by binding to one user at a time
        /// </summary>
        /// <param name="userDetailsLookup">User lookup dictionary</param>
        public void PopulateUserDetails(IDictionary<SecurityIdentifier, UserDetails> userDetailsLookup)
        {
            ObjectDetailsProvider.GetUserDetails(userDetailsLookup);
        }
        #endregion

        #region -- PopulateMachineDetails --
        /// <summary>
        /// Collection subroutine - Used to collect all of the operations performed on our behalf
        /// so that we can lighten the memory load by binding to one machine at a time
        /// </summary>
        /// <param name="machineDetailsLookup">Machine lookup dictionary</param>
        public void PopulateMachineDetails(IDictionary<SecurityIdentifier, MachineDetails> machineDetailsLookup)
        {
            ObjectDetailsProvider.GetMachineDetails(machineDetailsLookup);
        }
        #endregion

        #region -- GetUserDetails --
        /// <summary>
        /// Get an individual user's details given that user's name
        /// </summary>
        /// <param name="name">The SAM account name of the user</param>
        /// <param name="sid">The user's SID is returned here</param>
        /// <param name="userDetails">The user's details are returned here</param>
        /// <returns>True if the user could be found</returns>
        public bool GetUserDetails(string name, out SecurityIdentifier sid, out UserDetails userDetails)
        {
            return ObjectDetailsProvider.GetUserDetails(name, out sid, out userDetails);
        }
        #endregion

        #region -- Callback --
        /// <summary>
        /// Simple helper private method to count back in to the client when progress
        /// notification is required.
        /// </summary>
        /// <param name="progressCallback">The callback delegate</param>
        /// <param name="action">The action to send to the client</param>
        /// <param name="context">The context of the first parameter, which is text containing a value, usually an object path.</param>
        private static void Callback(CreateFarmProgressCallback progressCallback,
                                     ProgressAction action,
                                     string context)
        {
            // This helper tolerates a null delegate. The direct progressCallback calls in other
            // methods do not.
            if (progressCallback != null) progressCallback(action, context);
        }
        #endregion

        #region -- BuildOctetString --
        /// <summary>
        /// Internal method which converts a Sid into an octet string so that we can search using
        /// Sids in LDAP i.e. &lt;SID={Sid Hex Value}&gt;
        /// </summary>
        /// <param name="theId">The Sid to convert</param>
        /// <returns>The octet string member of the Sid to search by</returns>
        private static string BuildOctetString(SecurityIdentifier theId)
        {
            // Each SID byte becomes two upper-case hex digits, so bytes 01 05 00 give "010500". A
            // 28-byte SID gives 56 characters, which go inside <SID=...>.
            byte[] buffer = new byte[theId.BinaryLength];
            theId.GetBinaryForm(buffer, 0);

            StringBuilder strOctet = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
            {
                strOctet.Append(buffer[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            return strOctet.ToString();
        }
        #endregion

        #region -- IsOUFarmOU --
        /// <summary>
        /// Internal method which will work out whether the specified OU has a configured farm
        /// </summary>
        /// <param name="ouDN">The distinguished name of the Ou to test</param>
        /// <returns>True if the specified OU has a farm</returns>
        public bool IsOUFarmOU(string ouDN)
        {
            Log.TraceEntryExit("IsOUFarmOU - Enter");

            // This check uses the serverless path, not the PDC. Any exception counts as absence,
            // so an unreachable directory also returns false.
            string friendlyNormalizedScpDN = "LDAP://CN=Farm SCP," + ouDN;

            Log.TraceMsg("Checking path: {0}...", friendlyNormalizedScpDN);

            bool result = false;
            try
            {
                result = DirectoryEntry.Exists(friendlyNormalizedScpDN);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Caught exception: {0}", ex.Message);
            }

            Log.TraceEntryExit("IsOUFarmOU - Exit with result: {0}", result);
            return result;
        }
        #endregion

        #region -- IsChildDNInUse --
        /// <summary>
        /// Internal method which will work out whether the specified OU has a child OU with the
        /// specified name
        /// </summary>
        /// <param name="ouDN">The distinguished name of the Ou to test</param>
        /// <param name="childName">The name of the child OU</param>
        /// <returns>True if the specified OU has a Child OU with the specified name</returns>
        public bool IsChildDNInUse(string ouDN, string childName)
        {
            Log.TraceEntryExit("IsChildDNInUse - Enter");

            // childName is inserted as is and must already be escaped by the caller. Errors count
            // as absence, as in IsOUFarmOU.
            String childOuPath =
                "LDAP://OU=" + childName + "," + ouDN;

            Log.TraceMsg("Checking path: {0}...", childOuPath);

            bool result = false;
            try
            {
                result = DirectoryEntry.Exists(childOuPath);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Caught exception: {0}", ex.Message);
            }

            Log.TraceEntryExit("IsChildDNInUse - Exit with result: {0}", result);
            return result;

        }
        #endregion

        #region -- NormaliseName --
        /// <summary>
        /// Puts a backslash before each DN special character and copies everything else unchanged.
        /// "Sales, EU #2" becomes "Sales\, EU \#2". Every '#' is escaped, not only a leading one. A
        /// null name throws NullReferenceException.
        /// </summary>
        public string NormaliseName(string name)
        {
            StringBuilder normalisedName = new StringBuilder();
            foreach (char c in name)
            {
                switch (c)
                {
                    case '#':
                    case '<':
                    case '>':
                    case ',':
                    case '\\':
                    case '/':
                    case ';':
                    case '+':
                    case '=':
                    case '"':
                        normalisedName.Append("\\");
                        break;
                }
                normalisedName.Append(c);
            }
            return normalisedName.ToString();
        }
        #endregion

        #region -- LookupPdcIPAddress --
        /// <summary>
        /// Find the primary domain controller's IP address.
        /// </summary>
        /// <returns>The primary domain controller's IP address.</returns>
        private static string LookupPdcIPAddress()
        {
            Log.TraceMsg("Obtaining IP address of PDC...");
            // Throws if the computer's domain or its PDC cannot be reached. Each creation step
            // calls this again rather than caching the address.
            string pdcIPAddress = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;
            Log.TraceMsg("IP Address: {0}", pdcIPAddress);
            return pdcIPAddress;
        }
        #endregion

        #region -- Dispose --

        /// <summary>
        /// IDisposable Implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Our method to dispose of our allocated resources - Ensures that we also call dispose on
        /// inheritors vis virtual.
        /// </summary>
        /// <param name="disposing">True if we are disposing</param>
        protected virtual void Dispose(bool disposing)  // Virtual to ensure inheritors also dispose correctly.
        {
            if (disposing)
            {
                if (m_farm != null)
                {
                    // The farm last returned by CreateFarm or FindFarm is disposed here, so
                    // callers must not use it after the provider is disposed.
                    m_farm.Dispose();
                    m_farm = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Create an ADFarm object.
        /// </summary>
        /// <param name="farmOU">The farm ou DirectoryEntry</param>
        /// <returns>The farm object</returns>
        private IADFarm CreateADFarm(DirectoryEntry farmOU)
        {
            // A configured GUID must parse, or new Guid throws FormatException. It must also bind:
            // if it cannot, m_farm is cleared and InvalidBaseOUStructure is thrown.
            string serversGroupGuid = GetServersGroupGuid();
            if (serversGroupGuid != null)
            {
                // 1. We have been configured to use an alternative computer security group. Obtain
                // its SID.
                DirectoryEntry serversSecurityGroup = this.BindToObject(new Guid(serversGroupGuid));

                if (serversSecurityGroup == null)
                {
                    m_farm = null;
                    Log.TraceMsg("Redirected Servers security group could not be found");
                    throw new ADSupportException(ADSupportError.InvalidBaseOUStructure);
                }

                m_farm = new ADFarm(farmOU, this, serversSecurityGroup);
            }
            else
            {
                m_farm = new ADFarm(farmOU, this);
            }

            return m_farm;
        }

    	/// <summary>
    	/// Walks the entire ou containing the supplied controller dn, disabling all other controller SCPs
    	/// </summary>
    	/// <param name="controllerDN">The distinguished name of the controller for which the SCPs need to be cleaned up</param>
    	/// <param name="currentFarmScpContainer">A DirectoryEntry representing the original farm SCP for the controller</param>
    	internal void DisableStaleScpsForController(string controllerDN, DirectoryEntry currentFarmScpContainer)
    	{
    		Log.TraceEntryExit("ADSupportADProvider.DisableStaleScpsForController - Entry");

    		try
    		{
    			if (string.IsNullOrEmpty(controllerDN)) throw new ArgumentNullException("controllerDN");
    			if (currentFarmScpContainer == null) throw new ArgumentNullException("currentFarmScpContainer");

    			// Every error in this method, including a controller that cannot be read here, is
    			// logged and swallowed, so the caller never sees a failure.
    			string controllerGuid = FindObjectGuid(controllerDN);

    			string currentFarmScpDn = null;
				if (controllerGuid!=null)
				{

					Log.TraceMsg("Obtaining DN for current controller SCP");
					// The current SCP must exist as CN=<controller GUID> under the given
					// container. If Find throws, the outer catch runs and nothing is cleared.
					using (DirectoryEntry currentFarmScp = currentFarmScpContainer.Children.Find("CN=" + controllerGuid))
					{
						currentFarmScpDn = currentFarmScp.Properties["distinguishedName"].Value.ToString();
						Log.TraceMsg("DN for current controller SCP: {0}", currentFarmScpDn);
					}

					// A searcher with no root searches the current domain's default naming
					// context. SCPs with this name anywhere in the domain are found, not only
					// those in the farm OU.
					using (DirectorySearcher searchAllObjs = new DirectorySearcher())
					{
						searchAllObjs.PropertiesToLoad.Clear();
						searchAllObjs.PropertiesToLoad.Add("distinguishedName");

						searchAllObjs.Filter = string.Format(CultureInfo.InvariantCulture,
						                                     "(&(objectClass=serviceConnectionPoint)(name={0}))",
						                                     controllerGuid);
						Log.TraceMsg("Searching for SCPs: {0}", searchAllObjs.Filter);
						SearchResultCollection srColl = searchAllObjs.FindAll();
						if (srColl.Count == 0)
						{
							Log.TraceMsg("Couldn't find any controller SCPs in AD");
						}
						else
						{
							foreach (SearchResult sr in srColl)
							{
								try
								{
									string foundDnName = sr.Properties["distinguishedName"][0].ToString();
									// The compare ignores case, so the current SCP is recognised
									// even when the two DN strings differ in letter case.
									if (String.Compare(foundDnName, currentFarmScpDn, StringComparison.InvariantCultureIgnoreCase) != 0)
									{
										Log.TraceMsg("Clearing stale SCP: {0}", foundDnName);

										using (DirectoryEntry foundSCPDe = sr.GetDirectoryEntry())
										{
											// Only url and serviceDnsName are emptied, and only
											// when present. The SCP object and its other
											// attributes stay in place.
											if (foundSCPDe.Properties.Contains("url"))
											{
												foundSCPDe.Properties["url"].Clear();
											}
											if (foundSCPDe.Properties.Contains("serviceDnsName"))
											{
												foundSCPDe.Properties["serviceDnsName"].Clear();
											}
											foundSCPDe.CommitChanges();
											Log.TraceMsg("SCP cleared", new object[0]);
										}
									}
									else
									{
										Log.TraceMsg("Ignoring current SCP: {0}", foundDnName);
									}
								}
								catch (Exception ex2)
								{
									// A failure on one stale SCP is logged, and the loop goes on
									// to the rest.
									Log.TraceMsg("An error occurred clearing stale SCP: {0}", new object[]
                                    {
                                        ex2,
                                    });
								}
							}
						}
					}  // End of using statement (DirectorySearcher). 
				}
    		}
    		catch (Exception ex)
    		{
    			Log.TraceMsg("An error occurred disabling stale controller SCPs\n{0}", ex);
    		}

    		Log.TraceEntryExit("ADSupportADProvider.DisableStaleScpsForController - Exit");
		}
	}
}
