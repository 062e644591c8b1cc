/*
 * Asks the local server, through native calls, whether a named license component is present. It
 * reopens the server and retries every three seconds for as long as the result is ERROR_NO_DATA,
 * and returns the licensed flag once any other result comes back.
 */
using System.Runtime.InteropServices;
using System;
using System.Threading;

namespace Obrotro.Euem.Sems.Plugins
{
    public interface ILicenseQuery
    {
        bool WaitForLicenseResult(string licenseType);
    }
}

namespace Obrotro.Euem.Sems.Plugins.Support
{
    public class LicenseQuery : ILicenseQuery
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_NO_DATA = 232;

        private struct LicenseStatus
        {
            public bool licensed;
            public uint major;
            public uint minor;
            public int resultCode;
        }

        private static class NativeMethods
        {
            [DllImport("ctxrpc.dll")]
            public static extern IntPtr CtxOpenLocalServer();
            [DllImport("ctxrpc.dll", CharSet = CharSet.Unicode)]
            public static extern int CtxQueryCompStatus(IntPtr serverHandle,
                string ComponentName, ref uint LicenseComponentMajorVersion,
                ref uint LicenseComponentMinorVersion, ref bool ComponentState);
            [DllImport("ctxrpc.dll")]
            public static extern bool CtxCloseServer(IntPtr serverHandle);
        }

        private IComPluginTrace pluginTrace;

        public LicenseQuery(IComPluginTrace pluginTrace)
        {
            if (pluginTrace == null)
            {
                throw new System.ArgumentNullException("pluginTrace");
            }

            this.pluginTrace = pluginTrace;
        }

        /// <summary>
        /// Opens a handle, queries the component and closes the handle again. A zero handle is
        /// reported as ERROR_NO_DATA without querying, so the caller retries that case the same
        /// way.
        /// </summary>
        private static LicenseStatus GetLocalServerLicenseStatus(string licenseType)
        {
            LicenseStatus licenseStatus = new LicenseStatus();

            IntPtr serverHandle = NativeMethods.CtxOpenLocalServer();
            if (serverHandle == IntPtr.Zero)
            {
                licenseStatus.resultCode = 232;
                return licenseStatus;
            }
            licenseStatus.resultCode = NativeMethods.CtxQueryCompStatus(
                serverHandle, licenseType,
                ref licenseStatus.major, ref licenseStatus.minor,
                ref licenseStatus.licensed);
            NativeMethods.CtxCloseServer(serverHandle);

            return licenseStatus;
        }

        /// <summary>
        /// There is no retry limit, so the caller blocks until the server gives some other result.
        /// Only a success is traced. The returned flag is whatever the query left in it, and it
        /// starts out false.
        /// </summary>
        public bool WaitForLicenseResult(string licenseType)
        {
            LicenseStatus answer;

            do
            {
                answer = GetLocalServerLicenseStatus(licenseType);

                if (answer.resultCode == LicenseQuery.ERROR_NO_DATA)
                {
                    Thread.Sleep(3000);
                }
            } while (answer.resultCode == LicenseQuery.ERROR_NO_DATA);

            if (answer.resultCode == ERROR_SUCCESS)
            {
                // The format places the license name at index {3}, after the licensed flag and the
                // two version numbers.
                this.pluginTrace.Trace("Got '{3}' License result : {0}" +
                    "\nVersion is {1}.{2}",
                    answer.licensed, answer.major, answer.minor, licenseType);
            }
            return answer.licensed;
        }
    }
}
