/*
 * Reads registry values as a string, an int or a bool, where a missing value gives null, 0 or
 * false. It also reports whether the process is 64-bit. GetBooleanValue hands numbers and any text
 * other than true/false to GetIntValue, so both methods accept the same numeric forms.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.HDX.WMI.Provider.Utilities
{
    /// <summary>
    /// Typed reads of registry values; a missing value gives the type's default.
    /// </summary>
    internal static class RegistryHelper
    {
        public static string GetStringValue(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            // Non-string values such as DWORDs come back as their decimal text.
            return value == null ? null : value.ToString();
        }

        public static int GetIntValue(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            if (value == null)
            {
                return 0;
            }
            if (value is int)
            {
                return (int)value;
            }
            if (value is long)
            {
                // QWORD values keep only their low 32 bits, and unchecked stops an overflow
                // exception, so 0x100000005 gives 5.
                return unchecked((int)(long)value);
            }
            // values stored as text, decimal or 0x-hex
            string text = value.ToString().Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // The text is parsed as unsigned so values up to 0xFFFFFFFF fit, then
                // reinterpreted as signed: "0xFFFFFFFF" gives -1.
                return unchecked((int)Convert.ToUInt32(text.Substring(2), 16));
            }
            // Decimal text that is not a number or is out of int range throws to the caller.
            return int.Parse(text);
        }

        public static bool GetBooleanValue(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            if (value == null)
            {
                return false;
            }
            bool result;
            // Numbers skip the text parse. "true" or "false" in any case is used directly, and
            // other text such as "1" falls through to the int read.
            if (!(value is int) && !(value is long) && bool.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return GetIntValue(key, name) != 0;
        }
    }

    internal static class ProcessHelper
    {
        public static bool Is64Bit()
        {
            return IntPtr.Size == 8;
        }
    }
}
