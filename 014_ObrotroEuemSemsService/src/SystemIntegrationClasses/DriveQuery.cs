namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    using System;
    using System.Diagnostics;
    using Obrotro.Euem.Sems.Library;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Helper class that resolves a drive letter  to a device
    /// </summary>
    class DriveQuery : IExternalPathMapping
    {
        #region Constants
        /// <summary>
        /// Size of the buffer used for the device name
        /// </summary>
        const int bufferSize = 1024;
        #endregion

        #region Private members
        /// <summary>
        /// Trace object for logging
        /// </summary>
        Obrotro.Diagnostics.Trace trace;
        #endregion

        #region Class constructor
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="trace">Trace object for logging</param>
        public DriveQuery(Obrotro.Diagnostics.Trace trace)
        {
            this.trace = trace;
        }
        #endregion

        #region Exported methods
        /// <summary>
        /// Resolves the drive letter from the underlying operating system 
        /// </summary>
        /// <param name="drive">Drive letter to look up</param>
        /// <returns>The resolved device/drive letter</returns>
        public string GetDeviceForDriveLetter(char drive)
        {
            IntPtr buffer = IntPtr.Zero;
            string retVal = null;
            // The lookup name is the bare letter and colon, with no trailing backslash. For
            // example, 'C' becomes "C:".
            string driveName = drive + ":";
            
            try
            {
                // bufferSize serves as both the allocation size in bytes and the character limit
                // passed to the call. These match because the call uses single-byte ANSI
                // characters.
                buffer = Marshal.AllocHGlobal(bufferSize);
                int result = (int)NativeMethods.QueryDosDevice(driveName, buffer, bufferSize);
                // A result of 0 means the call failed, including when the buffer was too small,
                // and the method then returns null.
                if (result != 0)
                {
                    // The returned character count includes the target's terminating null and the
                    // list's final null, so 2 is subtracted. For example, a 22-character device
                    // path gives a result of 24.
                    retVal = Marshal.PtrToStringAnsi(buffer, result - 2);
                    trace.TraceMsg("GetDeviceForDriveLetter: drive '{0}' is '{1}'", driveName, retVal);
                }
            }
            finally
            {
                if (IntPtr.Zero != buffer)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            return retVal;
        }
        #endregion

        #region Native method imports
        private static class NativeMethods
        {
            /// <summary>
            /// No CharSet is given, so the default ANSI marshalling applies. This matches the
            /// PtrToStringAnsi read above.
            /// </summary>
            [DllImport(@"kernel32.dll", EntryPoint = "QueryDosDevice")]
            public static extern uint QueryDosDevice(string lpDeviceName, IntPtr lpTargetPath, uint ucchMax);
        }
        #endregion
    }
}
