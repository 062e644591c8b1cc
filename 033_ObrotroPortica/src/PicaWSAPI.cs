/*
 * Binds the native PICASendMessage export from PicaWSAPI.dll, which takes a server handle, a
 * session id, a title and a message with their byte counts, a style, a timeout, a response slot
 * and a wait flag.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    static class PicaWsAPI
    {
        /// <summary>
        /// CharSet.Unicode sends both strings as UTF-16 at two bytes per character, so a
        /// 5-character title is 10 bytes before any terminator; bWait is marshalled as a 4-byte
        /// Win32 BOOL, and response is written back through the ref.
        /// </summary>
        [DllImport("PicaWSAPI.dll", CharSet = CharSet.Unicode)]
        public static extern uint PICASendMessage (IntPtr  hServer,
	                                               uint    SessionId,
	                                               String  Title,
	                                               uint    TitleByteCount,
	                                               String  Message,
	                                               uint    MessageByteCount,
	                                               uint    Style,
	                                               uint    Timeout,
                                                   ref uint    response,
	                                               [MarshalAs (UnmanagedType.Bool)] Boolean    bWait);
    };

}
