/*
 * Reads Direct3D display statistics that another process publishes in a named global file mapping,
 * and copies them into a plain D3DDescriptor. Attach opens the mapping read-only and maps a view
 * into pBuffer. GetData marshals the start of that view into DESCRIPTOR_PROPERTIES. Detach unmaps
 * the view and closes the handle. Callers must Attach before GetData; with no view mapped, GetData
 * returns null.
 */
using Obrotro.Utils.Kernel32;
using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.VC
{
    #region D3D Shared Memory
    /// <summary>
    /// D3D shared memory class
    /// used in provider to retrieve D3D perfmon information
    /// </summary>
    internal class D3DSharedMemory : SharedMemory
    {
        #region nested structures
        /// <summary>
        /// Pack = 4 with nine 4-byte fields gives a 36-byte block read from offset zero of the
        /// view. The field order and types must match the publisher's layout exactly, or every
        /// later field is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]

        public struct DESCRIPTOR_PROPERTIES
        {
            public uint DisplayState;
            public uint ImageCompressionType;
            public uint ImageQuality;
            public int FramesVisible;
            public int FramesOffscreen;
            public int BytesUncompressed;
            public int BytesOnWire;
            public int Slow;
            public uint fps;
        }
        #endregion

        #region public methods
        public void Attach()
        {
            string shareName = @"Global\ObrotroVd3dStatsV1";
            uint bufferSize = 0;

            // A second Attach while a handle is held does nothing, so the existing handle and view
            // are kept and not opened twice.
            if (IntPtr.Zero != this.hHandle)
            {
                return;
            }
            this.hHandle = Kernel32.OpenFileMapping((uint)Kernel32.FileMapAccess.FileMapRead, false, shareName);
            if (IntPtr.Zero == this.hHandle)
            {
                // If the mapping cannot be opened, for example because no publisher has created it
                // yet, this surfaces as an exception that carries the Win32 error code.
                int errorId = Marshal.GetLastWin32Error();
                throw new Exception(string.Format("Attach error {0}", errorId));
            }

            // With a size of zero, MapViewOfFile maps from offset zero to the end of the mapping,
            // so the view covers the whole shared block.
            this.pBuffer = Kernel32.MapViewOfFile(this.hHandle, Kernel32.FileMapAccess.FileMapRead, 0, 0, bufferSize);
            return;
        }

        public void Detach()
        {
            if (IntPtr.Zero != this.pBuffer)
            {
                Kernel32.UnmapViewOfFile(this.pBuffer);
            }

            if (IntPtr.Zero != this.hHandle)
            {
                Kernel32.CloseHandle(hHandle);
                this.hHandle = IntPtr.Zero;
            }

            // pBuffer is cleared even when only the handle was open, so both fields end at zero
            // and a later Attach opens the mapping fresh.
            this.pBuffer = IntPtr.Zero;
        }

        public D3DDescriptor GetData()
        {
            D3DDescriptor descriptor = null;

            if (this.pBuffer != IntPtr.Zero)
            {
                DESCRIPTOR_PROPERTIES d3dDescriptorProp = (DESCRIPTOR_PROPERTIES)Marshal.PtrToStructure(this.pBuffer, typeof(DESCRIPTOR_PROPERTIES));

                descriptor = new D3DDescriptor();
                descriptor.DisplayState = d3dDescriptorProp.DisplayState;

                // Only the Native display state copies the counters. For any other state the
                // descriptor carries just DisplayState, and the remaining properties stay at zero.
                if ((uint)D3D.DisplayState.Native == d3dDescriptorProp.DisplayState)
                {
                    descriptor.ImageCompressionType = d3dDescriptorProp.ImageCompressionType;
                    descriptor.ImageQuality = d3dDescriptorProp.ImageQuality;
                    descriptor.FramesVisible = d3dDescriptorProp.FramesVisible;
                    descriptor.FramesOffscreen = d3dDescriptorProp.FramesOffscreen;
                    descriptor.BytesUncompressed = d3dDescriptorProp.BytesUncompressed;
                    descriptor.BytesOnWire = d3dDescriptorProp.BytesOnWire;
                    descriptor.Slow = d3dDescriptorProp.Slow;
                    descriptor.fps = d3dDescriptorProp.fps;
                }
            }

            return descriptor;
        }

        #endregion

    }
    #endregion

    /// <summary>
    /// Holds a managed copy of one snapshot. Its values are plain properties, so they stay readable
    /// after the shared view is detached.
    /// </summary>
    public class D3DDescriptor
    {
        public uint DisplayState { get; set; }
        public uint ImageCompressionType { get; set; }
        public uint ImageQuality { get; set; }
        public int FramesVisible { get; set; }
        public int FramesOffscreen { get; set; }
        public int BytesUncompressed { get; set; }
        public int BytesOnWire { get; set; }
        public int Slow { get; set; }
        public uint fps { get; set; }
    }
}
