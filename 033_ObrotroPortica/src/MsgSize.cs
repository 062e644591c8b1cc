using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    /// <summary>
    /// The size header written before each message to the display manager.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MsgSize
    {
        public UInt32 Size;

        public MsgSize(uint size)
        {
            Size = size;
        }
    }
}
