namespace Obrotro.Utils.COMServer
{
    using System;
    using System.Runtime.InteropServices;

    // Helper class to export imports to Ole32.dll
    class Ole32
    {
        [DllImport("ole32.dll")]
        public static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

        [DllImport("ole32.dll")]
        public static extern void CoUninitialize();

        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr pVoid,
                                                        int cAuthSvc,
                                                        IntPtr asAuthSvc,
                                                        IntPtr pReserved1,
                                                        RPC_C_AUTHN_LEVEL dwAuthnLevel,
                                                        RPC_C_IMP_LEVEL dwImpLevel,
                                                        IntPtr pAuthList,
                                                        EOLE_AUTHENTICATION_CAPABILITIES dwCapabilities,
                                                        IntPtr pReserved3);
        [DllImport("ole32.dll")]
        public static extern int CoDisconnectObject(IntPtr pUnknown, uint dwReserved);

        /// <summary>
        /// pUnk is marshalled as IUnknown so the managed factory is exposed through its COM
        /// callable wrapper; lpdwRegister receives the cookie later needed by CoRevokeClassObject.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject
            (
             [In] ref Guid rclsid,
             [MarshalAs(UnmanagedType.IUnknown)] 
            object pUnk,
             UInt32 dwClsContext,
             uint flags,
             out uint lpdwRegister
            );

        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(UInt32 dwRegister);

        /// <summary>
        /// Suspends every class object registered by this process until CoResumeClassObjects is
        /// called.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoSuspendClassObjects();

        [DllImport("ole32.dll")]
        public static extern int CoResumeClassObjects();

        /// <summary>
        /// filename is passed as a BSTR; tlib receives the loaded type library, and a negative
        /// return means loading failed.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        public static extern int LoadTypeLib(
            [MarshalAs(UnmanagedType.BStr)] string filename,
            ref System.Runtime.InteropServices.ComTypes.ITypeLib tlib
        );
        /// <summary>
        /// fullPath is stored in the registry as the type library's location, so it should be the
        /// full path of the file.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterTypeLib(
            System.Runtime.InteropServices.ComTypes.ITypeLib tlib,
            [MarshalAs(UnmanagedType.BStr)] string fullPath,
            [MarshalAs(UnmanagedType.BStr)] string helpDir
        );
        /// <summary>
        /// The GUID, version, locale ID and SYSKIND must match the registered library exactly for
        /// the entries to be removed.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int UnRegisterTypeLib(
            ref Guid libID,
            short wVerMajor,
            short wVerMinor,
            int lCID,
            System.Runtime.InteropServices.ComTypes.SYSKIND tSysKind
        );
        /// <summary>
        /// Standard interface IDs of IUnknown and IDispatch, which every COM object can be queried
        /// for.
        /// </summary>
        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        public static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
    }
}
