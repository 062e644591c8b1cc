namespace Obrotro.VDA.WelcomeScreen
{
    using Microsoft.Win32;

    class MachineConfigData
    {
        public static object GetValue(string str, object defaultValue)
        {
            // OpenSubKey returns null if the key is absent, so a missing key reads as the default rather
            // than failing.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                   @"Software\Obrotro\WelcomeScreen",
                    RegistryKeyPermissionCheck.ReadSubTree);
            if (rk == null)
                return defaultValue;
            object o = rk.GetValue(str);
            rk.Close();

            // A stored value of any type is returned as is; only an absent value falls back.
            if (o != null)
                return o;
            else
                return defaultValue;
        }
    }
}
