/*
 * Declares managed mirrors of the Win32 DEVMODEW printer and display settings structure, two sets
 * of dmFields bit constants, and a PrinterInfo record that pairs printer, server and driver names
 * with an embedded DEVMODEW. The structs carry only data; their field order and marshalling
 * attributes fix the native layout.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Sequential layout with Unicode marshalling keeps the fields in declaration order with native
    /// alignment, so inserting, removing or reordering a member shifts every later offset seen by
    /// native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODEW
    {
        /// <summary>
        /// ByValTStr with SizeConst 32 embeds a fixed buffer of 32 UTF-16 characters (64 bytes)
        /// inline; longer names are truncated when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public UInt16 dmSpecVersion;
        public UInt16 dmDriverVersion;
        public UInt16 dmSize;
        public UInt16 dmDriverExtra;
        /// <summary>
        /// Bit mask telling which of the following members carry a value; for example, orientation
        /// plus copies gives 0x00000001 | 0x00000100 = 0x00000101.
        /// </summary>
        public UInt32 dmFields;
        public Int16 dmOrientation;
        public Int16 dmPaperSize;
        public Int16 dmPaperLength;
        public Int16 dmPaperWidth;
        public Int16 dmScale;
        public Int16 dmCopies;
        public Int16 dmDefaultSource;
        public Int16 dmPrintQuality;
        public Int16 dmColor;
        public Int16 dmDuplex;
        public Int16 dmYResolution;
        public Int16 dmTTOption;
        public Int16 dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public UInt16 dmLogPixels;
        public UInt32 dmBitsPerPel;
        public UInt32 dmPelsWidth;
        public UInt32 dmPelsHeight;
        public UInt32 dmDisplayFlags;
        public UInt32 dmDisplayFrequency;
        public UInt32 dmICMMethod;
        public UInt32 dmICMIntent;
        public UInt32 dmMediaType;
        public UInt32 dmDitherType;
        public UInt32 dmReserved1;
        public UInt32 dmReserved2;
        public UInt32 dmPanningWidth;
        public UInt32 dmPanningHeight;
    }

    struct DevModeFields
    {
        public const UInt32 dm_orientation =   0x00000001;
        public const UInt32 dm_papersize =     0x00000002;
        public const UInt32 dm_paperlength =   0x00000004;
        public const UInt32 dm_paperwidth =    0x00000008;
        public const UInt32 dm_scale =         0x00000010;
        public const UInt32 dm_copies =        0x00000100;
        public const UInt32 dm_defautsource =  0x00000200;
        public const UInt32 dm_printquality =  0x00000400;
        public const UInt32 dm_color =         0x00000800;
        public const UInt32 dm_duplex =        0x00001000;
        public const UInt32 dm_yresolution =   0x00002000;
        public const UInt32 dm_ttoption =      0x00004000;
        public const UInt32 dm_collate =       0x00008000;
        public const UInt32 dm_formname =      0x00010000;
    }

    /// <summary>
    /// Holds StringBuilder references for the three names and embeds MyDevMode by value, so copying
    /// a PrinterInfo copies the DEVMODEW but shares the builders.
    /// </summary>
    struct PrinterInfo
    {
        public long UID;
        public int Devmodesize;
        public StringBuilder PrinterName;
        public StringBuilder ServerName;
        public StringBuilder DriverName;
        public byte ApplySettings;
        public DEVMODEW MyDevMode;
    }
}

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// DEVMODE dmFields bits that say which members hold a value.
    /// </summary>
    static class DEVMODE_Fields
    {
        /// <summary>
        /// Values match the like-named DevModeFields constants, here typed uint and covering only a
        /// subset of them.
        /// </summary>
        public const uint DM_ORIENTATION = 0x00000001;
        public const uint DM_PAPERSIZE = 0x00000002;
        public const uint DM_PAPERLENGTH = 0x00000004;
        public const uint DM_PAPERWIDTH = 0x00000008;
        public const uint DM_COPIES = 0x00000100;
        public const uint DM_PRINTQUALITY = 0x00000400;
        public const uint DM_COLLATE = 0x00008000;
    }
}
