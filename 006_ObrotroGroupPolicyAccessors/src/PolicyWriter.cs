using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Writes and removes policy values under HKEY_LOCAL_MACHINE, always in the 64-bit registry
    /// view. Every public overload ends in WriteToRegistry or DeleteValueAndEmptyKeys.
    /// </summary>
    public static class PolicyWriter
    {
        /// <summary>
        /// Writes the specified settings to their corresponding session settings.
        /// </summary>
        /// <param name="policySettings">The instance of the policy settings to write the value to.</param>
        /// <param name="name">The name of the property to write.</param>
        public static void SetSetting(PolicySettingsBase policySettings, string name, object value)
        {
            SetSetting(policySettings.GetType(), name, value);
        }

        /// <summary>
        /// Writes the specified settings to their corresponding session settings.
        /// </summary>
        /// <param name="name">The name of the property to write.</param>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static void SetSetting<T>(string name, object value) where T : PolicySettingsBase
        {
            SetSetting(typeof(T), name, value);
        }

        /// <summary>
        /// Writes the specified settings to their corresponding session settings.
        /// </summary>
        /// <param name="policySettings">The Type of the policy settings to write the value to.</param>
        /// <param name="name">The name of the property to write.</param>
        public static void SetSetting(Type policySettings, string name, object value)
        {
            // The session defaults to the one the calling process runs in, so a caller that acts
            // for another session must pass its id explicitly.
            SetSetting(policySettings, System.Diagnostics.Process.GetCurrentProcess().SessionId, name, value);
        }

        /// <summary>
        /// Writes the specified settings to the specified session.
        /// </summary>
        /// <param name="policySettings">The Type of the policy settings to write the value to.</param>
        /// <param name="sessionId">The identifier for the session in which the setting is to be written.</param>
        /// <param name="name">The name of the property to write.</param>
        public static void SetSetting(Type policySettings, int sessionId, string name, object value)
        {
            // GetInfo throws ArgumentException for an unknown name before any attribute lookup, so
            // a misspelt name never reaches the registry.
            PropertyInfo prop = GetInfo(policySettings, name);
            PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
            if (attr == null)
                throw new ArgumentException("Could not find [PolicySetting] on: " + prop.DeclaringType.Name + "." + prop.Name, "name");

            // The registry value name comes from the attribute, not from the property name. The
            // property type only chooses how the value is encoded.
            WriteToRegistry(prop, attr.FullPath(sessionId), attr.Value, value);
        }

        /// <summary>
        /// Writes the specified settings to the local default path.
        /// </summary>
        /// <param name="policySettings">The instance of the policy settings to write the value to.</param>
        /// <param name="name">The name of the property to write.</param>
        public static void SetSettingLocalDefault(PolicySettingsBase policySettings, string name, object value)
        {
            SetSettingLocalDefault(policySettings.GetType(), name, value);
        }

        /// <summary>
        /// Writes the specified settings to the local default path.
        /// </summary>
        /// <param name="name">The name of the property to write.</param>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static void SetSettingLocalDefault<T>(string name, object value) where T : PolicySettingsBase
        {
            SetSettingLocalDefault(typeof(T), name, value);
        }

        /// <summary>
        /// Writes the specified settings to the local default path.
        /// </summary>
        /// <param name="policySettings">The Type of the policy settings to write the value to.</param>
        /// <param name="name">The name of the property to write.</param>
        public static void SetSettingLocalDefault(Type policySettings, string name, object value)
        {
            PropertyInfo prop = GetInfo(policySettings, name);
            PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);

            if (attr == null)
            {
                // Unlike the session overload, this path traces the missing attribute before it
                // throws.
                Tracer.Accessors.Error("Could not find [PolicySetting] on: {0}.{1}", prop.DeclaringType.Name, prop.Name);

                throw new ArgumentException("Could not find [PolicySetting] on: " + prop.DeclaringType.Name + "." + prop.Name, "name");
            }
            WriteToRegistry(prop, attr.LocalDefaultPath, attr.Value, value);
        }

        /// <summary>
        /// Cleans up all settings for the current session.
        /// </summary>
        /// <param name="policySettings">An instance of the policy settings to clean up.</param>
        public static void CleanRegistry(PolicySettingsBase policySettings)
        {
            CleanRegistry(policySettings.GetType());
        }

        /// <summary>
        /// Cleans up all settings for the current session.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static void CleanRegistry<T>() where T : PolicySettingsBase
        {
            CleanRegistry(typeof(T));
        }

        /// <summary>
        /// Deletes all settings under the current session for the specified policy settings.
        /// </summary>
        /// <param name="policySettings">The Type of the policy settings to clean up for.</param>
        public static void CleanRegistry(Type policySettings)
        {
            CleanRegistry(policySettings, System.Diagnostics.Process.GetCurrentProcess().SessionId);
        }

        /// <summary>
        /// Deletes all settings under the specified session for the specified configuration settings.
        /// </summary>
        /// <param name="policySettings">The Type of the policy settings to clean up for.</param>
        /// <param name="sessionId">The identifier for the session in which the settings are to be cleaned up.</param>
        public static void CleanRegistry(Type policySettings, int sessionId)
        {
            // Only public instance properties that carry [PolicySetting] are cleaned. Others are
            // skipped without error.
            foreach (PropertyInfo prop in policySettings.GetProperties(BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance))
            {
                PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
                if (attr != null)
                {
                    DeleteValueAndEmptyKeys(attr.Value, attr.FullPath(sessionId));

                    // The local default copy is left in place when the attribute suppresses local
                    // defaults. The session copy is always attempted.
                    if (!attr.SuppressLocalDefault)
                        DeleteValueAndEmptyKeys(attr.Value, attr.LocalDefaultPath);
                }
            }
        }

        #region Registry Manipulation

        /// <summary>
        /// Deletes one value, then walks up the path and removes each key that was left with no
        /// values and no subkeys. For example, with path A\B\C and C now empty, C is deleted from
        /// A\B; if A\B is then empty, B is deleted from A, and so on. Any failure stops the walk
        /// quietly, and a missing key or value is not an error.
        /// </summary>
        private static void DeleteValueAndEmptyKeys(string valueName, string path)
        {
            // QueryValue and EnumerateSubKey are needed because RegQueryInfoKey counts values and
            // subkeys. SetValue is needed for RegDeleteValue.
            RegistryAccess access = RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey | RegistryAccess.Wow64_64Key;
            RegistryHandle keyHandle;
            int status = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, access, out keyHandle);
            if (status != 0)
                return;

            try
            {
                // First just try to delete the value
                status = NativeMethods.RegDeleteValue(keyHandle, valueName);
                // If the value could not be deleted, the keys above it are left alone, so keys
                // that still hold other data are never touched.
                if (status != 0)
                    return;

                // Try deleting the parent key of the value
                while (!HasChildren(keyHandle))
                {
                    // Each loop pass reopens the parent, so the child handle is closed first to
                    // keep only one handle open at a time.
                    keyHandle.Close();
                    string[] parts = path.Split('\\');
                    // Drops the last path segment. For example, A\B\C gives A\B, and the dropped
                    // segment C becomes the subkey to delete. A path with no separator is a
                    // top-level key of the hive (Software), which is never deleted.
                    if (parts.Length < 2)
                        return;
                    path = String.Join(@"\", parts, 0, parts.Length - 1);
                    status = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, access, out keyHandle);
                    if (status != 0)
                        return;

                    try
                    {
                        // Deleting with the 64-bit view flag matches the view used to open and
                        // create these keys.
                        status = NativeMethods.RegDeleteKeyEx(keyHandle, parts.Last(), RegistryAccess.Wow64_64Key, 0);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        //maybe OS version does not support key flags?
                        status = NativeMethods.RegDeleteKey(keyHandle, parts.Last());
                    }
                    if (status != 0)
                        return;
                    // otherwise try deleting further up the chain
                }
            }
            finally
            {
                // Only the handle from the most recent successful open is still live here. Earlier
                // ones were closed inside the loop.
                if (!keyHandle.IsInvalid && !keyHandle.IsClosed)
                    keyHandle.Close();
            }
        }

        /// <summary>
        /// A key counts as empty only when it has neither subkeys nor values. A failed query throws
        /// instead of reporting the key as empty, so an unreadable key is never deleted.
        /// </summary>
        private static bool HasChildren(RegistryHandle key)
        {
            StringBuilder sb;
            uint sbSize = 0;
            uint numSubKeys;
            uint maxSubKeyLen;
            uint maxClassLen;
            uint numValues;
            uint maxValueNameLen, maxValueDataLen;
            uint numBytes;
            int status = NativeMethods.RegQueryInfoKey(key, out sb, ref sbSize, IntPtr.Zero, out numSubKeys, out maxSubKeyLen,
                                           out maxClassLen, out numValues, out maxValueNameLen, out maxValueDataLen, out numBytes, IntPtr.Zero);
            if (status != 0)
                throw new IOException("RegQueryInfoKey error: " + status);

            return (numSubKeys != 0) || (numValues != 0);
        }

        #endregion

        /// <summary>
        /// Requests a policy reread from group policy, the cache and local registry
        /// </summary>
        /// <param name="policySettings">An instance of the settings object to reread.</param>
        public static void RereadSettings(PolicySettingsBase policySettings)
        {
            policySettings.RereadSettings();
        }

        /// <summary>
        /// A utility method to get or guess the <see cref="PropertyInfo"/> of a setting.
        /// </summary>
        /// <param name="policySettings">The policy settings class.</param>
        /// <param name="name">The property name to find (case-insensitive).</param>
        /// <returns>A PropertyInfo object.</returns>
        private static PropertyInfo GetInfo(Type policySettings, string name)
        {
            // An exact, case-sensitive lookup is tried first. The ordinal case-insensitive scan
            // below is only the fallback, and it returns the first match.
            PropertyInfo prop = policySettings.GetProperty(name); //usually name is a correct case already.
            if (prop != null)
                return prop;
            foreach (PropertyInfo prop2 in policySettings.GetProperties(BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop2.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return prop2;
            }
            throw new ArgumentException("Could not find property: " + policySettings.Name + "." + name, "name");
        }

        /// <summary>
        /// A utility method to get the PolicySetting attribute of a 
        /// <see cref="PropertyInfo"/>.
        /// </summary>
        /// <param name="prop">The property to get attribute info for.</param>
        /// <returns>The attribute object, or null if not present.</returns>
        private static PolicySettingsBase.PolicySettingAttribute GetAttribute(PropertyInfo prop)
        {
            // Only an attribute declared directly on the property is read, because inherit is
            // false. If several are present, the first wins.
            object[] attrs = prop.GetCustomAttributes(typeof(PolicySettingsBase.PolicySettingAttribute), false);
            if (attrs.Length == 0)
                return null;
            return (PolicySettingsBase.PolicySettingAttribute)attrs[0];
        }

        /// <summary>
        /// A utility method to write values to the registry.
        /// </summary>
        /// <param name="prop">The property being written to define the value type and value name.</param>
        /// <param name="keyPath">The subkey path.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="value">The value being written.</param>
        private static void WriteToRegistry(PropertyInfo prop, string keyPath, string valueName, object value)
        {
            RegistryHandle keyHandle;
            int disposition;
            // Creates the key if it does not exist, and any missing intermediate keys with it, in
            // the 64-bit view.
            int status = NativeMethods.RegCreateKeyEx(RegistryHandle.LocalMachine, keyPath, 0, null, 0,
                                          RegistryAccess.SetValue | RegistryAccess.Wow64_64Key, IntPtr.Zero,
                                          out keyHandle, out disposition);
            if (status != 0 || keyHandle.IsInvalid)
                throw new IOException("RegCreateKeyEx error: " + status);

            byte[] data;
            Microsoft.Win32.RegistryValueKind kind;
            using (keyHandle)
            {
                // The encoding follows the property's declared type, not the runtime type of
                // value. A value of the wrong type throws InvalidCastException when it is cast.
                if (prop.PropertyType == typeof(string))
                {
                    kind = Microsoft.Win32.RegistryValueKind.String;
                    // No terminating null is appended for REG_SZ, so the stored data length is
                    // exactly the string's UTF-16 bytes.
                    data = Encoding.Unicode.GetBytes((string)value);
                }
                else if (typeof(IEnumerable<string>).IsAssignableFrom(prop.PropertyType))
                {
                    //https://connect.microsoft.com/VisualStudio/feedback/details/274529/multistring-string-terminator
                    kind = Microsoft.Win32.RegistryValueKind.MultiString;
                    // Entries are joined by a null, then two more nulls end the list. For example,
                    // {"a","b"} is stored as a\0b\0\0, which is 8 bytes in UTF-16.
                    data = Encoding.Unicode.GetBytes(String.Join("\0", ((IEnumerable<string>)value).ToArray()) + "\0\0");
                }
                else if (prop.PropertyType == typeof(bool))
                {
                    kind = Microsoft.Win32.RegistryValueKind.DWord;
                    // A bool is stored as a DWORD of 1 or 0.
                    data = BitConverter.GetBytes((bool)value ? 1 : 0);
                }
                else
                {
                    // Every other type is cast to int, so an enum-typed property must be boxed as
                    // an int or an enum to unbox correctly.
                    kind = Microsoft.Win32.RegistryValueKind.DWord;
                    data = BitConverter.GetBytes((int)value);
                }

                status = NativeMethods.RegSetValueEx(keyHandle, valueName, 0, kind, data, data.Length);

                if (status != 0)
                    throw new IOException("RegSetValueEx error: " + status);
            }
        }
    }
}
