using System;
using System.Reflection;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// A connection to the ICA driver, on which stacks and channels are opened.
    /// </summary>
    class IcaConnection : SafeDispose
    {
        private IcaConnection(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        /// <summary>
        /// Opens a connection: a listener connection (used to listen, and for connections that are
        /// accepted only to be closed) or one that carries a session; null on failure.
        /// </summary>
        public static IcaConnection Create(bool listener)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            IntPtr handle;
            uint status = Pica.OpenConnection(out handle, listener ? ConnectionType.ICA_LISTENER : ConnectionType.ICA_CONNECTION);
            IcaConnection connection = null;
            if ((uint)STATUS.SUCCESS == status)
            {
                connection = new IcaConnection(handle);
            }
            trace.Exit("Status:{0:x}", status);
            return connection;
        }

        /// <summary>
        /// Opens a channel by class, or a virtual channel by name; null on failure.
        /// </summary>
        public IcaChannel OpenChannel(CHANNELCLASS channelClass, string name)
        {
            IntPtr channel;
            uint status = Pica.OpenChannel(Handle, channelClass, name, out channel);
            return (uint)STATUS.SUCCESS == status ? new IcaChannel(channel) : null;
        }

        public bool DeviceIoControl(Ioctl.IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
        {
            return IcaIoctl.Run(Pica.IOCTLConnection, Handle, code, ibuff, obuff);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Pica.CloseConnection(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
