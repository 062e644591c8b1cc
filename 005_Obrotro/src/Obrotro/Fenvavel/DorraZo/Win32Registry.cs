/*
 * Gives registry access through IRegistryKey objects that share one open handle per key path
 * across the whole process. Opening a subkey takes a counted reference on an entry of a static
 * table. Every read or write runs under one static lock, and closing the last object of a path
 * closes its handle. When any caller asks for write access, a read-only handle is swapped for a
 * writable one in place, so all objects of that key then use the new handle. Change waits poll
 * text snapshots of the key and end on a change, on AbortWait, or with an exception on close or
 * deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// <see cref="IRegistry"/> over Microsoft.Win32.Registry. Each hive property returns the same
    /// key object for the life of this instance.
    /// </summary>
    public class Win32Registry : IRegistry, IDisposable
    {
        /// <summary>
        /// Created on first use by Hive and kept for the life of the instance; Dispose skips any
        /// field still null.
        /// </summary>
        private Win32RegistryKey classesRoot, currentConfig, currentUser, dynData, localMachine, performanceData, users;

        public IRegistryKey ClassesRoot { get { return Hive(ref classesRoot, Registry.ClassesRoot); } }
        public IRegistryKey CurrentConfig { get { return Hive(ref currentConfig, Registry.CurrentConfig); } }
        public IRegistryKey CurrentUser { get { return Hive(ref currentUser, Registry.CurrentUser); } }
        public IRegistryKey DynData { get { return Hive(ref dynData, Registry.DynData); } }
        public IRegistryKey LocalMachine { get { return Hive(ref localMachine, Registry.LocalMachine); } }
        public IRegistryKey PerformanceData { get { return Hive(ref performanceData, Registry.PerformanceData); } }
        public IRegistryKey Users { get { return Hive(ref users, Registry.Users); } }

        /// <summary>
        /// Guarded by the same lock as Dispose. A hive wrapper has a null path, so closing it never
        /// releases the hive handle, and its SharedKey stays outside s_openKeys with no reference
        /// count.
        /// </summary>
        private IRegistryKey Hive(ref Win32RegistryKey field, RegistryKey hive)
        {
            lock (this)
            {
                if (field == null)
                    field = new Win32RegistryKey(hive, null, new SharedKey { Key = hive, Writable = true });
                return field;
            }
        }

        /// <summary>
        /// Ends the waits on the hive keys; the hives themselves stay open for other users.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                // Close only marks a wrapper closed and wakes its waiter; a wrapper already closed
                // returns at once, so a second Dispose does nothing more.
                foreach (Win32RegistryKey key in new[] { classesRoot, currentConfig, currentUser, dynData, localMachine, performanceData, users })
                {
                    if (key != null)
                        key.Close();
                }
            }
        }

        #region Shared handles

        /// <summary>
        /// One open handle per key for the whole process, shared by all IRegistryKey objects of
        /// that key and closed when the last of them closes: with the file-based registry of Mono,
        /// closing one handle of a key makes every other open handle of the same key unusable.
        /// </summary>
        private sealed class SharedKey
        {
            public RegistryKey Key;
            public bool Writable;
            /// <summary>
            /// Number of open wrappers of the path; Release closes the handles when it drops to 0.
            /// </summary>
            public int References;
            /// <summary>
            /// Handles displaced by a writable reopen; they stay open until the last reference
            /// goes, because on Mono closing one could make the current handle of the same key
            /// unusable.
            /// </summary>
            public readonly List<RegistryKey> Replaced = new List<RegistryKey>();
        }

        private static readonly object s_lock = new object();
        /// <summary>
        /// Process-wide, across all Win32Registry instances; ids compare without case, so
        /// Software\Foo and SOFTWARE\FOO share one entry and one handle.
        /// </summary>
        private static readonly Dictionary<string, SharedKey> s_openKeys = new Dictionary<string, SharedKey>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes a reference on the shared handle of hive\path; null if the key does not exist
        /// (and create is false).
        /// </summary>
        private static SharedKey Acquire(RegistryKey hive, string path, bool writable, bool create)
        {
            // The hive name plus the path, e.g. HKEY_CURRENT_USER\Software\Foo for path
            // Software\Foo.
            string id = hive.Name + "\\" + path;
            lock (s_lock)
            {
                SharedKey shared;
                if (s_openKeys.TryGetValue(id, out shared) && !IsUsable(shared.Key))
                {
                    s_openKeys.Remove(id);      // the key was deleted; its holders release it later
                    shared = null;
                }
                // After a deleted entry is dropped, this branch opens a fresh handle if the key
                // was created again; if the key is gone, OpenSubKey gives null and so does this
                // method.
                if (shared == null)
                {
                    // CreateSubKey opens the key for writing and creates any missing keys on the
                    // path, so the entry is marked writable.
                    RegistryKey key = create ? hive.CreateSubKey(path) : hive.OpenSubKey(path, writable);
                    if (key == null)
                        return null;
                    shared = new SharedKey { Key = key, Writable = writable || create };
                    s_openKeys[id] = shared;
                }
                else if ((writable || create) && !shared.Writable)
                {
                    // An existing read-only entry asked for writing gets a new writable handle in
                    // place; every wrapper of the path reads shared.Key, so all of them switch to
                    // it. If the writable open fails, null is returned and no reference is taken.
                    RegistryKey key = hive.OpenSubKey(path, true);
                    if (key == null)
                        return null;
                    shared.Replaced.Add(shared.Key);
                    shared.Key = key;
                    shared.Writable = true;
                }
                // Counted only on success; each reference needs exactly one Release, which
                // Win32RegistryKey.Close makes once per wrapper.
                shared.References++;
                return shared;
            }
        }

        private static void Release(RegistryKey hive, string path, SharedKey shared)
        {
            lock (s_lock)
            {
                // Other wrappers still hold the path; e.g. two opens of Software\Foo give
                // References 2, and the first Close leaves 1.
                if (--shared.References > 0)
                    return;
                SharedKey current;
                string id = hive.Name + "\\" + path;
                // The identity check stops the removal of a newer entry for the same path, one
                // opened after this entry was found deleted.
                if (s_openKeys.TryGetValue(id, out current) && current == shared)
                    s_openKeys.Remove(id);
                foreach (RegistryKey key in shared.Replaced)
                    key.Close();
                shared.Key.Close();
            }
        }

        /// <summary>
        /// Probes a handle by listing its value names; IOException or NullReferenceException count
        /// as a deleted key, and any other exception reaches the caller.
        /// </summary>
        private static bool IsUsable(RegistryKey key)
        {
            try
            {
                key.GetValueNames();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// One open key (or a hive, with path null). Change notification is done by comparing
        /// snapshots of the key a few times a second (the registry here has no change notification
        /// of its own).
        /// </summary>
        private sealed class Win32RegistryKey : IRegistryKey
        {
            /// <summary>
            /// Interval between snapshots in WaitForKeyValuesChange; a change is noticed at the
            /// next poll.
            /// </summary>
            private const int PollIntervalMs = 200;

            private readonly RegistryKey hive;
            private readonly string path;
            private readonly SharedKey shared;
            /// <summary>
            /// Auto-reset: one AbortWait ends one wait, and if no wait is running, the next
            /// WaitForKeyValuesChange returns false at its first poll.
            /// </summary>
            private readonly AutoResetEvent abortEvent = new AutoResetEvent(false);
            /// <summary>
            /// Set for good by Close, so a running wait ends with ObjectDisposedException.
            /// </summary>
            private readonly ManualResetEvent closedEvent = new ManualResetEvent(false);
            /// <summary>
            /// 0 while open, 1 once closed; switched once by Interlocked.Exchange in Close.
            /// </summary>
            private int closed;

            internal Win32RegistryKey(RegistryKey hive, string path, SharedKey shared)
            {
                this.hive = hive;
                this.path = path;
                this.shared = shared;
            }

            private RegistryKey Key
            {
                get
                {
                    // Read under s_lock by the value methods, so a handle swapped in by Acquire is
                    // seen from the next call on.
                    if (closed != 0)
                        throw new ObjectDisposedException(path ?? hive.Name);
                    return shared.Key;
                }
            }

            public string Name { get { return Key.Name; } }

            public IRegistryKey OpenSubkey(string name)
            {
                return OpenSubkey(name, false);
            }

            public IRegistryKey OpenSubkey(string name, bool writable)
            {
                return Open(name, writable, false);
            }

            public IRegistryKey CreateSubkey(string name)
            {
                return Open(name, true, true);
            }

            private IRegistryKey Open(string name, bool writable, bool create)
            {
                // Leading and trailing backslashes are dropped: path Software with name \Foo\
                // gives Software\Foo, and a hive (path null) with name Bar gives Bar.
                string subPath = name.Trim('\\');
                string fullPath = path == null ? subPath : subPath.Length == 0 ? path : path + "\\" + subPath;
                // Only a hive asked for an empty name returns itself, with no new reference, so
                // closing that result closes this hive wrapper; an empty name on a subkey takes a
                // second reference on the same path.
                if (fullPath.Length == 0)
                    return this;
                // Null when the key is missing or cannot be opened writable; no reference is held
                // then.
                SharedKey subKey = Acquire(hive, fullPath, writable, create);
                return subKey == null ? null : new Win32RegistryKey(hive, fullPath, subKey);
            }

            /// <summary>
            /// Each call runs under s_lock, so it cannot interleave with Acquire swapping the
            /// handle or Release closing it; Key throws ObjectDisposedException once this wrapper
            /// is closed.
            /// </summary>
            public void DeleteSubkeyTree(string name) { lock (s_lock) Key.DeleteSubKeyTree(name); }
            public void DeleteValue(string name) { lock (s_lock) Key.DeleteValue(name); }
            public string[] GetSubkeyNames() { lock (s_lock) return Key.GetSubKeyNames(); }
            public string[] GetValueNames() { lock (s_lock) return Key.GetValueNames(); }
            public object GetValue(string name) { lock (s_lock) return Key.GetValue(name); }
            public object GetValue(string name, object defaultValue) { lock (s_lock) return Key.GetValue(name, defaultValue); }
            public object GetValue(string name, object defaultValue, RegistryValueOptions options) { lock (s_lock) return Key.GetValue(name, defaultValue, options); }
            public RegistryValueKind GetValueKind(string name) { lock (s_lock) return Key.GetValueKind(name); }
            public void SetValue(string name, object value) { lock (s_lock) Key.SetValue(name, value); }
            public void SetValue(string name, object value, RegistryValueKind kind) { lock (s_lock) Key.SetValue(name, value, kind); }

            public void Close()
            {
                // Only the first call goes on, so a wrapper releases its one reference however
                // often Close or Dispose run.
                if (Interlocked.Exchange(ref closed, 1) != 0)
                    return;
                // Wakes a running WaitForKeyValuesChange before Release may close the handle.
                closedEvent.Set();
                if (path != null)
                    Release(hive, path, shared);
            }

            public void Dispose()
            {
                Close();
            }

            public void AbortWait()
            {
                abortEvent.Set();
            }

            public bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters notifyFilter)
            {
                // Every later snapshot is compared with this one baseline text.
                string before = Snapshot(watchSubtree, notifyFilter);
                WaitHandle[] handles = { abortEvent, closedEvent };
                while (true)
                {
                    // WaitAny returns the lowest signalled index, so an abort wins over a close
                    // when both are set; on timeout it returns WaitHandle.WaitTimeout and the loop
                    // goes on to compare.
                    switch (WaitHandle.WaitAny(handles, PollIntervalMs))
                    {
                        case 0:
                            return false;
                        case 1:
                            // Name reads Key, which already throws ObjectDisposedException naming
                            // the path or hive, since closed is set.
                            throw new ObjectDisposedException(Name);
                    }
                    // A deleted key makes Snapshot throw RegKeyDeletedException out of this
                    // method.
                    if (Snapshot(watchSubtree, notifyFilter) != before)
                        return true;
                }
            }

            /// <summary>
            /// Text form of what the filter watches: subkey names (NameChange) and values
            /// (ValueChange), of this key and, with watchSubtree, of every key below it.
            /// </summary>
            private string Snapshot(bool watchSubtree, RegistryNotifyFilters notifyFilter)
            {
                StringBuilder text = new StringBuilder();
                // The whole walk holds s_lock; the nested Acquire and Release take the same lock
                // again, which Monitor allows on one thread.
                lock (s_lock)
                {
                    RegistryKey key = Key;
                    if (!IsUsable(key))
                        throw new RegKeyDeletedException("Registry key " + (path ?? hive.Name) + " was deleted");
                    Append(text, path, key, watchSubtree, notifyFilter);
                }
                return text.ToString();
            }

            private void Append(StringBuilder text, string keyPath, RegistryKey key, bool watchSubtree, RegistryNotifyFilters notifyFilter)
            {
                // Subkey names are read even without NameChange, because the subtree walk needs
                // them; sorting without case makes the text independent of enumeration order.
                string[] subKeyNames = key.GetSubKeyNames();
                Array.Sort(subKeyNames, StringComparer.OrdinalIgnoreCase);
                if ((notifyFilter & RegistryNotifyFilters.NameChange) != 0)
                    text.Append('[').Append(string.Join("|", subKeyNames)).Append(']');
                if ((notifyFilter & RegistryNotifyFilters.ValueChange) != 0)
                {
                    string[] valueNames = key.GetValueNames();
                    Array.Sort(valueNames, StringComparer.OrdinalIgnoreCase);
                    foreach (string valueName in valueNames)
                    {
                        // Raw values with environment names unexpanded, so only a stored change
                        // shows; multi-strings join on NUL and binary turns into Base64, e.g.
                        // bytes 1, 2, 3 give AQID.
                        object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        string[] strings = value as string[];
                        byte[] bytes = value as byte[];
                        // With both filters, a key with subkeys B and a and a value X of "1" gives
                        // [a|B]X=1;
                        text.Append(valueName).Append('=').Append(strings != null ? string.Join("\0", strings) : bytes != null ? Convert.ToBase64String(bytes) : Convert.ToString(value)).Append(';');
                    }
                }
                if (watchSubtree)
                {
                    foreach (string subKeyName in subKeyNames)
                    {
                        string subPath = keyPath == null ? subKeyName : keyPath + "\\" + subKeyName;
                        // Read-only reference on the subkey, reusing any entry already open for
                        // it; a subkey deleted since the listing gives null and is skipped.
                        SharedKey subKey = Acquire(hive, subPath, false, false);
                        if (subKey == null)
                            continue;
                        try
                        {
                            text.Append('{').Append(subKeyName);
                            Append(text, subPath, subKey.Key, true, notifyFilter);
                            text.Append('}');
                        }
                        finally
                        {
                            // Released in finally, so an exception during the walk does not leave
                            // the reference counted.
                            Release(hive, subPath, subKey);
                        }
                    }
                }
            }
        }
    }
}
