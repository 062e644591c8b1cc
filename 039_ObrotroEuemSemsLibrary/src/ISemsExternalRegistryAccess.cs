using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Interface that wraps required access to the registry.
    /// </summary>
    public interface ISemsExternalRegistryAccess
    {
        /// <summary>OpenHklmRegistry opens access to a subkey within the HKLM area of the registry.</summary>
        /// <param name="hklmSubkey">The path from HKLM to the subkey.</param>
        /// <returns>The RegistryKey representing the specified subkey.</returns>
        RegistryKey OpenHklmRegistry (string hklmSubkey);
    }
}
