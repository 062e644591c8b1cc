using System;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// The registry hives, each as an <see cref="IRegistryKey"/>.
    /// </summary>
    public interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey DynData { get; }
        IRegistryKey LocalMachine { get; }
        IRegistryKey PerformanceData { get; }
        IRegistryKey Users { get; }
    }

    /// <summary>
    /// A registry key. Open methods return null when the key does not exist.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        string Name { get; }

        IRegistryKey OpenSubkey(string name);
        IRegistryKey OpenSubkey(string name, bool writable);
        IRegistryKey CreateSubkey(string name);
        void DeleteSubkeyTree(string name);
        void DeleteValue(string name);
        string[] GetSubkeyNames();
        string[] GetValueNames();
        object GetValue(string name);
        object GetValue(string name, object defaultValue);
        object GetValue(string name, object defaultValue, RegistryValueOptions options);
        RegistryValueKind GetValueKind(string name);
        void SetValue(string name, object value);
        void SetValue(string name, object value, RegistryValueKind kind);
        void Close();

        /// <summary>
        /// Blocks until the key (and, with watchSubtree, its subkeys) changes as the filter says.
        /// Returns true on a change and false when <see cref="AbortWait"/> ended the wait; throws
        /// <see cref="RegKeyDeletedException"/> when the key is deleted and ObjectDisposedException
        /// once the key is closed.
        /// </summary>
        bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters notifyFilter);

        /// <summary>
        /// Ends a pending (or the next) <see cref="WaitForKeyValuesChange"/>.
        /// </summary>
        void AbortWait();
    }
}
