/*
 * Wraps one native stack handle opened on a connection and exposes the accept, client data,
 * monitor layout, credential and IOCTL calls made on it. Each Pica status is reduced to a bool by
 * comparing it with STATUS.SUCCESS, so callers see success or failure but not the code. Every
 * method works on m_stack, which only OpenStack can set and which disposal closes and then zeroes.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// The stack of an accepted client connection.
    /// </summary>
    class IcaClientStack : SafeDispose
    {
        /// <summary>
        /// Native stack handle; it is set only through OpenStack and cleared in SafeDisposeObj.
        /// </summary>
        private IntPtr m_stack;

        private IcaClientStack(IntPtr stack)
        {
            m_stack = stack;
        }

        public static IcaClientStack OpenStack(IcaConnection connection)
        {
            IntPtr stack;
            uint status = Pica.OpenStack(connection.Handle, STACKCLASS.PRIMARY, out stack);
            // On failure no wrapper is built and null is returned, so callers must check before
            // using the stack.
            return (uint)STATUS.SUCCESS == status ? new IcaClientStack(stack) : null;
        }

        /// <summary>
        /// Accepts the connection that the listener reported at endpoint.
        /// </summary>
        public bool ConnectionAccept(WSCONFIGW config, ref ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // No extra accept data is passed: the pointer is IntPtr.Zero and its length is 0.
            uint status = Pica.StackConnectionAccept(m_stack, ref config, ref endpoint, endpointLength, IntPtr.Zero, 0);
            trace.Exit("Status:{0:x}", status);
            return (uint)STATUS.SUCCESS == status;
        }

        public bool ConnectionAccept(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            // The by-value endpoint is passed by ref as a local copy, so anything the native call
            // writes into it never reaches the caller.
            return ConnectionAccept(config, ref endpoint, endpointLength);
        }

        public bool ConnectionAcceptComplete()
        {
            return (uint)STATUS.SUCCESS == Pica.StackConnectionAcceptComplete(m_stack);
        }

        public bool DeviceIoControl(Ioctl.IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
        {
            // Going through IcaIoctl.Run means obuff's Length becomes the returned byte count on
            // success and 0 on failure.
            return IcaIoctl.Run(Pica.IOCTLStack, m_stack, code, ibuff, obuff);
        }

        /// <summary>
        /// Stops graphics output to the client before the stack goes away.
        /// </summary>
        public bool DisableGraphics()
        {
            return DeviceIoControl(Ioctl.IOCTL.ICA_VIDEO_ICA_DISABLE_GRAPHICS, null, null);
        }

        public bool GetClientData(ref PICADDAPI_CONFIG config)
        {
            return (uint)STATUS.SUCCESS == Pica.StackGetClientData(m_stack, ref config);
        }

        public bool SetClientData(ref PICADDAPI_CLIENT_DATA clientData)
        {
            return (uint)STATUS.SUCCESS == Pica.StackSetClientData(m_stack, ref clientData);
        }

        public bool GetWanScalerConfig(ref WANSCALER_QUERY_OPTIMIZED_OUTBUF config)
        {
            return (uint)STATUS.SUCCESS == Pica.StackGetWanScalerConfig(m_stack, ref config);
        }

        /// <summary>
        /// Asks for the layout size first, then reads the layout bytes.
        /// </summary>
        public bool GetClientMonitorLayout(ref ICA_TW_MONITOR_LAYOUT_INFO layout)
        {
            uint size = 0;
            // This is a size probe with a null buffer and size 0: its status is ignored and only
            // the size it writes back is used.
            Pica.StackGetClientMonitorLayout(m_stack, IntPtr.Zero, ref size);
            if (size == 0)
            {
                return false;
            }
            using (UnmanagedBuffer buffer = new UnmanagedBuffer(size, MethodBase.GetCurrentMethod()))
            {
                if ((uint)STATUS.SUCCESS != Pica.StackGetClientMonitorLayout(m_stack, buffer.Address, ref size))
                {
                    return false;
                }
                // The copy is capped at the allocated Size, so if the second call reports 300
                // bytes against a 256-byte buffer, only 256 bytes are copied.
                layout.Data = new byte[Math.Min(size, buffer.Size)];
                Marshal.Copy(buffer.Address, layout.Data, 0, layout.Data.Length);
            }
            return true;
        }

        /// <summary>
        /// Reads the credentials the client sent; the password comes back in a buffer that the
        /// returned ClientCredentials owns.
        /// </summary>
        public bool GetCredentials(out ClientCredentials credentials, PICADDAPI_CONFIG config)
        {
            credentials = null;
            PICADDAPI_CREDENTIALS creds = new PICADDAPI_CREDENTIALS();
            creds.PasswordSize = ICA_CONST.PASSWORD_ENCRYPTED_SIZE;
            // The password buffer is unmanaged and sized to PASSWORD_ENCRYPTED_SIZE, which also
            // goes into PasswordSize so the native call knows its capacity.
            creds.PasswordData = Marshal.AllocHGlobal(ICA_CONST.PASSWORD_ENCRYPTED_SIZE);
            if ((uint)STATUS.SUCCESS != Pica.StackGetCredentials(m_stack, ref creds, ref config))
            {
                // Nothing takes over the buffer on failure, so it is freed here.
                Marshal.FreeHGlobal(creds.PasswordData);
                return false;
            }
            // The buffer is not freed on this path; it passes inside creds to the new
            // ClientCredentials.
            credentials = new ClientCredentials(creds);
            return true;
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            // The connection on the stack is closed before the stack handle itself is released.
            Pica.StackConnectionClose(m_stack);
            Pica.CloseStack(m_stack);
            m_stack = IntPtr.Zero;
        }
    }
}
