using System;
using System.Reflection;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// The listening stack of a listener connection: creates the listen endpoint, then waits for
    /// an incoming connection until one arrives or ConnectionCancel is called.
    /// </summary>
    class IcaListenerStack : SafeDispose
    {
        private IntPtr m_stack;

        private IcaListenerStack(IntPtr stack)
        {
            m_stack = stack;
        }

        public static IcaListenerStack OpenStack(IcaConnection connection)
        {
            IntPtr stack;
            uint status = Pica.OpenStack(connection.Handle, STACKCLASS.PRIMARY, out stack);
            return (uint)STATUS.SUCCESS == status ? new IcaListenerStack(stack) : null;
        }

        /// <summary>
        /// Creates the listen endpoint on all adapters.
        /// </summary>
        public bool CreateListener(WSCONFIGW config, out ICA_ENDPOINT endpoint, out uint endpointLength)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ICA_STACK_ADDRESS local = new ICA_STACK_ADDRESS();
            local.Address = new byte[ICA_CONST.STACK_ADDRESS_LENGTH];
            endpoint = new ICA_ENDPOINT();
            endpoint.RemoteAddress = new ICA_STACK_ADDRESS();
            endpointLength = ICA_CONST.ICA_ENDPOINT_LENGTH;
            uint written;
            uint status = Pica.StackConnectionWait1(m_stack, ref config, ref local, ref endpoint, endpointLength, out written);
            trace.Exit("Status:{0:x}", status);
            return (uint)STATUS.SUCCESS == status;
        }

        /// <summary>
        /// Blocks until a client connects; false when cancelled or failed.
        /// </summary>
        public bool ConnectionWait(ref ICA_ENDPOINT endpoint, ref uint endpointLength)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint actual;
            uint status = Pica.StackConnectionWait2(m_stack, ref endpoint, endpointLength, out actual);
            if ((uint)STATUS.SUCCESS == status)
            {
                endpointLength = actual;
            }
            trace.Exit("Status:{0:x}", status);
            return (uint)STATUS.SUCCESS == status;
        }

        /// <summary>
        /// Ends a pending ConnectionWait.
        /// </summary>
        public void ConnectionCancel()
        {
            uint returned;
            Pica.IOCTLStack(m_stack, (uint)(CTL_CODES.ICA_STACK_CANCEL_IO | CTL_CODES.ICA_STACK_METHOD_NONE),
                IntPtr.Zero, 0, IntPtr.Zero, 0, out returned);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Pica.StackConnectionClose(m_stack);
            Pica.CloseStack(m_stack);
            m_stack = IntPtr.Zero;
        }
    }
}
