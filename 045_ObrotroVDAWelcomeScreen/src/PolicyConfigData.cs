/*
 * Reads one value from the machine-wide policy key and returns the default when the value is
 * absent or when any step fails.
 */
namespace Obrotro.VDA.WelcomeScreen
{
    using Microsoft.Win32;

    class PolicyConfigData
    {
        public static object GetValue(string str, object defaultValue)
        {
            try
            {
                // Any exception, such as lacking rights to create this key under HKLM, is caught
                // below and yields the default.
                RegistryKey rk = Registry.LocalMachine.CreateSubKey(
                       @"Software\Policies\Obrotro\WelcomeScreen",
                        RegistryKeyPermissionCheck.ReadSubTree);
                object o = rk.GetValue(str);
                rk.Close();

                return (o != null ? o : defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
