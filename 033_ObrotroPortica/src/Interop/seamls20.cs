/*
 * Declares one parameterless native check returning a 32-bit status, plus an enumeration of client
 * protocol types.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    static class Seamls20
    {
        [DllImport("seamls20.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 TWIVerifyBasicFunctionality();
    }

    enum WTS_CLIENTPROTOCOLTYPE
    {
        Console = 0,
        Reserved = 1,
        Rdp = 2
    }
}
