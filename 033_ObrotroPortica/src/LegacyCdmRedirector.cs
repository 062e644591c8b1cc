/*
 * Wraps a driver opened by name and path. Start opens it and Stop closes it, while Bind and Unbind
 * copy their struct into an unmanaged buffer and send it as the input of a buffered IOCTL with no
 * output. Send calls Open before each IOCTL, so it also runs after Stop.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// A client device redirector driver that is told of each session through IOCTLs on its
    /// control device: bind when a session connects, unbind when it ends.
    /// </summary>
    class LegacyCdmRedirector : SafeDispose, IVirtualChannelControl
    {
        // CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS)
        protected const uint IOCTL_CDM_BIND = ((uint)DEVICE_TYPE.UNKNOWN << 16) | (0x801 << 2);
        /// <summary>
        /// Function codes 0x801 and 0x802 shifted by 2 give 0x2004 and 0x2008; the method and
        /// access bits stay zero, which gives METHOD_BUFFERED and FILE_ANY_ACCESS.
        /// </summary>
        protected const uint IOCTL_CDM_UNBIND = ((uint)DEVICE_TYPE.UNKNOWN << 16) | (0x802 << 2);

        protected readonly Driver m_driver;

        public LegacyCdmRedirector(string name, string path)
        {
            m_driver = new Driver(name, path);
        }

        public bool Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = m_driver.Open();
            trace.Exit("{0} Result:{1}", m_driver.Name, result);
            return result;
        }

        public bool Stop()
        {
            m_driver.Close();
            return true;
        }

        /// <summary>
        /// Send takes a copy of the struct, so the ref argument is never written back.
        /// </summary>
        public bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo)
        {
            return Send(IOCTL_CDM_BIND, bindInfo);
        }

        public bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo)
        {
            return Send(IOCTL_CDM_UNBIND, unbindInfo);
        }

        /// <summary>
        /// The base class has nothing to configure and reports success.
        /// </summary>
        public virtual bool SetConfiguration()
        {
            return true;
        }

        protected bool Send<T>(uint code, T info) where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            // When the driver cannot be opened, no IOCTL is sent and the result stays false.
            if (m_driver.Open())
            {
                // The struct is marshalled into an unmanaged buffer, which is freed when the using
                // block ends.
                using (UnmanagedBuffer data = UnmanagedBuffer.AllocCopy(info, MethodBase.GetCurrentMethod()))
                {
                    uint returned = 0;
                    // There is no output buffer, so the returned count is not used.
                    result = m_driver.DeviceIoControl(code, data.Address, data.Length, IntPtr.Zero, 0, ref returned, IntPtr.Zero);
                }
            }
            trace.Exit("{0} Code:{1:x} Result:{2}", m_driver.Name, code, result);
            return result;
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            // The Driver instance is owned here and released with this object.
            m_driver.Dispose();
        }
    }
}
