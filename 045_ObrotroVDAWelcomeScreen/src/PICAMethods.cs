namespace Obrotro.VDA.WelcomeScreen
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Reads values of the current PICA session, e.g. "/Client/Version", through the PICA API.
    /// The Get methods return 0 on success, else the PICA API error.
    /// </summary>
    class PICAMethods : IDisposable
    {
        [DllImport("picaapi.dll")]
        static extern bool PicaIsPicaSession();

        [DllImport("picaapi.dll")]
        static extern uint PicaOpen(out IntPtr handle);

        [DllImport("picaapi.dll")]
        static extern uint PicaClose(IntPtr handle);

        [DllImport("picaapi.dll", CharSet = CharSet.Ansi)]
        static extern uint PicaGetString(IntPtr handle, string path, StringBuilder value, int size);

        [DllImport("picaapi.dll", CharSet = CharSet.Ansi)]
        static extern uint PicaGetNumber(IntPtr handle, string path, out int value);

        IntPtr handle;

        /// <summary>
        /// Opens the current session; outside a PICA session the handle stays empty and every
        /// Get fails.
        /// </summary>
        public PICAMethods()
        {
            PicaOpen(out handle);
        }

        public static bool IsPICASession()
        {
            return PicaIsPicaSession();
        }

        public uint GetString(string path, StringBuilder value, int size)
        {
            return PicaGetString(handle, path, value, size);
        }

        public uint GetNumber(string path, out int value)
        {
            return PicaGetNumber(handle, path, out value);
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                PicaClose(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
