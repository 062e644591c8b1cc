/*
 * Reads user and machine registry settings and turns them into values the UI uses: the desktop
 * background colour as a brush, Explorer policy bitmasks for hidden drives and the All Programs
 * menu, and the session DPI. Each read goes through Registry.GetValue with a fallback. Any read or
 * parse exception is logged via Trace and replaced by that fallback, so these methods don't throw
 * for missing or malformed settings.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Media;

namespace FileExplorer.Framework
{
    class RegistryHelper
    {
        /// <summary>
        /// The value is expected as three decimal numbers separated by single spaces. For example,
        /// "0 99 177" gives opaque RGB 0, 99, 177. Anything else yields the default light gray
        /// brush.
        /// </summary>
        public static SolidColorBrush GetSystemColor()
        {
            //per: http://msdn.microsoft.com/en-us/library/windows/desktop/ms724371(v=vs.85).aspx
            SolidColorBrush defaultBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xff, 0xCC, 0xCC, 0xCC));

            string key_path = @"HKEY_CURRENT_USER\Control Panel\Colors";
            string key = "Background";
            // Returned when the value is missing, so a missing value can be told apart from one
            // that is present.
            string default_value = "BADSTRING";

            string value = default_value;
            try
            {
                // Registry.GetValue returns null when the key doesn't exist and the default when
                // only the value is missing. A non-string value makes the cast throw, and the
                // catch below handles it.
                value = (string)Registry.GetValue(key_path, key, default_value);
            }
            catch(Exception e)
            {
                Trace.WriteLine("GetSystemColor exception on getting the desktop color" + e.Message, AppComponents.RegistryHelpers, Level.Error);
                return defaultBackground;
            }

            if (value == null || value == default_value || !value.Contains(' '))
                return defaultBackground;

            string[] colors = value.Split(' ');
            // "0 99" and "0 99 177 5" fail here. Two spaces in a row also produce an extra empty
            // part and fail here.
            if (colors.Length != 3)
                return defaultBackground;

            Color newbackcolor = defaultBackground.Color;

            try
            {
                // int.Parse throws on non-numeric text, which the catch below handles.
                newbackcolor = Color.FromArgb(0xff, (byte)int.Parse(colors[0]), (byte)int.Parse(colors[1]), (byte)int.Parse(colors[2]));
            }
            catch(Exception e)
            {
                Trace.WriteLine("Setting SysColor exception: " + e.Message, AppComponents.RegistryHelpers, Level.Error);
                return defaultBackground;
            }

            return new System.Windows.Media.SolidColorBrush(newbackcolor);
        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/cc144104(v=vs.85).aspx
        // http://msdn.microsoft.com/en-us/library/windows/desktop/cc144102(v=vs.85).aspx
        public static int GetExplorerDrivePolicy()
        {
            //disabledrives is based on the GPO's
            string key_path = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";        //user level
            // Returns the OR of the user NoDrives, user NoViewOnDrive and machine NoDrives masks,
            // so a bit set in any of them stays set. For example, 0x4 from the user and 0x1 from
            // the machine give 0x5. A missing key returns null, whose cast to int throws and
            // becomes 0.
            string key = "NoDrives";

            string key_path2 = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";        //user level
            string key2 = "NoViewOnDrive";

            string key_machine_path = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";//machine level
            string key_machine = "NoDrives";

            // GetValue returns this when only the value is missing, so an absent setting adds no
            // bits.
            int default_value = 0;                  //dword matching 32 bit of drive letters

            int value = 0; int value2 = 0; int value3 = 0;

            try
            {
                value = (int)Registry.GetValue(key_path, key, default_value);
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetExplorerDrivePolicy exception on getting the drive policy map." + e.Message, AppComponents.RegistryHelpers, Level.Verbose);
                value = 0 ;
            }

            try
            {
                value2 = (int)Registry.GetValue(key_path2, key2, default_value);
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetExplorerDrivePolicy exception on getting the drive policy map." + e.Message, AppComponents.RegistryHelpers, Level.Verbose);
                value2 = 0;
            }

            try
            {
                value3 = (int)Registry.GetValue(key_machine_path, key_machine, default_value);
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetExplorerDrivePolicy exception on getting the drive policy map." + e.Message, AppComponents.RegistryHelpers, Level.Verbose);
                value3 = 0;
            }

            return value | value2 | value3;
        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/cc144104(v=vs.85).aspx
        // http://msdn.microsoft.com/en-us/library/windows/desktop/cc144102(v=vs.85).aspx
        public static int GetExplorerAllProgramsPolicy()
        {
            //the all programs policy is based on the GPO's
            string key_path = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";        //user level
            // Returns the OR of the user and machine NoStartMenuMorePrograms values, so the result
            // is nonzero when either level enables the policy. A missing or non-integer value
            // counts as 0.
            string key = "NoStartMenuMorePrograms";

            string key_machine_path = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";//machine level
            string key_machine = "NoStartMenuMorePrograms";

            int default_value = 0;                  //Bool , but hex. 0/1 If "0" its switched off

            int value = 0;
            int value2 = 0;

            try
            {
                value = (int)Registry.GetValue(key_path, key, default_value);
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetExplorerDrivePolicy exception on getting the User Program Policy." + e.Message, AppComponents.RegistryHelpers, Level.Verbose);
                value = default_value;
            }

            try
            {
                value2 = (int)Registry.GetValue(key_machine_path, key_machine, default_value);
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetExplorerDrivePolicy exception on getting the Machine Program Policy." + e.Message, AppComponents.RegistryHelpers, Level.Verbose);
                value2 = default_value;
            }

            return value | value2;
        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/dd464660(v=vs.85).aspx
        public static int GetSessionDPI()
        {
            // Returns the LogPixels value, or 96 when the key or value is missing or isn't an
            // integer.
            string key_path = @"HKEY_CURRENT_USER\Control Panel\Desktop";
            string key = "LogPixels";

            int default_value = 96;
            int value = default_value;

            try
            {
                value = (int)Registry.GetValue(key_path, key, default_value);
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetExplorerDrivePolicy exception on getting the drive policy map" + e.Message, AppComponents.RegistryHelpers, Level.Error);
                value = default_value;
            }
            return (value);
        }

    }

}
