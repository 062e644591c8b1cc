/*
 * Holds style flag values for message boxes, laid out like the Win32 MB_ constants, so a style is
 * built by OR-ing one value from each group.
 */
using System;

namespace Obrotro.Portica
{
    static class MessageBoxStyles
    {
        /// <summary>
        /// Button sets are numbers from 0 to 6 in the low four bits, not independent bits, so
        /// OR-ing two of them gives a different set; for example, MB_OKCANCEL | MB_ABORTRETRYIGNORE
        /// = 0x3, which is MB_YESNOCANCEL.
        /// </summary>
        public const UInt32  MB_OK = 				0x00000000;
        public const UInt32  MB_OKCANCEL = 			0x00000001;
        public const UInt32  MB_ABORTRETRYIGNORE = 	0x00000002;
        public const UInt32  MB_YESNOCANCEL = 		0x00000003;
        public const UInt32  MB_YESNO = 				0x00000004;
        public const UInt32  MB_RETRYCANCEL = 		0x00000005;
        public const UInt32  MB_CANCELTRYCONTINUE = 	0x00000006;

        /// <summary>
        /// Icons use bits 4 to 7; a yes/no question box is MB_YESNO | MB_ICONQUESTION = 0x00000024.
        /// </summary>
        public const UInt32  MB_ICONHAND = 			0x00000010;
        public const UInt32  MB_ICONQUESTION = 		0x00000020;
        public const UInt32  MB_ICONEXCLAMATION = 	0x00000030;
        public const UInt32  MB_ICONASTERISK = 		0x00000040;
        public const UInt32  MB_USERICON =	 		0x00000080;
        /// <summary>
        /// These aliases reuse the base icon values, so MB_ICONERROR and MB_ICONSTOP both equal
        /// MB_ICONHAND.
        /// </summary>
        public const UInt32  MB_ICONWARNING =        MB_ICONEXCLAMATION;
        public const UInt32  MB_ICONERROR =          MB_ICONHAND;
        public const UInt32  MB_ICONINFORMATION =    MB_ICONASTERISK;
        public const UInt32  MB_ICONSTOP =           MB_ICONHAND;

        /// <summary>
        /// The default-button choice sits in bits 8 and 9; MB_DEFBUTTON1 is 0, so it is what a
        /// style gets when no default button is set.
        /// </summary>
        public const UInt32  MB_DEFBUTTON1 =         0x00000000;
        public const UInt32  MB_DEFBUTTON2 =         0x00000100;
        public const UInt32  MB_DEFBUTTON3 =         0x00000200;
        public const UInt32  MB_DEFBUTTON4 =         0x00000300;

        public const UInt32  MB_APPLMODAL =          0x00000000;
        public const UInt32  MB_SYSTEMMODAL =        0x00001000;
        public const UInt32  MB_TASKMODAL =          0x00002000;
        public const UInt32  MB_HELP =               0x00004000; // Help Button

        public const UInt32  MB_NOFOCUS =            0x00008000;
        public const UInt32  MB_SETFOREGROUND =      0x00010000;
        public const UInt32  MB_DEFAULT_DESKTOP_ONLY =0x00020000;

        public const UInt32  MB_TOPMOST =            0x00040000;
        public const UInt32  MB_RIGHT =              0x00080000;
        public const UInt32  MB_RTLREADING =         0x00100000;

        public const UInt32  MB_SERVICE_NOTIFICATION =           0x00200000;
        /// <summary>
        /// Shares the value 0x00040000 with MB_TOPMOST, so the two cannot be told apart inside a
        /// combined style.
        /// </summary>
        public const UInt32  MB_SERVICE_NOTIFICATION_NT3X =      0x00040000;
    }
}
