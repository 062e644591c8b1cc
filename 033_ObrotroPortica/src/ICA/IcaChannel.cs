using System;
using System.Reflection;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Runs an ICA IOCTL through one of the Pica IOCTL calls: the input buffer's defined length is
    /// sent, the output buffer's size is offered and its length set to the bytes returned.
    /// </summary>
    static class IcaIoctl
    {
        public delegate uint Call(IntPtr handle, uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize, out uint returned);

        public static bool Run(Call call, IntPtr handle, Ioctl.IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
        {
            uint returned = 0;
            uint status = call(handle, (uint)code,
                ibuff == null ? IntPtr.Zero : ibuff.Address, ibuff == null ? 0 : ibuff.Length,
                obuff == null ? IntPtr.Zero : obuff.Address, obuff == null ? 0 : obuff.Size,
                out returned);
            if (obuff != null)
            {
                obuff.Length = (uint)STATUS.SUCCESS == status ? returned : 0;
            }
            if ((uint)STATUS.SUCCESS != status)
            {
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()).Exit("IOCTL:{0} Status:{1:x}", code, status);
            }
            return (uint)STATUS.SUCCESS == status;
        }
    }

    /// <summary>
    /// A virtual channel opened on an ICA connection.
    /// </summary>
    class IcaChannel : SafeDispose
    {
        public IcaChannel(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        public bool DeviceIoControl(Ioctl.IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
        {
            return IcaIoctl.Run(Pica.IOCTLChannel, Handle, code, ibuff, obuff);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Pica.CloseChannel(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
