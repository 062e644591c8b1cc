using System;
using System.Linq;
using System.Security.Principal;
using System.Collections.Generic;
using System.ServiceModel;
using System.DirectoryServices;

using Obrotro.Fenvavel.DorraZo;

using DirectoryEntry = System.DirectoryServices.DirectoryEntry;
using Domain = System.DirectoryServices.ActiveDirectory.Domain;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// The ADSupport class creates the Active Directory support providers.
    /// </summary>
    public static class ADSupport
    {
        /// <summary>
        /// Creates an AD provider with global defaults.
        /// </summary>
        /// <returns>AD Provider</returns>
        public static IADSupportProvider CreateProvider()
        {
            // Each call returns a new provider instance. None is shared or cached here.
            return new ADProvider();
        }

        /// <summary>
        /// Creates the VM hosted mode provider
        /// </summary>
        /// <returns></returns>
        public static IADSupportProvider CreateVdaRegistryBasedProvider()
        {
            return new VdaRegistryBasedADProvider();
        }

        /// <summary>
        /// Sets the DomainInfo object's information.
        /// </summary>
        /// <param name="settings">The DomainInfo settings.</param>
        public static void ConfigureObjectDetailsProvider(IDomainInfoSettings settings)
        {
            // The settings go to DomainInfo, which holds them for the domain information used
            // elsewhere.
            DomainInfo.MaintainDomainInfo(settings);
        }
    } // end class ADSupport

    /// <summary>
    /// Directory-side facade for the local computer, its farm and user lookups. It extends
    /// IDisposable, so whoever obtains an instance owns it and should dispose it.
    /// </summary>
    public interface IADSupportProvider : IDisposable
    {
        /// <summary>
        /// String distinguished name of the local computer. The SID of the same computer comes from
        /// FindThisComputerSid.
        /// </summary>
        string FindThisComputerDN();
        /// <summary>
        /// Look for the SID for the process' current user account.
        /// 
        /// Note that typically the process is running as an IIS_WPG user, so we have
        /// to fake up using the host system's identity (this works because NTs app-pools
        /// run as domain\something$
        /// </summary>
        SecurityIdentifier FindThisComputerSid();

        /// <summary>
        /// Look up the Guid of the parent OU for the current computer
        /// </summary>
        Guid? FindThisComputerParentOU();

        /// <summary>
        /// Retrieve controller attributes for the specified SID
        /// </summary>
        ComputerAttributes FindAttributesForComputerSid(SecurityIdentifier computerSid);

        /// <summary>
        /// Returns true if the specified LDAP path refers to the base OU for a site
        /// </summary>
        bool IsOUFarmOU(string ouDN);

        /// <summary>
        /// Returns true if the specified name is in use as either an OU or a CN
        /// </summary>
        bool IsChildDNInUse(string ouDN, string childName);

        /// <summary>
        /// Converts an NT4 or DNS name into a "DOMAIN\user" form
        /// </summary>
        string NormaliseName(string name);

        /// <summary>
        /// Returns the Guid for the object with the specified DN, or null if not found
        /// </summary>
        String FindObjectGuid(string objectDN);

        /// <summary>
        /// Returns the SID for the object with the specified DN, or null if not found
        /// </summary>
        SecurityIdentifier FindObjectSid(string objectDN);

        /// <summary>
        /// Returns an IADFarm object that represents the AD backing for the current farm.
        /// </summary>
        IADFarm Farm { get; }

        /// <summary>
        /// Create an empty farm in the specified OU
        /// </summary>
        /// <param name="normalizedFarmDN">
        /// The normalized name for the farm&rsquo;s container OU (<see cref="NormalizeDN(string)"/>)
        /// </param>
        /// <param name="farmName">
        /// The name to assign to this farm
        /// </param>
        IADFarm CreateFarm(string normalizedFarmDN, string farmName, CreateFarmProgressCallback progressCallback);

        /// <summary>
        /// Create a farm by looking first for an existing OU; this OU is then treated
        /// as migrated and populated.
        /// </summary>
        /// <remarks>
        /// If the named OU cannot be found, it is treated as the parent of the new farm OU.
        /// A new OU is created with content initialised from the parent if it exists.
        /// Ideally only the new OU should be created, but there is no API to get the
        /// security attributes from an individual OU (just from its parent). It is
        /// inconsistent to use directory services to create the OU while using the
        /// Obrotro.DirectoryServices API, so all the code is implemented based on
        /// System.DirectoryServices.
        /// </remarks>
        /// <param name="farmContainerDN">
        /// The normalized DN for the farm's container OU
        /// </param>
        /// <param name="ouName">
        /// The name to assign to the new container OU
        /// </param>
        /// <param name="farmName">
        /// The name to assign to this farm
        /// </param>
        IADFarm CreateFarm(string farmContainerDN, string ouName, string farmName, CreateFarmProgressCallback progressCallback);

        /// <summary>
        /// Find a SQLFarm based on its backing Guid.
        /// </summary>
        /// <param name="farmGuid">
        /// The object guid of the group that is backing this farm.
        /// </param>
        /// <returns>
        /// A SQLFarm object or null
        /// </returns>
        IADFarm FindFarmByGuid(string farmGuid);

        /// <summary>
        /// Find a SQLFarm based on its backing container's distinguished name.
        /// </summary>
        /// <param name="distinguishedName">
        /// The distinguished name of the container that is this farm
        /// </param>
        /// <returns>
        /// A SQLFarm object or null
        /// </returns>
        IADFarm FindFarmByDN(string distinguishedName);

        /// <summary>
        /// Given a Guid we return the DN.
        /// </summary>
        /// <param name="objectGuid">
        /// The object guid to lookup.
        /// </param>
        string FindObjectDN(string objectGuid);

        /// <summary>
        /// Bind to an AD object based on its Guid
        /// </summary>
        /// <param name="objectGuid">
        /// The object guid to lookup.
        /// </param>
        DirectoryEntry BindToObject(Guid objectGuid);

        /// <summary>
        /// Bind to an AD object based on its dommain's DN
        /// </summary>
        /// <param name="objectDN">
        /// The object domain name to lookup.
        /// </param>
        DirectoryEntry BindToObject(string objectDN);

        /// <summary>
        /// Specifies whether or not the object is a critical system object
        /// </summary>
        bool IsCriticalSystemObject(string objectDN);

        /// <summary>
        /// Specifies whether or not the object is a domain root
        /// </summary>
        bool IsDomainRoot(string objectDN);

        /// <summary>
        /// A batch query method that will fill out a dictionary of user details
        /// </summary>
        /// <param name="userDetailsLookup">
        /// A dictionary of Sids to UserDetails objects that will be completed
        /// when this method returns
        /// </param>
        void PopulateUserDetails(IDictionary<SecurityIdentifier, UserDetails> userDetailsLookup);

        /// <summary>
        /// A batch query method that will fill out a dictionary of machine details
        /// </summary>
        void PopulateMachineDetails(IDictionary<SecurityIdentifier, MachineDetails> machineDetailsLookup);

        /// <summary>
        /// A utility method to obtain a single user's details
        /// </summary>
        /// <param name="name">The name of the user whose details are required</param>
        /// <returns>
        /// True if completed successfully, else false to indicate some error
        /// </returns>
        bool GetUserDetails(string name, out SecurityIdentifier sid, out UserDetails userDetails);
    }

    /// <summary>
    /// Objects implementing this interface will be asked for information about
    /// the settings that the domain info gathering support code will use
    /// </summary>
    public interface IDomainInfoSettings
    {
        /// <summary>
        /// The name of the domain to be queried
        /// </summary>
        Domain TrustedDomain { get; }

        /// <summary>
        /// How frequently to check for changes (in minutes)
        /// </summary>
        int RefreshIntervalMins { get; }

        /// <summary>
        /// Maximum number of threads to use while querying
        /// </summary>
        int MaxThreads { get; }
    }

    /// <summary>
    /// Defines a delegate used by the farm object to inform the caller of
    /// any progress that is made during the slow creation process
    /// </summary>
    public delegate void CreateFarmProgressCallback(ProgressAction action, string context);

    /// <summary>
    /// This enumeration is used in notifications from the <see cref="SQLFarm"/>
    /// object to describe what is about to happen
    /// </summary>
    public enum ProgressAction
    {
        /// <summary>
        /// An object is about to be created (e.g. a Container or Group)
        /// </summary>
        CreatingObject,

        /// <summary>
        /// A general notification just to update a message label on the caller
        /// </summary>
        Information,

        /// <summary>
        /// An object has been detected that already exists and its content will
        /// be verified
        /// </summary>
        Verifying,

        /// <summary>
        /// Returned when the operation has completed successfully
        /// </summary>
        Success,

        /// <summary>
        /// Returned when the operation has failed (there will be a notification
        /// on the logging class as well as the error will be thrown as an
        /// <see cref="ADSupportException"/>).
        /// </summary>
        Failure,

        /// <summary>
        /// Returned during an overwrite=false situation when an existing
        /// object has been left untouched
        /// </summary>
        Skipping,

        /// <summary>
        /// Returned during farm creation when an optional setting has been
        /// overriden by the value specified by the caller
        /// </summary>
        DefaultOverridden,

        /// <summary>
        /// Returned during farm creation when an optional setting has been
        /// overriden by the value specified by the caller, but its (invalid)
        /// so a default has been used instead.
        /// </summary>
        DefaultOverriddenNotFound,
    }

    /// <summary>
    /// Error codes carried by <see cref="ADSupportException"/>.
    /// </summary>
    public enum ADSupportError
    {
        /// <summary>
        /// Unknown/unspecified error code
        /// </summary>
        Unknown,

        /// <summary>
        /// A named object passed to a farm-construction call was invalid or could not be located
        /// </summary>
        InvalidBaseOU,

        /// <summary>
        /// A request to AD timed out
        /// </summary>
        ADTimeout,

        /// <summary>
        /// A method was called that cannot be performed in the current context
        /// </summary>
        InvalidOperation,

        /// <summary>
        /// At least one target parent object has an invalid structure preventing farm creation
        /// </summary>
        InvalidBaseOUStructure,

        /// <summary>
        /// Publishing a controller's SCP failed. Where a cause is supplied, it travels as the
        /// exception's inner exception.
        /// </summary>
        FailedToPublishScp,

        /// <summary>
        /// Counterpart of FailedToPublishScp for removing an SCP.
        /// </summary>
        FailedToRemoveScp,

        /// <summary>
        /// Updating an existing SCP failed, as distinct from first publication or removal.
        /// </summary>
        FailedToUpdateScp,

        /// <summary>
        /// Reading a computer's attributes failed; FindAttributesForComputerSid is the attribute
        /// lookup in this interface.
        /// </summary>
        FailedToGetAttributes,

        /// <summary>
        /// Adding a controller to the servers group failed. That group's SID is what
        /// ControllersGroupSid reports.
        /// </summary>
        FailedToAddControllerToServersGroup,

        /// <summary>
        /// Looking up an object's GUID failed. FindObjectGuid documents null, not this error, for
        /// an object that does not exist.
        /// </summary>
        FailedToFindObjectGuid,

        /// <summary>
        /// Looking up an object's SID failed. FindObjectSid likewise documents null for an object
        /// that does not exist.
        /// </summary>
        FailedToFindObjectSid,

        /// <summary>
        /// Looking up an object's DN from its GUID failed (see FindObjectDN).
        /// </summary>
        FailedToFindObjectDN,
    }

    /// <summary>
    /// Objects implementing this interface are callbacks provided by a consumer
    /// to be informed of unauthorized users attempting to gain access to the
    /// server-side of the broker.
    /// </summary>
    /// <param name="userSid">
    /// A string representation of the user's SID
    /// </param>
    /// <param name="userName">
    /// The user's display name
    /// </param>
    /// <param name="machineIP">
    /// The IP address (as a string) of the machine used by the user to connect
    /// </param>
    public delegate void NotifyUnauthorizedUser(String userSid, String userName, String machineIP);


	/// <summary>
	/// Objects implementing this interface are a facade over an AD backing
    /// for the farm that exists on the current machine&rsquo;s domain (or one to
    /// which it trusts.
	/// </summary>
    public interface IADFarm : IDisposable
    {
        #region Actions on the farm

        /// <summary>
        /// Farms with no writable backing, such as VdaRegistryBasedFarm, throw ADSupportException
        /// with InvalidOperation from this and the other write members.
        /// </summary>
        void AddControllerToFarm(string controllerDN);
        /// <summary>
        /// Reverse of AddControllerToFarm. Read-only farms throw InvalidOperation here too.
        /// </summary>
        void RemoveControllerFromFarm(string controllerDN);
        /// <summary>
        /// Writes the given registrar endpoints to the SCP of the controller named by DN.
        /// RegistrarEndpointInfo is the same type that FindControllers results carry in
        /// ControllerRegistrarInfo.
        /// </summary>
        void UpdateControllerScp(string controllerDN,IList<RegistrarEndpointInfo> wcfEndpoints);
        /// <summary>
        /// Can return null: VdaRegistryBasedFarm does so until an Initialize call has found at
        /// least one controller. Check before enumerating.
        /// </summary>
        IList<ADControllerInfo> FindControllers();
        /// <summary>
        /// The returned WCF manager decides per call whether the caller is accepted, and the
        /// handler is the hook for refused users. VdaRegistryBasedFarm builds its manager over a
        /// callback, so later changes to its SID list reach managers already handed out.
        /// </summary>
        ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler);

        #endregion

        #region Properties

        /// <summary>
        /// Get the SID for the Servers group that contains all the controllers in
        /// this farm.
        /// </summary>
        SecurityIdentifier ControllersGroupSid { get; }

        /// <summary>
        /// Remove the SCPs for the current controller from all broker farm groups if there is more than one controller in the farm.
        /// </summary>        
        void DisableStaleScpsForCurrentController();


        /// <summary>
        /// Get this controller's DN.
        /// </summary>

        string CurrentMachineDN { get; }
        #endregion
    }
}
