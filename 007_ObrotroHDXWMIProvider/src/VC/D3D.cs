/*
 * Builds the state of the 3D-acceleration channel for one session: the last entry of a graphics
 * event log, base channel initialisation, policy values that also set Enabled, and a D3DDescriptor
 * read from shared memory. The descriptor's DisplayState then decides what Active reports.
 */
using System;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// D3D 3D Acceleration
    /// </summary>
    internal class D3D : VirtualChannel
    {
        /// <summary>
        /// Only Native is compared in the shown code, through its uint value 1.
        /// </summary>
        internal enum DisplayState
        {
            Unknown = -1,
            Console = 0,
            Native = 1,
            Mirror = 2
        }

        internal class _Policy
        {
            public Boolean AeroRedirection { get; private set; }
            public GraphicsQualityEnum GraphicsQuality { get; private set; }  

            public void Load(UInt32 sessionID)
            {
                UXPoliciesAccessors ux = new UXPoliciesAccessors((int)sessionID);
                AeroRedirection = ux.AeroRedirection;
                GraphicsQuality = ux.GraphicsQuality;
            }
        }

        public _Policy Policy = new _Policy();

        private D3DDescriptor _descriptor;
        private ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();

        public D3D(UInt32 sessionID)
        {
            try
            {
                // GetLastEventLogEntry catches its own exceptions, so only an Init failure reaches
                // this catch.
                GetLastEventLogEntry();
                Init(null,"CTXD3D",null, sessionID);
            }
            catch(Exception e)
            {
                LastError = "Failed to intialize D3D: " + e.Message;
            }
            // Enabled follows the AeroRedirection policy. If Load throws, Enabled is not assigned.
            try { Policy.Load(sessionID); Enabled = Policy.AeroRedirection; } catch (Exception e) { LastError = "Failed to get D3D policy data: " + e.Message; }

            D3DSharedMemory sharedmem = new D3DSharedMemory();
            try
            {
                sharedmem.Attach();
                // If this fails, _descriptor stays null, so Active reports Unknown.
                _descriptor = sharedmem.GetData();
            }
            catch (Exception e)
            {
                LastError = "Failed to get D3D component data: " + e.Message;
            }
            finally
            {
                sharedmem.Detach();
            }
        }

        public override bool IsAlwaysActive
        {
            get { return false;}
        }

        public override VirtualChannelActivity? Active
        {
            get
            {
                // For example, DisplayState 1 gives Active, 0 or 2 gives Inactive, and a missing
                // descriptor gives Unknown.
                return Descriptor == null ? VirtualChannelActivity.Unknown : (VirtualChannelActivity?)((Descriptor.DisplayState == (uint)DisplayState.Native) ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive);
            }
        }

          public D3DDescriptor Descriptor { get { return _descriptor; } }

        public ObrotroEventLogEntry LastEventLogEntry
        {
            get { return _logEntry; }
        }
        
        private void GetLastEventLogEntry()
        {
            try
            {
                OperatingSystem osInfo = Environment.OSVersion;
                // Version 6.1.7601 passes this check. Version 5.1.2600 does not, so the empty
                // entry from the field initializer is kept.
                if (osInfo.Version > new Version(6, 0))
                {
                    _logEntry = ObrotroEventLog.GetLastEvent("Obrotro-Graphics-Vd3d/Admin", "Obrotro-Graphics-Vd3d");
                }
                // A null result is replaced with an empty entry, so LastEventLogEntry never
                // returns null from this path.
                if (_logEntry == null)
                {
                    _logEntry = new ObrotroEventLogEntry();
                }
            }
            catch (Exception e)
            {
                LastError = "Failed to GetLastEventLogEntry: " + e.Message;
            }
        }
    }
}
