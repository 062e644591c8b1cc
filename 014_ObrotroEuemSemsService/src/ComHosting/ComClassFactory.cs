using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SYSKIND = System.Runtime.InteropServices.ComTypes.SYSKIND;
using TYPELIBATTR = System.Runtime.InteropServices.ComTypes.TYPELIBATTR;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.ComHosting
{
    /// <summary>
    /// COM class factory of the SEMS service. An instance hands out one object to COM clients: it
    /// registers itself as the class object for the CLSID of that object's type, and revokes the
    /// registration again. The static members write and remove the COM registration (CLSID, AppID
    /// and type library) at install time.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ComClassFactory : ComClassFactory.IClassFactory, IComClassFactoryRegistration
    {
        const int CLSCTX_LOCAL_SERVER = 0x4;
        const int REGCLS_MULTIPLEUSE = 1;
        const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        const int REGKIND_REGISTER = 1;

        const string TypeLibGuidState = "ComClassFactory.TypeLibGuid";
        const string TypeLibMajorState = "ComClassFactory.TypeLibMajor";
        const string TypeLibMinorState = "ComClassFactory.TypeLibMinor";
        const string TypeLibLcidState = "ComClassFactory.TypeLibLcid";
        const string TypeLibSysKindState = "ComClassFactory.TypeLibSysKind";

        object theInstance;
        uint registrationId;

        [ComImport]
        [Guid("00000001-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IClassFactory
        {
            [PreserveSig]
            int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
            [PreserveSig]
            int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
        }

        static class NativeMethods
        {
            [DllImport("ole32.dll", PreserveSig = false)]
            public static extern void CoRegisterClassObject(ref Guid rclsid, IntPtr pUnk, int dwClsContext, int flags, out uint lpdwRegister);

            [DllImport("ole32.dll", PreserveSig = false)]
            public static extern void CoRevokeClassObject(uint dwRegister);

            [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
            public static extern void LoadTypeLibEx(string fullPath, int regKind, out ITypeLib typeLibrary);

            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void UnRegisterTypeLib(ref Guid libId, short major, short minor, int lcid, SYSKIND sysKind);
        }

        int IClassFactory.CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (pUnkOuter != IntPtr.Zero)
            {
                return CLASS_E_NOAGGREGATION;
            }
            IntPtr unknown = Marshal.GetIUnknownForObject(theInstance);
            try
            {
                return Marshal.QueryInterface(unknown, ref riid, out ppvObject);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        int IClassFactory.LockServer(bool fLock)
        {
            return 0;
        }

        /// <summary>
        /// Registers this factory as the class object for the CLSID of the instance's type, so
        /// that every client activation gets that one instance.
        /// </summary>
        public void RegisterFactoryWithCom(object instance)
        {
            if (theInstance != null)
            {
                throw new InvalidOperationException("Class factory already registered");
            }
            theInstance = instance;
            Guid clsid = instance.GetType().GUID;
            NativeMethods.CoRegisterClassObject(ref clsid, Marshal.GetIUnknownForObject(this), CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out registrationId);
        }

        public void UnregisterFactoryFromCom()
        {
            NativeMethods.CoRevokeClassObject(registrationId);
            theInstance = null;
        }

        /// <summary>
        /// Registers a class served by a service: the CLSID points at the AppID, the AppID names the
        /// service and carries the access and launch permissions, and the exe name maps to the AppID.
        /// </summary>
        public static void RegisterClassFactory(Guid clsid, Guid appId, string name, string exeName, RawAcl accessAcl, RawAcl launchAcl)
        {
            RegisterToUseClassFactory(clsid, appId);
            using (RegistryKey clsidKey = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid.ToString("B")))
            {
                clsidKey.SetValue("", name);
            }
            using (RegistryKey appIdKey = Registry.ClassesRoot.CreateSubKey("AppID\\" + appId.ToString("B")))
            {
                appIdKey.SetValue("", name);
                appIdKey.SetValue("LocalService", name);
                appIdKey.SetValue("AccessPermission", ToSecurityDescriptor(accessAcl), RegistryValueKind.Binary);
                appIdKey.SetValue("LaunchPermission", ToSecurityDescriptor(launchAcl), RegistryValueKind.Binary);
            }
            using (RegistryKey exeKey = Registry.ClassesRoot.CreateSubKey("AppID\\" + exeName))
            {
                exeKey.SetValue("AppID", appId.ToString("B"));
            }
        }

        public static void UnregisterClassFactory(Guid clsid, Guid appId, string exeName)
        {
            UnregisterUseOfClassFactory(clsid);
            Registry.ClassesRoot.DeleteSubKeyTree("AppID\\" + appId.ToString("B"), false);
            Registry.ClassesRoot.DeleteSubKeyTree("AppID\\" + exeName, false);
        }

        /// <summary>Lets a class be activated through an AppID that another class registered.</summary>
        public static void RegisterToUseClassFactory(Guid clsid, Guid appId)
        {
            using (RegistryKey clsidKey = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid.ToString("B")))
            {
                clsidKey.SetValue("AppID", appId.ToString("B"));
            }
        }

        public static void UnregisterUseOfClassFactory(Guid clsid)
        {
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + clsid.ToString("B"), false);
        }

        /// <summary>
        /// Registers the type library that lies beside this assembly, and keeps its identity in the
        /// install state for UnregisterTypeLibrary.
        /// </summary>
        public static void RegisterTypeLibrary(string typeLibraryFile, IDictionary stateSaver)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(ComClassFactory).Assembly.Location), typeLibraryFile);
            ITypeLib typeLibrary;
            NativeMethods.LoadTypeLibEx(path, REGKIND_REGISTER, out typeLibrary);

            IntPtr attributePointer;
            typeLibrary.GetLibAttr(out attributePointer);
            try
            {
                TYPELIBATTR attributes = (TYPELIBATTR)Marshal.PtrToStructure(attributePointer, typeof(TYPELIBATTR));
                stateSaver[TypeLibGuidState] = attributes.guid;
                stateSaver[TypeLibMajorState] = attributes.wMajorVerNum;
                stateSaver[TypeLibMinorState] = attributes.wMinorVerNum;
                stateSaver[TypeLibLcidState] = attributes.lcid;
                stateSaver[TypeLibSysKindState] = attributes.syskind;
            }
            finally
            {
                typeLibrary.ReleaseTLibAttr(attributePointer);
            }
        }

        /// <summary>Unregisters the type library recorded by RegisterTypeLibrary, if there is one.</summary>
        public static void UnregisterTypeLibrary(IDictionary savedState)
        {
            if (savedState == null || !savedState.Contains(TypeLibGuidState))
            {
                return;
            }
            Guid libId = (Guid)savedState[TypeLibGuidState];
            NativeMethods.UnRegisterTypeLib(ref libId, (short)savedState[TypeLibMajorState], (short)savedState[TypeLibMinorState],
                (int)savedState[TypeLibLcidState], (SYSKIND)savedState[TypeLibSysKindState]);
        }

        /// <summary>Self-relative security descriptor, owned by the administrators, with the given DACL.</summary>
        static byte[] ToSecurityDescriptor(RawAcl dacl)
        {
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(
                ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative, administrators, administrators, null, dacl);
            byte[] binary = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binary, 0);
            return binary;
        }
    }
}
