using System;
using System.Reflection;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    static class IcaCdmPolicy
    {
        /// <summary>
        /// Sends the session's client drive mapping policy bits (as VCDManager works them out
        /// for the drivers) to the winstation driver.
        /// </summary>
        public static bool PushCdmPoliciesToWd(IcaClientStack stack, uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            UInt32 policies = VCDManager.GetCdmPolicies(sessionId);
            bool result = false;
            if (stack != null)
            {
                using (UnmanagedBuffer data = UnmanagedBuffer.AllocCopy(policies, MethodBase.GetCurrentMethod()))
                {
                    result = stack.DeviceIoControl(Ioctl.IOCTL.ICA_SET_CDM_POLICY, data, null);
                }
            }
            trace.Exit("Policies:{0:x} Return:{1}", policies, result);
            return result;
        }
    }
}
