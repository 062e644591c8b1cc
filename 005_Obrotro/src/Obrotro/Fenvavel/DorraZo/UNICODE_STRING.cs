/*
 * Managed layout of a native counted string.
 */
#region using

using System.Runtime.InteropServices;

#endregion

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Native counted Unicode string.
    /// </summary>
    internal struct UNICODE_STRING
    {
        /// <summary>
        /// Both counts are ushort, so each holds at most 65535.
        /// </summary>
        internal ushort Length;

        internal ushort MaximumLength;

        [MarshalAs(UnmanagedType.LPWStr)]
        internal string Buffer;
    }
}
