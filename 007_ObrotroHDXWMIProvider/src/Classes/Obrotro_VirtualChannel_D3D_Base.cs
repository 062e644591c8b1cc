/*
 * Exposes D3D policy settings and counters as WMI probes, all read from _d3d, which derived code
 * has to fill. Each probe checks _d3d and then the part it reads, Policy or Descriptor, and falls
 * back to false, null or 0. A query on an instance without data therefore still returns every
 * property. A fallback 0 cannot be told apart from a counter that really is 0.
 */
using System;
using System.Management.Instrumentation;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// D3D (3D acceleration) probes: the policy and the counters of the D3D instrumentation.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_D3D_Base")]
    class Obrotro_VirtualChannel_D3D_Base : Obrotro_VirtualChannel_Ex
    {
        /// <summary>
        /// While null, every probe below gives its fallback; Policy and Descriptor can each be null
        /// on their own, which affects only their own probes.
        /// </summary>
        protected VC.D3D _d3d;

        [ManagementProbe]
        public bool Policy_AeroRedirection
        {
            // && binds tighter than ?:, so both null checks pass before Policy is read.
            get { return (_d3d != null) && (_d3d.Policy != null) ? _d3d.Policy.AeroRedirection : false; }
        }

        [ManagementProbe]
        public string Policy_GraphicsQuality
        {
            // Null rather than the text of any quality value when there is no policy.
            get { return (_d3d != null) && (_d3d.Policy != null) ? _d3d.Policy.GraphicsQuality.ToString() : null; }
        }

        [ManagementProbe]
        public uint Component_DisplayState
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.DisplayState : 0; }
        }

        [ManagementProbe]
        public uint Component_ImageCompressionType
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.ImageCompressionType : 0; }
        }

        [ManagementProbe]
        public uint Component_ImageQuality
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.ImageQuality : 0; }
        }

        [ManagementProbe]
        public int Component_FramesVisible
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.FramesVisible : 0; }
        }

        [ManagementProbe]
        public int Component_FramesOffscreen
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.FramesOffscreen : 0; }
        }

        [ManagementProbe]
        public int Component_BytesUncompressed
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.BytesUncompressed : 0; }
        }

        [ManagementProbe]
        public int Component_BytesOnWire
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.BytesOnWire : 0; }
        }

        [ManagementProbe]
        public int Component_Slow
        {
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.Slow : 0; }
        }

        [ManagementProbe]
        public uint Component_FramesPerSecond
        {
            // Reads Descriptor.fps under this name.
            get { return (_d3d != null) && (_d3d.Descriptor != null) ? _d3d.Descriptor.fps : 0; }
        }
    }
}
