using System;
using System.Runtime.InteropServices;
using System.Text;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Native calls for this computer's directory object.
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        private const int NameFullyQualifiedDN = 1;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetComputerObjectName(int nameFormat, StringBuilder name, ref uint size);

        /// <summary>
        /// The distinguished name of this computer's account in the domain; null when the computer
        /// has none (not in a domain, or no directory service on this system).
        /// </summary>
        internal static string ComputerDN
        {
            get
            {
                try
                {
                    uint size = 0;
                    GetComputerObjectName(NameFullyQualifiedDN, null, ref size);
                    if (size == 0)
                        return null;
                    StringBuilder name = new StringBuilder((int)size);
                    if (!GetComputerObjectName(NameFullyQualifiedDN, name, ref size))
                    {
                        Log.TraceErr("GetComputerObjectName failed: {0}", Marshal.GetLastWin32Error());
                        return null;
                    }
                    return name.ToString();
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    Log.TraceErr("GetComputerObjectName is not available: {0}", e.Message);
                    return null;
                }
            }
        }
    }
}
