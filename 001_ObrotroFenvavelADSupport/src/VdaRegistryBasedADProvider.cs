/*
 * Supplies the IADSupportProvider surface for a desktop whose controllers come from registry
 * settings rather than directory lookups. The constructor binds a RegistryAccess to the agent's
 * local and policy roots. Every read of Farm then re-reads the controller list, registrar port,
 * SID list, endpoint pattern and multiple-forest flag, and re-initialises the one farm object it
 * returns, so setting changes are seen on the next read. Farm lookups by GUID or DN return that
 * same farm, and the remaining directory operations throw through NotAvailable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Provider for a desktop that finds its controllers from the registry instead of Active
    /// Directory (VM hosted mode). Its one farm is a <see cref="VdaRegistryBasedFarm"/> built from
    /// the agent's settings (ListOfDDCs, ControllerRegistrarPort, ListOfSIDs,
    /// RegistrarEndpointPattern, SupportMultipleForest; policy values override local ones) each
    /// time the farm is asked for. The computer has no directory object here: its SID and parent
    /// OU are null, and the directory members throw ADSupportException (InvalidOperation).
    /// </summary>
    internal sealed class VdaRegistryBasedADProvider : IADSupportProvider
    {
        /// <summary>
        /// Used as the registrar port when ControllerRegistrarPort is not set.
        /// </summary>
        private const int DefaultControllerRegistrarPort = 80;

        /// <summary>
        /// One instance for the provider's life. Callers of Farm, FindFarmByGuid and FindFarmByDN
        /// all get this object, re-initialised on each call.
        /// </summary>
        private readonly VdaRegistryBasedFarm m_farm = new VdaRegistryBasedFarm();
        private readonly RegistryAccess m_registry = new RegistryAccess(RegistryHive.LocalMachine);

        internal VdaRegistryBasedADProvider()
        {
            // Must run before any ReadValue call made by Farm or ReadList. The second root is the
            // policy location.
            m_registry.Initialise(RegistryNames.WorkstationAgentRegistryRoot, RegistryNames.WorkstationAgentPolicyRegistryRoot);
        }

        public IADFarm Farm
        {
            get
            {
                // The port is converted with the invariant culture, so a string value such as
                // "8080" parses the same on any locale. The multiple-forest flag is true for any
                // non-zero value, such as 1 or 2, and false when missing (default 0). An unset
                // list or pattern is passed on as null.
                m_farm.Initialize(ReadList(RegistryNames.ListOfControllers),
                                  Convert.ToInt32(m_registry.ReadValue(RegistryNames.ControllerRegistrarPort, RegistryAccessCacheSetting.Automatic, DefaultControllerRegistrarPort), CultureInfo.InvariantCulture),
                                  ReadList(RegistryNames.ListOfSids),
                                  m_registry.ReadValue(RegistryNames.RegistrarEndpointPattern, RegistryAccessCacheSetting.Automatic) as string,
                                  Convert.ToInt32(m_registry.ReadValue(RegistryNames.SupportMultipleForestEnvironment, RegistryAccessCacheSetting.Automatic, 0), CultureInfo.InvariantCulture) != 0);
                // The same object each time, so a caller holding an earlier reference sees the
                // values from the latest read.
                return m_farm;
            }
        }

        /// <summary>
        /// A string (names separated by spaces or commas) or multi-string value; null if not set.
        /// </summary>
        private ReadOnlyCollection<string> ReadList(string valueName)
        {
            object value = m_registry.ReadValue(valueName, RegistryAccessCacheSetting.Automatic);
            if (value == null)
                return null;
            // A multi-string value arrives as string[]. Any other type, such as a plain string or
            // a number, becomes a one-element sequence through ToString.
            IEnumerable<string> parts = value as string[] ?? new[] { value.ToString() };
            // Every part is split again on spaces and commas, and empty pieces are dropped. For
            // example, "ddc1, ddc2" gives [ddc1, ddc2], and the multi-string {"ddc1 ddc2", "ddc3"}
            // gives [ddc1, ddc2, ddc3]. A value made only of separators gives an empty list, not
            // null.
            return parts.SelectMany(part => part.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)).ToList().AsReadOnly();
        }

        /// <summary>
        /// The argument is not used: this mode has a single farm, so any GUID (and, below, any DN)
        /// yields it.
        /// </summary>
        public IADFarm FindFarmByGuid(string farmGuid)
        {
            return Farm;
        }

        public IADFarm FindFarmByDN(string distinguishedName)
        {
            return Farm;
        }

        /// <summary>
        /// Unlike the members that use NotAvailable, this method and FindThisComputerParentOU only
        /// trace and return null.
        /// </summary>
        public SecurityIdentifier FindThisComputerSid()
        {
            Log.TraceMsg("VdaRegistryBasedADProvider - no computer object, no computer SID");
            return null;
        }

        public Guid? FindThisComputerParentOU()
        {
            Log.TraceMsg("VdaRegistryBasedADProvider - no computer object, no parent OU");
            return null;
        }

        /// <summary>
        /// Each of these members builds its exception through NotAvailable and throws it, so every
        /// call also writes an error trace naming the member.
        /// </summary>
        public string FindThisComputerDN() { throw NotAvailable("FindThisComputerDN"); }
        public ComputerAttributes FindAttributesForComputerSid(SecurityIdentifier computerSid) { throw NotAvailable("FindAttributesForComputerSid"); }
        public bool IsOUFarmOU(string ouDN) { throw NotAvailable("IsOUFarmOU"); }
        public bool IsChildDNInUse(string ouDN, string childName) { throw NotAvailable("IsChildDNInUse"); }
        public string NormaliseName(string name) { throw NotAvailable("NormaliseName"); }
        public string FindObjectGuid(string objectDN) { throw NotAvailable("FindObjectGuid"); }
        public SecurityIdentifier FindObjectSid(string objectDN) { throw NotAvailable("FindObjectSid"); }
        public IADFarm CreateFarm(string normalizedFarmDN, string farmName, CreateFarmProgressCallback progressCallback) { throw NotAvailable("CreateFarm"); }
        public IADFarm CreateFarm(string farmContainerDN, string ouName, string farmName, CreateFarmProgressCallback progressCallback) { throw NotAvailable("CreateFarm"); }
        public string FindObjectDN(string objectGuid) { throw NotAvailable("FindObjectDN"); }
        public DirectoryEntry BindToObject(Guid objectGuid) { throw NotAvailable("BindToObject"); }
        public DirectoryEntry BindToObject(string objectDN) { throw NotAvailable("BindToObject"); }
        public bool IsCriticalSystemObject(string objectDN) { throw NotAvailable("IsCriticalSystemObject"); }
        public bool IsDomainRoot(string objectDN) { throw NotAvailable("IsDomainRoot"); }
        public void PopulateUserDetails(IDictionary<SecurityIdentifier, UserDetails> userDetailsLookup) { throw NotAvailable("PopulateUserDetails"); }
        public void PopulateMachineDetails(IDictionary<SecurityIdentifier, MachineDetails> machineDetailsLookup) { throw NotAvailable("PopulateMachineDetails"); }
        public bool GetUserDetails(string name, out SecurityIdentifier sid, out UserDetails userDetails) { throw NotAvailable("GetUserDetails"); }

        /// <summary>
        /// Returns the exception rather than throwing it, so call sites write throw
        /// NotAvailable(...). That also lets the non-void members compile without a return
        /// statement.
        /// </summary>
        private static ADSupportException NotAvailable(string member)
        {
            Log.TraceErr("VdaRegistryBasedADProvider - {0} not available without a directory", member);
            // The inner NotImplementedException carries the member name, for example "CreateFarm
            // needs Active Directory". Both CreateFarm overloads pass the same name, and so do
            // both BindToObject overloads.
            return new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException(member + " needs Active Directory"));
        }

        public void Dispose()
        {
            // The farm is disposed before the registry access it was filled from.
            m_farm.Dispose();
            m_registry.Dispose();
        }
    }
}
