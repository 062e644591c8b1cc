/*
 * Reads and writes values under the current user's WelcomeScreen key, creating the key on first
 * use so that reads on a fresh profile return the default instead of failing.
 */
namespace Obrotro.VDA.WelcomeScreen
{
    using Microsoft.Win32;

    class UserConfigData
    {
        public static object GetValue(string str, object defaultValue)
        {
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(
                   @"Software\Obrotro\WelcomeScreen",
                    RegistryKeyPermissionCheck.ReadSubTree);
            object o = rk.GetValue(str);
            rk.Close();

            if (o != null)
                 return o;
             else
                return defaultValue;
        }

        public static void SetValue(string str, object val)
        {
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(
                   @"Software\Obrotro\WelcomeScreen",
                    RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The registry kind follows the type of val: an int is stored as a DWORD and a string
            // as REG_SZ.
            rk.SetValue(str,val);
            rk.Close();
        }

    }
}
