using System;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using NativeSecurity;
using System.Security.Policy;
using Obrotro.Portica.UnmanagedUtils;

namespace Obrotro.Portica
{
    /// <summary>
    /// Win32 service-configuration helpers used from the "-addservice" switch.
    /// </summary>
    public class ServiceControl
    {
        // Type of SID to be assigned to a service.  Query may return 
        //       None       - Service is set to have no SID.
        //       Unrestr    - Service is set to Unrestricted.
        //       Restricted - Service is Restricted.
        // See http://msdn.microsoft.com/en-us/library/ms685218(VS.80).aspx
        [FlagsAttribute]
        public enum SERVICE_SID_TYPE
        {
            /// <summary>
            /// Values match the SERVICE_SID_TYPE_* constants expected by ChangeServiceConfig2 and
            /// returned by QueryServiceConfig2.
            /// </summary>
            SERVICE_SID_TYPE_NONE          = 0,
            SERVICE_SID_TYPE_UNRESTRICTED  = 1,
            /// <summary>
            /// RESTRICTED (3) contains the UNRESTRICTED bit (1), so the bitwise check below treats
            /// a restricted service as already having an unrestricted SID.
            /// </summary>
            SERVICE_SID_TYPE_RESTRICTED    = 3,
        }

        // Domain SID including S-1-5 (NT Authority 5) followed by
        // 80 the NT Application Service Domain
        const string svcDomainSid = "S-1-5-80";

        // Checks whether a service is of the given service SID type
        static bool CheckServiceHasSid(
            IntPtr hService,                // handle to service
            SERVICE_SID_TYPE sidType        // SID type
            )
        {
            // Returns false when the query fails, so the caller then attempts the change.
            bool result = false;
            ServiceControlManager.SERVICE_SID_INFO queryStructInfo = new ServiceControlManager.SERVICE_SID_INFO();

            IntPtr ptrInfo = Marshal.AllocHGlobal(Marshal.SizeOf(queryStructInfo));

            uint sidInfoSize;
            bool res = ServiceControlManager.QueryServiceConfig2(
                hService,
                ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO,
                ptrInfo,
                Marshal.SizeOf(queryStructInfo),
                out sidInfoSize);

            if (res)
            {
                queryStructInfo = (ServiceControlManager.SERVICE_SID_INFO)Marshal.PtrToStructure(
                    ptrInfo, typeof(ServiceControlManager.SERVICE_SID_INFO));
                // NONE is 0, and any value ANDed with 0 equals 0, so the general mask test would
                // always match. NONE therefore needs an exact-equality check.
                if ((queryStructInfo.dwServiceSidType == (uint)sidType)
                    && (sidType == SERVICE_SID_TYPE.SERVICE_SID_TYPE_NONE))
                {
                     result = true;
                }
                else if ((queryStructInfo.dwServiceSidType & (uint)sidType) ==
                    (uint)sidType)
                {
                    result = true;
                }
            }
            // The buffer is freed on every path that returns normally. If the query or
            // PtrToStructure throws, it is not freed.
            Marshal.FreeHGlobal(ptrInfo);
            return result;
        }

        // Assigns the given service SID type to the given service and adds
        // the service to the SDK users group.
        public static void AddServiceSid(
            string svcName,                 // service name for the service
            SERVICE_SID_TYPE sidType        // SID type
            )
        {
            // The account name and domain for S-1-5-80 are resolved first. If that fails, the
            // method throws before any handle is opened.
            string svcAccountName = String.Empty;
            string svcAccountDomain = String.Empty;
            if(!Authorization.GetAccountNameFromSid(svcDomainSid,
                                                ref svcAccountName, ref svcAccountDomain))
            {
                throw new PorticaInstallException(Properties.Resources.Install_AddSvcSidError);
            }

            // Both handles start as zero so the finally block can close whichever ones were
            // opened.
            IntPtr schSCManager = IntPtr.Zero;
            IntPtr schService = IntPtr.Zero;

            try
            {
                // Open a handle to the SCM database. 
                schSCManager = ServiceControlManager.OpenSCManager(
                    null,                                   // local computer
                    null,                                   // ServicesActive database
                    ServiceControlManager.SC_MANAGER_ALL_ACCESS);  // full access rights

                if (schSCManager == IntPtr.Zero)
                {
                    throw new PorticaInstallException(Properties.Resources.Install_OpenSCMError);
                }

                // Open a handle to the service.
                schService = ServiceControlManager.OpenService(
                    schSCManager,               // handle to SCM database
                    svcName,                    // name of service
                    ServiceControlManager.SERVICE_CHANGE_CONFIG);         // Change config of service

                if (schService == IntPtr.Zero)
                {
                    throw new PorticaInstallException(Properties.Resources.Install_OpenSvcError);
                }

                // Only change the service Sid when necessary
                if (!CheckServiceHasSid(schService, sidType))
                {
                    // Create the info structure
                    ServiceControlManager.SERVICE_SID_INFO sidInfo = new ServiceControlManager.SERVICE_SID_INFO();

                    sidInfo.dwServiceSidType = (uint)sidType;
                    IntPtr infoBuff = Marshal.AllocHGlobal(Marshal.SizeOf(sidInfo));
                    Marshal.StructureToPtr(sidInfo, infoBuff, false);

                    // Change the configuration
                    bool res = ServiceControlManager.ChangeServiceConfig2(
                       schService,                     // handle to service
                       ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO,      // info level
                       infoBuff);                       // new config

                    // The buffer is freed before res is checked, so a failed change does not leak
                    // it.
                    Marshal.FreeHGlobal(infoBuff);

                    if (!res)
                    {
                        throw new PorticaInstallException(Properties.Resources.Install_AddSvcSidError);
                    }
                }
                // Adds the service under the domain resolved for S-1-5-80 to the group.
                PorticaInstallerAuthzGroup.AddUserNameToGroup(
                    "Portica SDK Users", svcName, svcAccountDomain);
            }
            // Release handles
            finally
            {
                // Called even for handles that are still zero when the open failed.
                ServiceControlManager.CloseServiceHandle(schSCManager);
                ServiceControlManager.CloseServiceHandle(schService);
            }
        }
    }
}
