/*
 * COM view of the configuration store: each getter takes a value name and returns its size, type,
 * typed value, policy state or child names.
 */
using System.Runtime.InteropServices;

namespace Interop.PicaRuntime
{
    /// <summary>
    /// Read access to the Portica configuration for COM clients (PicaConfig implements it).
    /// </summary>
    [ComImport, Guid("53DC9DCE-B5ED-4003-B45D-AC847C303485"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPicaConfig
    {
        /// <summary>
        /// The order of these methods sets the IUnknown vtable slots, so it must not change;
        /// failing HRESULTs surface as exceptions.
        /// </summary>
        void GetValueSize(string name, out uint size);
        void GetValueType(string name, out uint type);
        void GetBoolValue(string name, out bool value);
        void GetNumberValue(string name, out uint value);
        void GetStringValue(string name, out string value);
        void GetMultiStringValue(string name, out string value);
        void GetBinaryValue(string name, ref byte[] value);
        void GetPolicyState(string name, out uint state);
        void GetDynamicNumber64Value(string name, out ulong value);
        void GetChildNames(string name, out string childNames);
    }
}
