/*
 * Gathers the state of the drive-mapping channel for one session at construction: base channel
 * initialisation, per-session policy values through the nested _Policy class, and machine-level
 * settings from CDMSettingsAccessors. Each of the three steps runs in its own try block. A failure
 * in one step leaves its values at their defaults and stores the exception message in LastError,
 * and the remaining steps still run.
 */
using System;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;
using Obrotro.Utils.Kernel32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Client device mapping
    /// </summary>
    internal class CDM : VirtualChannel
    {
        /// <summary>
        /// Holds policy values read by Load. The setters are private, so Load is the only place
        /// they change.
        /// </summary>
        internal class _Policy
        {
            public Int32 LimitBw { get; private set; }
            public Int32 LimitBwPercent { get; private set; }

            public Boolean AllowDriveRedir { get; private set; }
            public Boolean AllowFloppyDrives{ get; private set; }
            public Boolean AllowFixedDrives{ get; private set; }
            public Boolean AllowNetworkDrives{ get; private set; }
            public Boolean AllowCdromDrives{ get; private set; }
            public Boolean AllowRemoveableDrives{ get; private set; }
            public Boolean AutoConnectDrives{ get; private set; }
            public Boolean ReadOnlyMappedDrive{ get; private set; }
            public Boolean UseAsyncWrites{ get; private set; }

            public void Load(UInt32 sessionID)
            {
                VCPoliciesAccessors vc = new VCPoliciesAccessors((int) sessionID);
                CdmPoliciesAccessors cdm = new CdmPoliciesAccessors((int)sessionID);

                // Bandwidth limits and the drive-redirection switch come from the virtual-channel
                // accessor; the per-drive-type switches come from the drive-mapping accessor.
                LimitBw = vc.LimitCdmBw;
                LimitBwPercent = vc.LimitCdmBwPercent;

                AllowDriveRedir = vc.AllowDriveRedir;
                AllowFloppyDrives = cdm.AllowFloppyDrives;
                AllowFixedDrives = cdm.AllowFixedDrives;
                AllowNetworkDrives = cdm.AllowNetworkDrives;
                AllowCdromDrives = cdm.AllowCdromDrives;
                AllowRemoveableDrives = cdm.AllowRemoveableDrives;
                AutoConnectDrives = cdm.AutoConnectDrives;
                ReadOnlyMappedDrive = cdm.ReadOnlyMappedDrive;
                UseAsyncWrites = cdm.UseAsyncWrites;
            }
        }

        public _Policy Policy = new _Policy();

        public CDM(UInt32 sessionID)
        {
            // Each catch overwrites LastError, so it ends up holding only the message of the last
            // step that failed.
            try { Init("Drive", "CTXCDM ", null, sessionID); } catch (Exception e) { LastError = e.Message; }
            try { Policy.Load(sessionID); } catch (Exception e) { LastError = e.Message; }

            // get registry settings
            try
            {
                // Unlike the policy accessors, this accessor is built without the session ID.
                CDMSettingsAccessors cdm = new CDMSettingsAccessors(LockSetting.No,CacheSetting.No);

                // If an accessor property throws partway through, the properties assigned before
                // it keep their values and the rest stay zero or false.
                CacheFlags = cdm.CacheFlags;
                CacheSize = cdm.CacheSize;
                CacheTimeout = cdm.CacheTimeout;
                ClientPrinterDisableMappingAtLogon = cdm.ClientPrinterDisableMappingAtLogon;
                DirCacheTimeout = cdm.DirCacheTimeout;
                DisableAsyncRead = cdm.DisableAsyncRead;
                DisableAsyncWrite = cdm.DisableAsyncWrite;
                ExecuteFromMappedDrive = cdm.ExecuteFromMappedDrive;
                MaxNetCmds = cdm.MaxNetCmds;
                PreferClientFloppy = cdm.PreferClientFloppy;
                RemovableCacheTimeout = cdm.RemovableCacheTimeout;
                RequestTimeout = cdm.RequestTimeout;
            }
            catch(Exception e)
            {
                LastError = e.Message;
            }
        }

        /// <summary>
        /// These are set only in the constructor and read zero or false when loading the settings
        /// failed.
        /// </summary>
        public Int32 CacheFlags { get; private set; }
        public Int32 CacheSize { get; private set; }
        public Int32 CacheTimeout { get; private set; }
        public Boolean ClientPrinterDisableMappingAtLogon { get; private set; }
        public Int32 DirCacheTimeout { get; private set; }
        public Boolean DisableAsyncRead { get; private set; }
        public Boolean DisableAsyncWrite { get; private set; }
        public Boolean ExecuteFromMappedDrive { get; private set; }
        public Int32 MaxNetCmds { get; private set; }
        public Boolean PreferClientFloppy { get; private set; }
        public Int32 RemovableCacheTimeout { get; private set; }
        public Int32 RequestTimeout { get; private set; }
    }
}
