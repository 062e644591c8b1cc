/*
 * Registers and unregisters a COM server and its type library when the assembly is run by install
 * tooling. Install runs the base installer, passes this object to Server.instance.Install, which
 * can read the settings held in its properties, and then registers the type library found beside
 * the executing assembly. Uninstall keeps the same order but passes only the AppId to
 * Server.instance.Uninstall before unregistering the type library. Every step is bracketed by a
 * FunctionTrace entered at the start and exited at the end, and type library failures are logged
 * through it and rethrown.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

//
// Work around for csc build warning CS4014: suppress "This call is not awaited, execution of the current method continues before the call is completed".
//
#pragma warning disable 4014

namespace Obrotro.Utils.COMServer
{
    /// <summary>
    /// RunInstaller(true) marks this class as an installer that tools such as InstallUtil create
    /// and run when the assembly is installed or uninstalled.
    /// </summary>
    [RunInstaller(true)]
    public class ComInstaller : Installer
    {
        private String m_AppPath;
        private Guid m_AppId;
        private String m_AppName;
        private String m_TypeLibName;
        private String m_ServiceName;
        /// <summary>
        /// Read through AuthnLevel by whatever receives this object in Install; the uninstall path
        /// never uses it.
        /// </summary>
        private RPC_C_AUTHN_LEVEL m_AuthnLevel;
        /// <summary>
        /// The setters store the caller's array reference without copying it, so later changes the
        /// caller makes to the array are seen here.
        /// </summary>
        private byte[] m_LaunchPermissionAcl;
        private byte[] m_AccessPermissionAcl;
        private IContainer components;

        public ComInstaller() {
            InitializeComponent();
        }

        #region Installer stuff..
        public String AppPath
        {
            get
            {
                return m_AppPath;
            }
            set
            {
                m_AppPath = value;
            }
        }

        public String ServiceName
        {
            get
            {
                return m_ServiceName;
            }
            set
            {
                m_ServiceName = value;
            }
        }
        public Guid AppId
        {
            get
            {
                return m_AppId;
            }

            set
            {
                m_AppId = value;
            }
        }

        public String AppName
        {
            get
            {
                return m_AppName;
            }
            set
            {
                m_AppName = value;
            }
        }

        public RPC_C_AUTHN_LEVEL AuthnLevel
        {
            get
            {
                return m_AuthnLevel;
            }
            set
            {
                m_AuthnLevel = value;
            }
        }

        public String TypeLibName
        {
            get { return m_TypeLibName; }
            set { m_TypeLibName = value; }
        }
        public byte[] LaunchPermission
        {
            get
            {
                return m_LaunchPermissionAcl;
            }

            set
            {
                m_LaunchPermissionAcl = value;
            }
        }
        public byte[] AccessPermission
        {
            get
            {
                return m_AccessPermissionAcl;
            }

            set
            {
                m_AccessPermissionAcl = value;
            }
        }
        #endregion

        /// <summary>
        /// The order matters: if base.Install or the server step throws, the type library is never
        /// registered, and the finally block still closes the trace.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                base.Install(stateSaver);
                Server.instance.Install(this);
                RegisterTypeLibrary();
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Only m_AppId reaches the server here, so the other properties do not have to be set for
        /// uninstall.
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try 
            {
                base.Uninstall(savedState);
                Server.instance.Uninstall(m_AppId);
                UnregisterTypeLibrary();
            }
            finally 
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// A null or empty TypeLibName skips registration but still exits the trace. The file is
        /// resolved against the executing assembly's folder, so a TypeLibName of Lib.tlb with the
        /// assembly in folder D gives D\Lib.tlb.
        /// </summary>
        private void RegisterTypeLibrary()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full, "TypelibName={0}", m_TypeLibName);
            if (!string.IsNullOrEmpty(m_TypeLibName))
            {
                try
                {
                    String dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    String filePath = Path.Combine(dir, m_TypeLibName);
                    System.Runtime.InteropServices.ComTypes.ITypeLib typeLib = null;
                    int hr = Ole32.LoadTypeLib(filePath, ref typeLib);
                    // A success HRESULT alone is not enough, because a null library could not be
                    // registered.
                    if (hr != Ole32.S_OK || typeLib == null)
                    {
                        string message = string.Format("{0} {1}", Properties.Resources.Install_FailedToLoadTypeLibrary, filePath);
                        throw new System.Runtime.InteropServices.COMException(message, hr);
                    }

                    // The folder of the .tlb file is passed as the help directory for the
                    // registration.
                    hr = Ole32.RegisterTypeLib(typeLib, filePath, Path.GetDirectoryName(filePath));
                    if (hr != Ole32.S_OK)
                    {
                        string message = string.Format("{0} {1}", Properties.Resources.Install_FailedToRegTypeLibrary, filePath);
                        throw new System.Runtime.InteropServices.COMException(message, hr);
                    }
                }
                catch (Exception e) 
                {
                    // Any exception is recorded and rethrown with its original stack, so ft.Exit
                    // below is reached only on success or when the name is empty.
                    ft.Except(e);
                    throw;
                }
            }
            ft.Exit();
        }

        /// <summary>
        /// The library is loaded only to read its GUID, version, LCID and system kind, which
        /// UnRegisterTypeLib uses to find the registration to remove.
        /// </summary>
        private void UnregisterTypeLibrary()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full, "TypelibName={0}", m_TypeLibName);
            if (!string.IsNullOrEmpty(m_TypeLibName))
            {
                try
                {
                    String dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    String filePath = Path.Combine(dir, m_TypeLibName);
                    System.Runtime.InteropServices.ComTypes.ITypeLib typeLib = null;
                    int hr = Ole32.LoadTypeLib(filePath, ref typeLib);
                    if (hr != Ole32.S_OK || typeLib == null)
                    {
                        string message = string.Format("{0} {1}", Properties.Resources.Install_FailedToLoadTypeLibrary, filePath);
                        throw new System.Runtime.InteropServices.COMException(message, hr);
                    }

                    IntPtr ptrTypeLibAttr = IntPtr.Zero;
                    // GetLibAttr returns a pointer to a TYPELIBATTR owned by the library, and
                    // PtrToStructure copies it into a managed struct.
                    typeLib.GetLibAttr(out ptrTypeLibAttr);
                    System.Runtime.InteropServices.ComTypes.TYPELIBATTR typeLibAttr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrTypeLibAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                    Ole32.UnRegisterTypeLib(ref typeLibAttr.guid, typeLibAttr.wMajorVerNum, typeLibAttr.wMinorVerNum, typeLibAttr.lcid, typeLibAttr.syskind);
                    // The attribute block is released only after its fields have been copied and
                    // used.
                    typeLib.ReleaseTLibAttr(ptrTypeLibAttr);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // Only COMException is caught and traced here, so other exceptions leave the
                    // method without an Except entry.
                    ft.Except(e);
                    throw;
                }
            }
            ft.Exit();
        }

        #region protected methods

        /// <summary>
        /// The container is disposed only on the explicit Dispose(true) path; the base class always
        /// gets the call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Creates the container that Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
