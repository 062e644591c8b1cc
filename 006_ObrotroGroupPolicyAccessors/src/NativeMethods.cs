using System;
using System.Security;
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
}
