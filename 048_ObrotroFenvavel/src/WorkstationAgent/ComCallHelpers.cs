/*
 * Gathers P/Invoke declarations and constants for registering and revoking COM class objects,
 * setting proxy security and loading or unregistering type libraries. Every import sets
 * PreserveSig = false, so a failing HRESULT is thrown as a managed exception instead of being
 * returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public static class ComCallHelpers
    {
        /// <summary>
        /// Passed as LoadTypeLibEx's registerKind, where 1 asks for the library to be registered as
        /// well as loaded.
        /// </summary>
        internal const Int32 registerKindRegister = 0x1;

        public const Int32 aclRevision = 2;

        internal static class NativeMethods
        {
            /// <summary>
            /// lpdwRegister receives the cookie for this registration, which must be kept and later
            /// passed to CoRevokeClassObject.
            /// </summary>
            [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
            public static extern void CoRegisterClassObject(
                [In]  ref Guid rclsid,
                [In]  IntPtr pUnkn,
                ClassContexts dwClsContext,
                ComClassRegisterSettings flags,
                out UInt32 lpdwRegister);

            [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
            public static extern void CoRevokeClassObject(UInt32 dwRegister);

            /// <summary>
            /// Sets the authentication, impersonation and capability levels on a proxy; pProxy is a
            /// raw interface pointer, not a managed object.
            /// </summary>
            [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
            public static extern void CoSetProxyBlanket(
                [In]  IntPtr pProxy,
                [In]  Int32 dwAuthnSvc,
                [In]  Int32 dwAuthzSvc,
                [In]  IntPtr pServerPrincName,
                [In]  Int32 pAuthnLevel,
                [In]  Int32 pImpLevel,
                [In]  IntPtr pAuthInfo,
                [In]  Int32 capabilities);

            [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
            public static extern void LoadTypeLibEx(
                [In, MarshalAs(UnmanagedType.BStr)]         String fullPath,
                [In]                                        Int32 registerKind,
                [Out, MarshalAs(UnmanagedType.Interface)]   out System.Runtime.InteropServices.ComTypes.ITypeLib typeLibrary);

            [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
            public static extern void UnRegisterTypeLib(
               [In] ref Guid tlbId,
               [In] short versionMajor,
               [In] short versionMinor,
               [In] int localeId,
               [In] System.Runtime.InteropServices.ComTypes.SYSKIND systemKind);
        }

        internal class HResult
        {
            public const Int32 S_Ok = 0;
            /// <summary>
            /// The HRESULT a class factory returns when asked to aggregate; unchecked is needed
            /// because 0x80040110 exceeds Int32.MaxValue.
            /// </summary>
            public const Int32 Class_E_NoAggregation = unchecked((Int32)(0x80040110));

            private HResult()
            {
            }
        }

        [Flags]
        public enum ClassContexts
        {
            InProcServer = 0x1,
            InProcHandler = 0x2,
            LocalServer = 0x4,
            InProcServer16 = 0x8,
            RemoteServer = 0x10,
            InProcHandler16 = 0x20,
            Reserved1 = 0x40,
            Reserved2 = 0x80,
            Reserved3 = 0x100,
            Reserved4 = 0x200,
            NoCodeDownload = 0x400,
            Reserved5 = 0x800,
            NoCustomMarshal = 0x1000,
            EnableCodeDownload = 0x2000,
            NoFailureLog = 0x4000,
            DisableAaa = 0x8000,
            EnableAaa = 0x10000
        }

        /// <summary>
        /// SingleUse is 0, so it means no other flag is set; for example, MultipleUse | Suspended =
        /// 5 gives a reusable class object that stays suspended until resumed.
        /// </summary>
        [Flags]
        public enum ComClassRegisterSettings
        {
            SingleUse = 0,
            MultipleUse = 1,
            MultiSeparate = 2,
            Suspended = 4,
            Surrogate = 8,
        }
    }
}
