using Microsoft.Win32;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    /// <summary>Read access to keys under HKEY_LOCAL_MACHINE; null when the key does not exist.</summary>
    public class Win32RegistryAccess : ISemsExternalRegistryAccess
    {
        public RegistryKey OpenHklmRegistry(string hklmSubkey)
        {
            return Registry.LocalMachine.OpenSubKey(hklmSubkey);
        }
    }
}
