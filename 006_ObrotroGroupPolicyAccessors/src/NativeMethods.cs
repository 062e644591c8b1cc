using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// These are the security rights used internally to confirm access permission to particular registry
    /// hives and keys.
    /// </summary>
    [Flags()]
    internal enum RegistryAccess
    {
        QueryValue       = 0x0001,
        SetValue         = 0x0002,
        CreateSubKey     = 0x0004,
        EnumerateSubKey  = 0x0008,
        Notify           = 0x0010,
        CreateLink       = 0x0020,

        /// <summary>
        /// <para>
        /// The Windows 32-bit versions support registry reflection. This is controlled on
        /// a per registry key basis. When a registry key is reflected, its values exist
        /// only in the 32-bit form of the key. Applications that use this value will tell 
        /// the operating system on 64-bit versions of Windows to add the key in the 32-bit, 
        /// rather than the native 64-bit, registry. Any subkeys are reflected as well.
        /// </para>
        /// <para>
        /// The 64-bit versions of Windows do not support reflection.
        /// </para>
        /// </summary>
        Wow64_32Key      = 0x0200,
        /// <summary>
        /// <para>
        /// The Windows 32-bit versions support registry reflection. This is controlled on
        /// a per registry key basis. When a registry key is reflected, its values exist
        /// only in the 32-bit form of the key. Applications that use this value will tell 
        /// the operating system on 64-bit versions of Windows to add the key in the 64-bit, 
        /// rather than the 32-bit, registry. Any subkeys are reflected as well.
        /// </para>
        /// <para>
        /// The 32-bit versions of Windows do not support reflection.
        /// </para>
        /// </summary>
        Wow64_64Key      = 0x0100,
        /// <summary>
        /// <para>
        /// The Windows 32-bit versions support registry reflection. This is controlled on
        /// a per registry key basis. When a registry key is reflected, its values exist
        /// only in the 32-bit form of the key. Applications that use this value will tell 
        /// the operating system on 64-bit versions of Windows to add the key in the default  
        /// (native) registry. Any subkeys are reflected as well. Use of this flag is exactly 
        /// equivalent to specifying neither <see cref="Wow64_32Key"/> nor <see cref="Wow64_64Key"/>.
        /// </para>
        /// <para>
        /// The 64-bit versions of Windows do not support reflection.
        /// </para>
        /// </summary>
        Wow64Res         = Wow64_32Key | Wow64_64Key
    }

    /// <summary>
    /// A sentinel class for registry accessors to refer to specific points within the Registry.
    /// </summary>
    /// <remarks>
    /// The proper interop for <see cref="IntPtr"/> in this specific case is
    /// <see cref="Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid"/> .
    /// </remarks>
    internal class RegistryHandle: SafeHandleZeroOrMinusOneIsInvalid
    {
        #region Values

        /// <summary>
        /// <para>
        /// Reserved for .NET Framework. Windows NT-Based Operating Systems Key.
        /// The name of the predefined handle for the registry HKEY_LOCAL_MACHINE.
        /// </para>
        /// <para>The root key, which is exposed as the registry key with the name HKEY_LOCAL_MACHINE, stores
        /// configuration information for the local system.</para>
        /// </summary>
        internal static readonly RegistryHandle LocalMachine = new RegistryHandle(new IntPtr(unchecked((int)0x80000002)));
        #endregion

        /// <summary>
        /// Predefined root keys are not owned by this handle (ownsHandle is false), so disposing
        /// LocalMachine never closes HKEY_LOCAL_MACHINE.
        /// </summary>
        private RegistryHandle(IntPtr handle) : base(false)
        {
            SetHandle(handle);
        }

        /// <summary>
        /// This is used by P/Invoke for returned keys. These handles are owned and closed through
        /// RegCloseKey.
        /// </summary>
        internal RegistryHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            // A nonzero status from RegCloseKey is reported as a failed release.
            return NativeMethods.RegCloseKey(handle) == 0;
        }
    }
    /// <summary>
    /// The registry and policy-section calls of this library, with the Win32 signatures and error codes
    /// (0 = success). They work over <see cref="RegistryKey"/> (HKEY_LOCAL_MACHINE, 64-bit view), so the
    /// accessors see the one registry of the runtime they run on. A handle names a key path; each call opens
    /// the key afresh and closes it again, so that it sees what other processes wrote meanwhile.
    /// </summary>
    internal static class NativeMethods
    {
        private const int ErrorSuccess = 0;
        private const int ErrorFileNotFound = 2;
        private const int ErrorAccessDenied = 5;
        private const int ErrorInvalidHandle = 6;
        private const int ErrorMoreData = 234;

        /// <summary>How often a change notification compares the watched key with its first state.</summary>
        private static readonly TimeSpan NotifyPollInterval = TimeSpan.FromMilliseconds(500);

        private static readonly Dictionary<IntPtr, string> OpenKeys = new Dictionary<IntPtr, string>();
        private static readonly HashSet<Timer> Watches = new HashSet<Timer>();
        private static readonly object MachineSection = new object();
        private static readonly object UserSection = new object();
        private static long _lastHandle = 0x1000;

        /// <summary>A handle returned by an open or create call; closing it calls RegCloseKey.</summary>
        private sealed class OpenedKey : RegistryHandle
        {
            internal OpenedKey(IntPtr handle)
            {
                SetHandle(handle);
            }
        }

        /// <summary>The key path (below HKLM) that a handle names; null for an invalid handle.</summary>
        private static string PathOf(RegistryHandle hKey)
        {
            if (hKey == null || hKey.IsInvalid || hKey.IsClosed)
                return null;
            IntPtr handle = hKey.DangerousGetHandle();
            if (handle == RegistryHandle.LocalMachine.DangerousGetHandle())
                return string.Empty;
            lock (OpenKeys)
            {
                string path;
                return OpenKeys.TryGetValue(handle, out path) ? path : null;
            }
        }

        private static string Combine(string path, string subKey)
        {
            subKey = (subKey ?? string.Empty).Trim('\\');
            return path.Length == 0 ? subKey : subKey.Length == 0 ? path : path + "\\" + subKey;
        }

        /// <summary>Opens a key below HKLM (null if it does not exist); the caller closes it.</summary>
        private static RegistryKey Open(string path, bool writable)
        {
            RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (path.Length == 0)
                return root;
            using (root)
                return root.OpenSubKey(path, writable);
        }

        private static RegistryHandle Add(string path)
        {
            IntPtr handle = new IntPtr(Interlocked.Add(ref _lastHandle, 4));
            lock (OpenKeys)
                OpenKeys[handle] = path;
            return new OpenedKey(handle);
        }

        /// <summary>Runs an operation on the freshly opened key of a handle, with the Win32 error codes.</summary>
        private static int WithKey(RegistryHandle hKey, bool writable, Func<RegistryKey, int> operation)
        {
            string path = PathOf(hKey);
            if (path == null)
                return ErrorInvalidHandle;
            try
            {
                using (RegistryKey key = Open(path, writable))
                    return key == null ? ErrorFileNotFound : operation(key);
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException)
            {
                return ErrorAccessDenied;
            }
        }

        internal static int RegCloseKey(IntPtr hKey)
        {
            lock (OpenKeys)
                return OpenKeys.Remove(hKey) ? ErrorSuccess : ErrorInvalidHandle;
        }

        internal static int RegOpenKeyEx(RegistryHandle hKey, string subKey, int options, RegistryAccess samDesired, out RegistryHandle phkResult)
        {
            RegistryHandle opened = new OpenedKey(IntPtr.Zero);
            string path = PathOf(hKey);
            int status = path == null ? ErrorInvalidHandle : WithKey(hKey, false, parent =>
            {
                using (RegistryKey key = parent.OpenSubKey(subKey ?? string.Empty))
                {
                    if (key == null)
                        return ErrorFileNotFound;
                    opened = Add(Combine(path, subKey));
                    return ErrorSuccess;
                }
            });
            phkResult = opened;
            return status;
        }

        internal static int RegCreateKeyEx(RegistryHandle hKey, string subKey, int reserved, string lpClass, int options, RegistryAccess samDesired,
                                           IntPtr lpSecurityAttributes, out RegistryHandle phkResult, out int lpdwDisposition)
        {
            RegistryHandle created = new OpenedKey(IntPtr.Zero);
            int disposition = 0;
            string path = PathOf(hKey);
            int status = path == null ? ErrorInvalidHandle : WithKey(hKey, true, parent =>
            {
                using (RegistryKey existing = parent.OpenSubKey(subKey))
                    disposition = existing == null ? 1 : 2; // REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY
                parent.CreateSubKey(subKey).Close();
                created = Add(Combine(path, subKey));
                return ErrorSuccess;
            });
            phkResult = created;
            lpdwDisposition = disposition;
            return status;
        }

        internal static int RegQueryValueEx(RegistryHandle hKey, string valueName, IntPtr reserved, out RegistryValueKind type, byte[] data, ref uint size)
        {
            RegistryValueKind kind = RegistryValueKind.Unknown;
            uint length = size;
            int status = WithKey(hKey, false, key =>
            {
                object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value == null)
                    return ErrorFileNotFound;
                kind = key.GetValueKind(valueName);
                byte[] bytes = ToBytes(kind, value);
                bool fits = data != null && length >= bytes.Length && data.Length >= bytes.Length;
                if (fits)
                    Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
                length = (uint)bytes.Length;
                return data == null || fits ? ErrorSuccess : ErrorMoreData;
            });
            type = kind;
            size = length;
            return status;
        }

        internal static int RegSetValueEx(RegistryHandle hKey, string valueName, int reserved, RegistryValueKind dwType, byte[] lpData, int cbData)
        {
            object value;
            switch (dwType)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    value = Encoding.Unicode.GetString(lpData, 0, cbData).TrimEnd(char.MinValue);
                    break;
                case RegistryValueKind.DWord:
                    value = BitConverter.ToInt32(lpData, 0);
                    break;
                case RegistryValueKind.QWord:
                    value = BitConverter.ToInt64(lpData, 0);
                    break;
                case RegistryValueKind.MultiString:
                    // The list ends with an empty string: a\0b\0\0 holds a and b.
                    string list = Encoding.Unicode.GetString(lpData, 0, cbData).TrimEnd(char.MinValue);
                    value = list.Length == 0 ? new string[0] : list.Split(char.MinValue);
                    break;
                default:
                    value = lpData.Take(cbData).ToArray();
                    break;
            }
            return WithKey(hKey, true, key =>
            {
                key.SetValue(valueName ?? string.Empty, value, dwType);
                return ErrorSuccess;
            });
        }

        internal static int RegDeleteValue(RegistryHandle hKey, string valueName)
        {
            return WithKey(hKey, true, key =>
            {
                if (key.GetValue(valueName) == null)
                    return ErrorFileNotFound;
                key.DeleteValue(valueName);
                return ErrorSuccess;
            });
        }

        internal static int RegDeleteKeyEx(RegistryHandle hKey, string subKey, RegistryAccess samDesired, int reserved)
        {
            return RegDeleteKey(hKey, subKey);
        }

        /// <summary>Deletes a key that has no subkeys, as RegDeleteKey does.</summary>
        internal static int RegDeleteKey(RegistryHandle hKey, string subKey)
        {
            return WithKey(hKey, true, key =>
            {
                using (RegistryKey child = key.OpenSubKey(subKey))
                {
                    if (child == null)
                        return ErrorFileNotFound;
                    if (child.SubKeyCount != 0)
                        return ErrorAccessDenied;
                }
                key.DeleteSubKey(subKey);
                return ErrorSuccess;
            });
        }

        internal static int RegQueryInfoKey(RegistryHandle hKey, out StringBuilder lpClass, ref uint lpcbClass, IntPtr lpReserved,
                                            out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues,
                                            out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen, out uint lpcbSecurityDescriptor, IntPtr lpftLastWriteTime)
        {
            string[] subKeys = new string[0], values = new string[0];
            uint maxValueLen = 0;
            int status = WithKey(hKey, false, key =>
            {
                subKeys = key.GetSubKeyNames();
                values = key.GetValueNames();
                maxValueLen = (uint)values.Select(n => ToBytes(key.GetValueKind(n), key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames)).Length).DefaultIfEmpty().Max();
                return ErrorSuccess;
            });
            lpClass = new StringBuilder();
            lpcbClass = 0;
            lpcbMaxClassLen = lpcbSecurityDescriptor = 0;
            lpcSubKeys = (uint)subKeys.Length;
            lpcbMaxSubKeyLen = (uint)subKeys.Select(n => n.Length).DefaultIfEmpty().Max();
            lpcValues = (uint)values.Length;
            lpcbMaxValueNameLen = (uint)values.Select(n => n.Length).DefaultIfEmpty().Max();
            lpcbMaxValueLen = maxValueLen;
            return status;
        }

        /// <summary>
        /// Signals hEvent once, when a value of the key (or, with watchSubtree, of a key below it) changes,
        /// or when the key is closed or deleted. The key is compared with its state at this call.
        /// </summary>
        internal static int RegNotifyChangeKeyValue(RegistryHandle hKey, bool watchSubtree, NotifyFilter notifyFilter, SafeWaitHandle hEvent, bool asynchronous)
        {
            string path = PathOf(hKey);
            if (path == null)
                return ErrorInvalidHandle;
            string before = Snapshot(path, watchSubtree);
            if (before == null)
                return ErrorFileNotFound;
            Timer timer = null;
            timer = new Timer(delegate
            {
                bool changed;
                try
                {
                    changed = hKey.IsClosed || Snapshot(path, watchSubtree) != before;
                }
                catch (Exception)
                {
                    changed = true;
                }
                if (!changed && !hEvent.IsClosed)
                    return;
                lock (Watches)
                {
                    if (!Watches.Remove(timer))
                        return;
                }
                timer.Dispose();
                try
                {
                    if (!hEvent.IsClosed)
                        new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = hEvent }.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            });
            lock (Watches)
                Watches.Add(timer);
            timer.Change(NotifyPollInterval, NotifyPollInterval);
            return ErrorSuccess;
        }

        /// <summary>Enters the machine or the user policy section of this process; a thread may enter again.</summary>
        internal static IntPtr EnterCriticalPolicySection(bool bMachine)
        {
            Monitor.Enter(bMachine ? MachineSection : UserSection);
            return new IntPtr(bMachine ? 1 : 2);
        }

        internal static bool LeaveCriticalPolicySection(IntPtr hSection)
        {
            object section = hSection == new IntPtr(1) ? MachineSection : hSection == new IntPtr(2) ? UserSection : null;
            if (section == null || !Monitor.IsEntered(section))
                return false;
            Monitor.Exit(section);
            return true;
        }

        /// <summary>The data of a value as the registry stores it (strings in UTF-16 with their NULs).</summary>
        private static byte[] ToBytes(RegistryValueKind kind, object value)
        {
            switch (kind)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    return Encoding.Unicode.GetBytes(value + "\0");
                case RegistryValueKind.DWord:
                    return BitConverter.GetBytes(System.Convert.ToInt32(value));
                case RegistryValueKind.QWord:
                    return BitConverter.GetBytes(System.Convert.ToInt64(value));
                case RegistryValueKind.MultiString:
                    return Encoding.Unicode.GetBytes(String.Join("\0", (string[])value) + "\0\0");
                default:
                    return value as byte[] ?? new byte[0];
            }
        }

        /// <summary>The values of a key (and, with subtree, of the keys below it) as text; null if the key is gone.</summary>
        private static string Snapshot(string path, bool subtree)
        {
            using (RegistryKey key = Open(path, false))
            {
                if (key == null)
                    return null;
                StringBuilder state = new StringBuilder();
                foreach (string name in key.GetValueNames().OrderBy(n => n, StringComparer.Ordinal))
                {
                    state.Append(name).Append('=').Append(System.Convert.ToBase64String(
                        ToBytes(key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)))).Append('\n');
                }
                foreach (string name in subtree ? key.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal) : Enumerable.Empty<string>())
                    state.Append('[').Append(name).Append(Snapshot(Combine(path, name), true)).Append(']');
                return state.ToString();
            }
        }
    }
}
