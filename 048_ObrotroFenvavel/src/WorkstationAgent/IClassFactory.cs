/*
 * Managed declaration of the standard COM IClassFactory interface, imported by its well-known IID.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

// The IClassFactory interface exposed by COM.
namespace Obrotro.Fenvavel.WorkstationAgent
{
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT as int instead of throwing, so callers must check
        /// it.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock); 
    }
}
