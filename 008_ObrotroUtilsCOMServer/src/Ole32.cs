/*
 * Declares entry points into ole32.dll and oleaut32.dll, flag enums and status codes that mirror
 * the COM headers, and an IClassFactory interface imported from COM. ClassFactory passes CLSCTX
 * and REGCLS values as uint to CoRegisterClassObject, keeps the returned cookie, and later hands
 * that cookie to CoRevokeClassObject. ClassFactoryImp compares requested IIDs against IID_IUnknown
 * and IID_IDispatch, and throws with E_NOINTERFACE from COM_STATUS when nothing matches.
 */
namespace Obrotro.Utils.COMServer
{
    using System;
    using System.Runtime.InteropServices;

    // Helper class to export imports to Ole32.dll
    class Ole32
    {
        /// <summary>
        /// Returns an HRESULT, where a negative value means failure; dwCoInit takes COINIT values
        /// cast to uint.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

        [DllImport("ole32.dll")]
        public static extern void CoUninitialize();

        /// <summary>
        /// Each enum parameter has a uint underlying type, so it marshals as a 32-bit value.
        /// </summary>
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
        /// lpdwRegister receives the cookie that ClassFactory stores in m_Cookie, and only that
        /// value revokes the registration. pUnk is marshalled as IUnknown, so COM receives a
        /// wrapper around the managed factory.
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
        /// ClassFactoryImp registers with REGCLS_SUSPENDED unless given other flags, so its class
        /// objects stay unavailable to clients until CoResumeClassObjects runs.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoSuspendClassObjects();

        [DllImport("ole32.dll")]
        public static extern int CoResumeClassObjects();

        /// <summary>
        /// tlib is passed by ref so the loaded type library comes back through it.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        public static extern int LoadTypeLib(
            [MarshalAs(UnmanagedType.BStr)] string filename,
            ref System.Runtime.InteropServices.ComTypes.ITypeLib tlib
        );
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterTypeLib(
            System.Runtime.InteropServices.ComTypes.ITypeLib tlib,
            [MarshalAs(UnmanagedType.BStr)] string fullPath,
            [MarshalAs(UnmanagedType.BStr)] string helpDir
        );
        /// <summary>
        /// SetLastError lets a caller read the Win32 error with Marshal.GetLastWin32Error right
        /// after this call.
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
        /// FactoryCreateInstance compares riid against these, and a request for either one matches
        /// the first interface that T implements.
        /// </summary>
        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        public static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

        public const int S_OK = 0;
    }

    /// <summary>
    /// COINIT_MULTITHREADED is zero, so it cannot be tested as a set bit; it means only that the
    /// apartment bit is absent.
    /// </summary>
    [Flags]
    public enum COINIT : uint
    {
        COINIT_MULTITHREADED = 0x0,
        COINIT_APARTMENTTHREADED = 0x2,
        COINIT_DISABLE_OLE1DDE = 0x4,
        COINIT_SPEED_OVER_MEMORY = 0x8,
    }

    /// <summary>
    /// Composite members combine single bits, e.g. CLSCTX_SERVER = 0x1 | 0x4 | 0x10 = 0x15, and
    /// CLSCTX_ALL adds 0x2 to give 0x17.
    /// </summary>
    [Flags]
    public enum CLSCTX : uint
    {
        CLSCTX_INPROC_SERVER = 0x1,
        CLSCTX_INPROC_HANDLER = 0x2,
        CLSCTX_LOCAL_SERVER = 0x4,
        CLSCTX_INPROC_SERVER16 = 0x8,
        CLSCTX_REMOTE_SERVER = 0x10,
        CLSCTX_INPROC_HANDLER16 = 0x20,
        CLSCTX_RESERVED1 = 0x40,
        CLSCTX_RESERVED2 = 0x80,
        CLSCTX_RESERVED3 = 0x100,
        CLSCTX_RESERVED4 = 0x200,
        CLSCTX_NO_CODE_DOWNLOAD = 0x400,
        CLSCTX_RESERVED5 = 0x800,
        CLSCTX_NO_CUSTOM_MARSHAL = 0x1000,
        CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000,
        CLSCTX_NO_FAILURE_LOG = 0x4000,
        CLSCTX_DISABLE_AAA = 0x8000,
        CLSCTX_ENABLE_AAA = 0x10000,
        CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000,
        CLSCTX_INPROC = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER,
        CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
        CLSCTX_ALL = CLSCTX_SERVER | CLSCTX_INPROC_HANDLER
    }
    /// <summary>
    /// REGCLS_SINGLEUSE is zero, so flags without 0x1 mean single use; the default ClassFactoryImp
    /// flags are 0x1 | 0x4 = 0x5.
    /// </summary>
    [Flags]
    public enum REGCLS : uint
    {
        REGCLS_SINGLEUSE = 0,
        REGCLS_MULTIPLEUSE = 0x1,
        REGCLS_MULTI_SEPARATE = 0x2,
        REGCLS_SUSPENDED = 0x4,
        REGCLS_SURROGATE = 0x8
    }

    [Flags]
    public enum EOLE_AUTHENTICATION_CAPABILITIES : uint
    {
        EOAC_NONE = 0,
        EOAC_MUTUAL_AUTH = 0x1,
        EOAC_SECURE_REFS = 0x2,
        EOAC_ACCESS_CONTROL = 0x4,
        EOAC_APPID = 0x8,
        EOAC_DYNAMIC = 0x10,
        EOAC_STATIC_CLOAKING = 0x20,
        EOAC_DYNAMIC_CLOAKING = 0x40,
        EOAC_ANY_AUTHORITY = 0x80,
        EOAC_MAKE_FULLSIC = 0x100,
        EOAC_REQUIRE_FULLSIC = 0x200,
        EOAC_AUTO_IMPERSONATE = 0x400,
        EOAC_DEFAULT = 0x800,
        EOAC_DISABLE_AAA = 0x1000,
        EOAC_NO_CUSTOM_MARSHAL = 0x2000
    }

    public enum RPC_C_AUTHN_LEVEL : uint
    {
        RPC_C_AUTHN_LEVEL_DEFAULT       = 0,
        RPC_C_AUTHN_LEVEL_NONE          = 1,
        RPC_C_AUTHN_LEVEL_CONNECT       = 2,
        RPC_C_AUTHN_LEVEL_CALL          = 3,
        RPC_C_AUTHN_LEVEL_PKT           = 4,
        RPC_C_AUTHN_LEVEL_PKT_INTEGRITY = 5,
        RPC_C_AUTHN_LEVEL_PKT_PRIVACY   = 6
    }

    public enum RPC_C_IMP_LEVEL : uint
    {
        RPC_C_IMP_LEVEL_DEFAULT         = 0,
        RPC_C_IMP_LEVEL_ANONYMOUS       = 1,
        RPC_C_IMP_LEVEL_IDENTIFY        = 2,
        RPC_C_IMP_LEVEL_IMPERSONATE     = 3,
        RPC_C_IMP_LEVEL_DELEGATE        = 4
    }

    public enum COM_RIGHTS : uint
    {
        EXECUTE = 0x1,
        EXECUTE_LOCAL = 0x2,
        EXECUTE_REMOTE = 0x4,
        ACTIVATE_LOCAL = 0x8,
        ACTIVATE_REMOTE = 0x10
    }    
    
    /// <summary>
    /// Failure codes exceed int.MaxValue and only fit in uint; ClassFactoryImp converts
    /// E_NOINTERFACE with unchecked((int)...) to get the negative HRESULT that COMException takes.
    /// </summary>
    public enum COM_STATUS : uint
    {
        S_OK = 0,
        S_FALSE = 1,
        E_UNEXPECTED = 0x8000FFFF,
        E_NOTIMPL = 0x80004001,
        E_NOINTERFACE = 0x80004002,
        E_POINTER = 0x80004003,
        E_ABORT = 0x80004004,
        E_FAIL = 0x80004005,
        E_ACCESSDENIED = 0x80070005,
        E_HANDLE = 0x80070006,
        E_OUTOFMEMORY = 0x8007000E,
        E_INVALIDARG = 0x80070057,
    }

    /// <summary>
    /// ComImport with this Guid makes the runtime expose ClassFactory to COM under this interface
    /// identity, and InterfaceIsIUnknown gives a vtable with no IDispatch methods.
    /// </summary>
    [ComImport, ComVisible(false),
    Guid("00000001-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// Method order must match the COM vtable slots that follow the IUnknown methods;
        /// reordering would send COM calls to the wrong method.
        /// </summary>
        void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
        /// <summary>
        /// ClassFactory.LockServer routes fLock to Server.instance.Lock when true and Unlock when
        /// false.
        /// </summary>
        void LockServer(bool fLock);
    }
}

