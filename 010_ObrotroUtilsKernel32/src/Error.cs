using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A Win32 error code with its system message text.
    /// </summary>
    public class Error
    {
        public const int ERROR_IO_PENDING = 997;

        private Error(int code)
        {
            Code = code;
        }

        /// <summary>
        /// The last error of the calling thread, as set by the last P/Invoke call.
        /// </summary>
        public static Error Last => new Error(Marshal.GetLastWin32Error());

        public int Code { get; }

        public string Text => new Win32Exception(Code).Message;
    }
}
