using System;
using System.Management;
using System.Security.Permissions;
using System.Runtime.InteropServices;


namespace Obrotro.HDX.WMI.Provider
{
    internal class WindowsMM
    {
        //============================================================
        // WAVEFORMATEX (mmreg.h)
        //============================================================
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct WAVEFORMATEX
        {
            public UInt16 wFormatTag;         /* format type */
            public UInt16 nChannels;          /* number of channels (i.e. mono, stereo...) */
            public uint nSamplesPerSec;      /* sample rate */
            public uint nAvgBytesPerSec;     /* for buffer estimation */
            public UInt16 nBlockAlign;        /* block size of data */
            public UInt16 wBitsPerSample;     /* number of bits per sample of mono data */
            public UInt16 cbSize;             /* the count in bytes of the size of
                                                extra information (after cbSize) */
        }

        //============================================================
        // WAVEFORMATEXTENSIBLE (mmreg.h)
        //============================================================
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct WAVEFORMATEXTENSIBLE
        {
            public WAVEFORMATEX Format;
            /// <summary>
            /// Occupies the union slot that follows WAVEFORMATEX in the native struct.
            /// </summary>
            public UInt16 Samples;
            public uint dwChannelMask;
            /// <summary>
            /// S0 to S15 are the 16 bytes of the SubFormat GUID, kept as separate bytes to preserve
            /// the packed layout.
            /// </summary>
            public byte S0;
            public byte S1;
            public byte S2;
            public byte S3;
            public byte S4;
            public byte S5;
            public byte S6;
            public byte S7;
            public byte S8;
            public byte S9;
            public byte S10;
            public byte S11;
            public byte S12;
            public byte S13;
            public byte S14;
            public byte S15;
        }

    }
}
