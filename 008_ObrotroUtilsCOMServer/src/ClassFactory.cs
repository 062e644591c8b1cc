namespace Obrotro.Utils.COMServer
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using System.Reflection;
    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Class factory for simple COM objects see ClassFactoryImp<T> for a example regarding its usage
    /// </summary>
    public abstract class ClassFactory : IClassFactory
    {
        protected uint m_ClassContext;
        protected string m_ProgId;
        protected Guid m_ClassId;
        protected UInt32 m_Flags;
        protected UInt32 m_Cookie;

        /// <summary>
        /// Constructer
        /// </summary>
        public ClassFactory()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            m_ClassContext = 0;
            m_Flags = 0;
            m_Cookie = 0;
            ft.Exit();
        }

        public ClassFactory(String progId, Guid clsid, CLSCTX context, REGCLS flags)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "ProgId:{0} CLSID:{1} Context:{2} Flags:{3:x}", progId, clsid, context, flags);
            m_ProgId = progId;
            m_ClassId = clsid;
            m_ClassContext = (UInt32)context;
            m_Flags = (UInt32)flags;
            ft.Exit();
        }

        public string ProgId
        {
            get
            {
                return m_ProgId;
            }
        }

        public Guid ClassId
        {
            get
            {
                return m_ClassId;
            }
        }

        public uint ClassContext
        {
            get { return m_ClassContext; }
        }

        /// <summary>
        /// The registration flags such as REGCLS.REGCLS_MULTIPLEUSE or REGCLS.REGCLS_SUSPENDED
        /// </summary>
        public uint Flags
        { get { return m_Flags; } }

        /// <summary>
        /// Register the instance's class with the local machine
        /// </summary>
        public bool RegisterClassObject()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "CLSID:{0}", m_ClassId);
            int hr = Ole32.CoRegisterClassObject(ref m_ClassId,
                                                 this,
                                                 m_ClassContext,
                                                 m_Flags,
                                                 out m_Cookie);
            // COM reports failure as a negative HRESULT; success codes include positive values, so
            // only the sign is tested.
            if (hr < 0)
            {
                ft.Log(FunctionTraceLevel.Error, "CLSID:{0} Error:{1:x}", m_ClassId, hr);
            }
            ft.Exit();
            return (hr >= 0);
        }

        /// <summary>
        /// Revoke the registration of the instance's class with the local machine
        /// </summary>
        public bool RevokeClassObject()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "CLSID:{0}", m_ClassId);
            // Uses the cookie from the last successful RegisterClassObject; if registration never
            // succeeded the cookie is still whatever the constructor left, normally 0.
            int hr = Ole32.CoRevokeClassObject(m_Cookie);
            if (hr < 0)
            {
                ft.Log(FunctionTraceLevel.Error, "CLSID:{0} Error:{1:x}", m_ClassId, hr);
            }
            ft.Exit();
            return (hr >= 0);
        }

        /// <summary>
        /// Suspend all class objects registered with the local machine
        /// </summary>
        public static bool SuspendClassObjects()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Affects every class object registered in this process, not just this factory's
            // class; new activation requests are refused until ResumeClassObjects.
            int hr = Ole32.CoSuspendClassObjects();
            if (hr < 0)
            {
                ft.Log(FunctionTraceLevel.Error, "Error:{0:x}", hr);
            }
            ft.Exit();
            return hr >= 0;
        }

        /// <summary>
        /// Resume/Re-register all class objects registered with the local machine
        /// </summary>
        public static bool ResumeClassObjects()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Needed after registering with REGCLS_SUSPENDED, which the ClassFactoryImp
            // constructors use by default: such classes cannot be activated until this call is
            // made once, after all factories are registered.
            int hr = Ole32.CoResumeClassObjects();
            if (hr < 0)
            {
                ft.Log(FunctionTraceLevel.Error, "Error:{0:x}", hr);
            }
            return hr >= 0;
        }

        /// <summary>
        /// Setup registry entries for the class to announce progid and ap/exe has a server capable of serving these instances
        /// </summary>
        /// <param name="AppPath">The path to the exe hosting this instance</param>
        /// <param name="AppId">A unique ID identifying the Application within COM</param>
        public void Install(String AppPath, Guid AppId, String appName)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary, "ProgId:{0} CLSID:{1} AppID:{2}", m_ProgId, m_ClassId.ToString("B"), AppId.ToString("B"));
            try
            {
                // Registry key name uses the braced form, for example
                // {00000000-0000-0000-0000-000000000000}, which is what COM looks up under
                // HKCR\CLSID.
                String txtClsId = @"CLSID\" + m_ClassId.ToString("B");
                RegistryKey hkClsId = Registry.ClassesRoot.CreateSubKey(txtClsId);
                // Without a ProgId only the CLSID key, the optional LocalServer32 and AppID are
                // written, so the class can be created by CLSID but not by name.
                if (!string.IsNullOrEmpty(m_ProgId))
                {
                    // set the default value for the classes progid
                    hkClsId.SetValue(null, m_ProgId);

                    // set the progid element
                    RegistryKey hkProgId = hkClsId.CreateSubKey("ProgId");
                    hkProgId.SetValue(null, m_ProgId);

                    // create the save for winform like references
                    RegistryKey hkProg = Registry.ClassesRoot.CreateSubKey(m_ProgId);
                    // The ProgId\CLSID mapping lets clients that create by name resolve the name
                    // back to this CLSID.
                    RegistryKey hkCLSID = hkProg.CreateSubKey("CLSID");
                    hkCLSID.SetValue(null, m_ClassId.ToString("B"));
                }
                // create server element
                if (!string.IsNullOrEmpty(AppPath))
                {
                    // LocalServer32 is what lets COM launch the exe when no instance is running;
                    // with an empty AppPath the class is only reachable while the server has it
                    // registered.
                    RegistryKey hkLocalServer = hkClsId.CreateSubKey("LocalServer32");
                    hkLocalServer.SetValue(null, AppPath);
                }
                // set the AppID element
                hkClsId.SetValue("AppID", AppId.ToString("B"));
            }
            catch (Exception e)
            {
                // Keys already created before the failure are left in place; the exception is
                // logged and rethrown to the caller.
                ft.Except(e);
                throw;
            }
            ft.Exit();
        }

        /// <summary>
        /// Remove registy entries for the class
        /// </summary>
        public void Uninstall()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary, "CLSID:{0}", m_ClassId.ToString("B"));
            try
            {
                // The ProgId tree is deleted first; if it is missing the ArgumentException skips
                // the CLSID deletion as well, so a partial earlier uninstall can leave the CLSID
                // key behind.
                Registry.ClassesRoot.DeleteSubKeyTree(m_ProgId);
                String txtClsId = @"CLSID\" + m_ClassId.ToString("B");
                Registry.ClassesRoot.DeleteSubKeyTree(txtClsId);
            }
            catch (ArgumentException)
            {
                // probably already deleted.
            }
            ft.Exit();
        }

        /// <summary>
        /// the CreateInstance called by the COM interop glue
        /// </summary>
        public void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "IID:{0}", riid );
            // Any exception thrown here, such as the E_NOINTERFACE COMException, is returned to
            // the COM caller as its HRESULT by the interop layer.
            FactoryCreateInstance(pUnkOuter, ref riid, out ppvObject);
            ft.Exit();
        }

        /// <summary>
        /// Server lock is called to inform ole the the server cannot be unloaded even if it is idol
        /// </summary>
        public void LockServer(bool bLock)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(),FunctionTraceLevel.Full, "Lock:{0}", bLock);
            if (bLock)
            {
                // Locks and unlocks are forwarded to the process-wide Server so the server stays
                // alive while a client holds a lock, even with no live objects.
                Server.instance.Lock();
            }
            else
            {
                Server.instance.Unlock();
            }
            ft.Exit();
        }

        /// <summary>
        /// CreateInstance supplied by the subclass or by derived classes from ClassFactoryImp<T> to fulfill the IClassFactory interface
        /// </summary>
        public abstract void FactoryCreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
    }

    /// <summary>
    /// Template type implementation of the ClassFactory Class.
    /// To use this class with a default setup
    /// 1. Define a class that implements interfaces exposed over COM
    /// 2. Create a COM ClassFactory for your class as follows
    ///     ClassFactory cf = new ClassFactoryImp<Class1>();
    ///     cf.RegisterClassObject();
    /// 3. Set cf as a field on your COM server
    /// 4. Finally revoke your class object when the COM server exits
    ///     cf.RevokeClassObject()
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ClassFactoryImp<T> : ClassFactory where T : new()
    {
        /// <summary>
        /// Construct a ClassFactory with most common options
        /// By default this constructor will setup a class that provides multiple instances
        /// using the Guid and progid generated from the class type
        /// </summary>
        public ClassFactoryImp()
            : base(Marshal.GenerateProgIdForType(typeof(T)),
                   Marshal.GenerateGuidForType(typeof(T)),
                   CLSCTX.CLSCTX_LOCAL_SERVER,
                   REGCLS.REGCLS_MULTIPLEUSE | REGCLS.REGCLS_SUSPENDED)
        {
            // The trace is entered but never exited in these constructors.
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(),FunctionTraceLevel.Summary,"ProgId:{0} ClSID:{1}",ProgId,ClassId);
        }

        /// <summary>
        /// Construct a Customized ClassFactory
        /// </summary>
        /// <param name="context">The class context to register the class object with</param>
        public ClassFactoryImp(CLSCTX context)
            : base(Marshal.GenerateProgIdForType(typeof(T)),
                   Marshal.GenerateGuidForType(typeof(T)),
                    context,
                   REGCLS.REGCLS_MULTIPLEUSE | REGCLS.REGCLS_SUSPENDED)
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Summary, "ProgId:{0} ClSID:{1}", ProgId, ClassId);
        }

        public ClassFactoryImp(CLSCTX context, REGCLS flags)
            : base(Marshal.GenerateProgIdForType(typeof (T)),
                   Marshal.GenerateGuidForType(typeof (T)),
                   context,
                   flags)
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "ProgId:{0} ClSID:{1}", ProgId, ClassId);
        }

        /// <summary>
        /// Implementation of CreateInstance as per the IClassFactory definition
        /// </summary>
        /// <param name="ppvObject">pointer to the object created</param>
        public override void FactoryCreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "ClSID:{0}",ClassId);
            Type interfaceType = null;
            foreach (Type t in typeof(T).GetInterfaces())
            {
                ft.Log("FactoryCreateInstance riid:{0} Type:{1}", riid, t.Name);
                // A request for IDispatch or IUnknown matches the first interface T implements, so
                // the returned pointer is for that interface; if T implements no interfaces, even
                // IUnknown fails with E_NOINTERFACE.
                if (riid == Marshal.GenerateGuidForType(t) ||
                    riid == Ole32.IID_IDispatch ||
                    riid == Ole32.IID_IUnknown)
                {
                    interfaceType = t;
                    break;
                }
            }

            // E_NOINTERFACE is the code IClassFactory callers expect when the
            // requested interface is not supported.
            if (interfaceType == null)
            {
                throw new COMException("No interface", unchecked((int)COM_STATUS.E_NOINTERFACE));
            }
            // A new T is created on every call; pUnkOuter is ignored, so aggregation is never
            // honoured.
            T t1 = new T();

            // Returns an AddRef'd interface pointer; ownership of that reference passes to the COM
            // caller.
            ppvObject = Marshal.GetComInterfaceForObject(t1, interfaceType);
            ft.Exit();
        }
    }
}
