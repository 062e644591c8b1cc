using System.DirectoryServices;
using Obrotro.Fenvavel.DorraZo;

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
}
