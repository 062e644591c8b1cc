/*
 * Builds a per-session drive mapping policy mask and passes service lifecycle calls to a fixed
 * list of virtual channel drivers. The constructor fills the list once. Start, Stop, Configure,
 * Bind and Unbind each walk that list in the same order and call the matching method on every
 * driver. Bind first computes the policy mask with GetCdmPolicies from the session's virtual
 * channel and drive policies, then passes one shared bind record to each driver by reference.
 * Unbind sends a matching unbind record and reads no policy.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using Obrotro.Utils;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.ICA;

using Obrotro.ICA;

namespace Obrotro.Portica
{
    //================================================================
    /// <summary>
    /// VDK driver manager.
    /// </summary>
    //================================================================
    class VCDManager
    {
        /// <summary>
        /// Sent as the Version field of every bind record built in Bind.
        /// </summary>
        const UInt32 CDM_SERVICE_VERSION3 = 8;  // XenApp CDM version = "8"

        ////-------------------------------------------------------------------
        //// Return:
        ////          0x0001  - Floppy
        ////          0x0002  - Hard
        ////          0x0004  - Network
        ////          0x0008  - CD-ROM
        ////          0x0040  - USB
        ////          0x0080  - Read Only Mapped Drive
        //// If_policy_says_Allow, then set the bit to "1"
        //// and if policy_says_Deny, then therir value will remain to "0"
        ////-------------------------------------------------------------------
        internal static UInt32 GetCdmPolicies(UInt32 SessionID)
        {
            // Starts with no bits set, and a bit is added only when the matching policy allows it,
            // so any drive class not explicitly allowed stays denied.
            UInt32 cdmpolicies = 0;
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //-------------------------------------------------------
            // Get USE_PN and VIRTD DC accessors
            //-------------------------------------------------------
            Obrotro.ICA.VCPoliciesAccessors pa = new Obrotro.ICA.VCPoliciesAccessors((int)SessionID);
            Obrotro.ICA.CdmPoliciesAccessors pac = new Obrotro.ICA.CdmPoliciesAccessors((int)SessionID);

            bool adrPolicy = false;
            // Drive redirection as a whole gates every per-drive setting: when it is off the
            // method returns 0 and none of the drive policies are read.
            adrPolicy = pa.AllowDriveRedir;
            if (adrPolicy)
            {
                bool bFloppy;
                bool bHard;
                bool bNetwork;
                bool bCd;
                bool bRem;
                bool readOnlyMappedDriveSet;
                
                bFloppy = false;
                // bFloppy holds the denial, so the flag is applied when floppy drives are allowed.
                // Each flag is XORed at most once into a value that started at zero, which sets it
                // rather than toggling it back off.
                bFloppy = !pac.AllowFloppyDrives;
                if (!bFloppy)
                {
                    // Floppy permission is carried by the CDM_REMOVEABLE flag.
                    cdmpolicies ^= (uint)CdmDriveDeviceFlags.CDM_REMOVEABLE;
                }
                funct.Log("AllowFloppyDrives = {0}", pac.AllowFloppyDrives);

                bHard = false;
                bHard = !pac.AllowFixedDrives;
                if (!bHard)
                {
                    cdmpolicies ^= (uint)CdmDriveDeviceFlags.CDM_FIXED;
                }
                funct.Log("AllowFixedDrives = {0}", pac.AllowFixedDrives);

                bNetwork = false;
                bNetwork = !pac.AllowNetworkDrives;
                if (!bNetwork)
                {
                    cdmpolicies ^= (uint)CdmDriveDeviceFlags.CDM_REMOTE;
                }
                funct.Log("AllowNetworkDrives = {0}", pac.AllowNetworkDrives);

                bCd = false;
                bCd = !pac.AllowCdromDrives;
                if (!bCd)
                {
                    cdmpolicies ^= (uint)CdmDriveDeviceFlags.CDM_CDROM;
                }
                funct.Log("AllowCdromDrives = {0}", pac.AllowCdromDrives);

                bRem = false;
                // Removable drive permission is carried by the CDM_USB flag, not by
                // CDM_REMOVEABLE.
                bRem = !pac.AllowRemoveableDrives;
                if (!bRem)
                {
                    cdmpolicies ^= (uint)CdmDriveDeviceFlags.CDM_USB;
                    funct.Log("bDisableUsb: cdmpolicies = {0}", cdmpolicies);
                }
                funct.Log("AllowRemoveableDrives = {0}", pac.AllowRemoveableDrives);

                readOnlyMappedDriveSet = false;
                // Unlike the drive classes above, this bit follows the policy value directly
                // rather than its negation.
                readOnlyMappedDriveSet = pac.ReadOnlyMappedDrive;
                if (readOnlyMappedDriveSet)
                {
                    cdmpolicies ^= (uint)CdmDriveDeviceFlags.CDM_READONLY;
                    funct.Log("bReadOnlyMappedDrive: cdmpolicies = {0}", cdmpolicies);
                }
                funct.Log("ReadOnlyMappedDrive = {0}", pac.ReadOnlyMappedDrive);
            }
            else
            {
                funct.Log("CDM Disabled due to policy settings. AllowdriveRedir = {0}",adrPolicy);
                cdmpolicies = 0;
            }

            // For example, with drive redirection on and only fixed and CD-ROM drives allowed, the
            // result is CDM_FIXED combined with CDM_CDROM.
            funct.Log("GetCdmPolicies Exit. CDM Policies return value is: {0}", cdmpolicies);
            return cdmpolicies;
        }


        //  LIST OF VIRTUAL CHANNEL DRIVERS
        List<IVirtualChannelControl> m_drivers;
        //  CREATE VIRTUAL CHANNEL DRIVERS
        public VCDManager()
        {
            //  NEW / KERNEL CONTROLLED VDK
            m_drivers = new List<IVirtualChannelControl>();
            // Drivers are started, stopped, configured, bound and unbound in the order they are
            // added here. The escaped literals yield Win32 device paths such as
            // \\.\PicaDriveControl.
            m_drivers.Add(new DriveRedirector("DriveRedirector", "\\\\.\\PicaDriveControl"));                   // NEW
            m_drivers.Add(new LegacyCdmRedirector("ParallelRedirector", "\\\\.\\PicaParallelRedirector"));      // CALLBACK
            m_drivers.Add(new LegacyCdmRedirector("SerialRedirector", "\\\\.\\PicaSerialRedirector"));          // CALLBACK
            // Exactly one audio driver is added: AudioRedirector when IsAvailable reports it
            // usable, otherwise a LegacyCdmRedirector on the audio device path.
            if (AudioRedirector.IsAvailable())
                m_drivers.Add(new AudioRedirector());
            else
                m_drivers.Add(new LegacyCdmRedirector("AudioRedirector", "\\\\.\\PicaAudioRedirector"));        // CALLBACK
        }
     
        //  START PICA SERVICE
        public void Start()
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Nothing here catches an exception, so if one driver's Start throws, the loop stops
            // and later drivers are not started.
            foreach (IVirtualChannelControl d in m_drivers)
            {
                d.Start();
            }
            funct.Exit();
        }

        //  STOP PICA SERVICES
        public void Stop()
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            foreach (IVirtualChannelControl d in m_drivers)
            {
                d.Stop();
            }
            funct.Exit();
        }

        // CONFIGURE PICA SERVICES FROM REGISTRY
        public void Configure()
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            foreach (IVirtualChannelControl d in m_drivers)
            {
                d.SetConfiguration();
            }
            funct.Exit();
        }

        // REGISTER A NEW USER SESSION
        public bool Bind(UInt32 SessionID)
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bReturn = true;

            // One record is shared by all drivers and passed by reference, so a driver can change
            // its fields before the next driver receives it.
            IOCTL_CDM_BIND_INFO bind = new IOCTL_CDM_BIND_INFO();

            bind.Status = 0;
            bind.FaultParameter = 0;
            bind.IcaDeviceHandle = 0;
            bind.Version = CDM_SERVICE_VERSION3;
            bind.QualityOfService = 0;
            bind.CacheSize = 0;
            bind.CacheAlwaysWT = 0;
            // get policies now
            bind.UserPolicy_Driver = GetCdmPolicies(SessionID);
            funct.Log("cdm driver policy :{0}", bind.UserPolicy_Driver);

            bind.LogonId = SessionID;
            bind.TransportName = SessionID.ToString();
            // The length is in bytes, at two per UTF-16 character: session 12 gives the name "12"
            // and a length of 4.
            bind.TransportNameLength = (UInt32)(bind.TransportName.Length * 2);

            foreach (IVirtualChannelControl d in m_drivers)
            {
                // Every driver is bound even after a failure. Any failing driver makes the result
                // false, and each failure is traced.
                // If Bind failed, trace it.
                if( ! d.Bind(ref bind))
                {
                    bReturn = false;
                    funct.Log("Return:{0}", bReturn);
                }
            }

            funct.Exit("Return:{0}", bReturn);
            return bReturn;
        }

        // CLOSE AN EXISTING USER SESSION
        public void Unbind(UInt32 SessionID)
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            IOCTL_CDM_UNBIND_INFO unbind = new IOCTL_CDM_UNBIND_INFO();

            unbind.Status = 0;
            unbind.FaultParameter = 0;
            unbind.IcaDeviceHandle = 0;
            unbind.ForceLevel = 1;
            unbind.LogonId = SessionID;
            unbind.TransportName = SessionID.ToString();
            unbind.TransportNameLength = (UInt32)(unbind.TransportName.Length * 2);

            foreach (IVirtualChannelControl d in m_drivers)
            {
                // Unlike Bind, nothing is collected from the drivers here, and the method reports
                // no result.
                d.Unbind(ref unbind);
            }
            funct.Exit();
        }
    }
}
