/*
 * Reads the virtual desktop agent's install state from the local machine registry. The constructor
 * loads the _Registry snapshot once. It takes the install directory from the ICA install key and
 * the agent settings from the agent key. A load failure is stored in LastError and is not thrown.
 * IsInstalled opens the agent key again on each call, while Version reads the file version of
 * picaWsApi.dll from the install directory loaded at construction. OpenKey tries the plain
 * SOFTWARE path first and then the same path under Wow6432Node, so keys written to either place
 * are found.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using Obrotro.HDX.WMI.Provider.Utilities;

namespace Obrotro.HDX.WMI.Provider
{
    //Representation of the virtual desktop agent (XenDesktop VDA)
    internal class XenDesktop : IProduct
    {
        // the agent's own settings (the names its registry code uses)
        internal const string AgentKey = @"SOFTWARE\Obrotro\VirtualDesktopAgent";
        // the ICA stack install of the agent
        internal const string InstallKey = @"SOFTWARE\Obrotro\PortICA\Install";

        /// <summary>
        /// Filled only by the constructor; its values are not refreshed afterwards.
        /// </summary>
        public _Registry Registry = new _Registry();

        public XenDesktop()
        {
            // Keeping the error in LastError lets the object still be built. Values Load set
            // before the failure keep them; the rest stay null, false or 0.
            try { Registry.Load(); }
            catch (Exception ex) { LastError = "Failed to retrieve xendesktop registry data: " + ex.Message; }
        }

        //VDA installed?
        public bool VDAInstalled
        {
            get { return IsInstalled; }
        }

        public bool IsInstalled
        {
            get
            {
                try
                {
                    // The key is opened only to test that it exists, and the using disposes it at
                    // once.
                    using (RegistryKey regKey = OpenKey(AgentKey))
                    {
                        return regKey != null;
                    }
                }
                catch (Exception ex)
                {
                    // Registry errors such as denied access are traced and count as not installed.
                    Trace.WriteLine(ex.Message);
                    return false;
                }
            }
        }

        public string Version
        {
            get
            {
                string version = null;
                // InstallDir is null when Load found no install key, or when the key had no
                // Location value; then Version is null and no file is touched.
                if (Registry.InstallDir != null)
                {
                    try
                    {
                        // The version comes from the file version of the PICA API in the install
                        // directory.
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Registry.InstallDir + @"\picaWsApi.dll");
                        // The file is opened again on each read; a missing file or bad path sets
                        // LastError and returns null.
                        version = fvi.FileVersion;
                    }
                    catch (Exception ex) { LastError = "Fail to get XenDesktop version: " + ex.Message; }
                }
                return version;
            }
        }

        public string InstallDir
        {
            get { return Registry.InstallDir; }
        }

        private string lastError;
        public virtual string LastError
        {
            get { return lastError; }
            set
            {
                // Every assignment is also written to the trace, so setting it in a catch both
                // stores and logs the message.
                lastError = value;
                Trace.WriteLine(lastError);
            }
        }

        /// <summary>
        /// Opens read-only under HKLM. When the key is absent it retries with SOFTWARE\ replaced,
        /// so SOFTWARE\Obrotro\VirtualDesktopAgent becomes
        /// SOFTWARE\Wow6432Node\Obrotro\VirtualDesktopAgent. Returns null when neither exists, and
        /// the caller must dispose a returned key.
        /// </summary>
        internal static RegistryKey OpenKey(string name)
        {
            RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name, false);
            if (regKey == null)
            {
                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name.Replace(@"SOFTWARE\", @"SOFTWARE\Wow6432Node\"), false);
            }
            return regKey;
        }

        //========================================
        //Internal Members
        //========================================
        internal class _Registry
        {
            public string InstallDir { get; private set; }
            public string Protocol { get; private set; }
            public string DesktopId { get; private set; }
            public string ProductEdition { get; private set; }
            public string FarmId { get; private set; }
            public string FarmName { get; private set; }
            public string DesktopGroupId { get; private set; }
            public string DesktopGroupName { get; private set; }
            public string ProductLicenseName { get; private set; }
            public string LicensingModel { get; private set; }
            public string LicensingBurnInDate { get; private set; }
            public bool HasValidLicense { get; private set; }
            public string LicenseServerName { get; private set; }
            public int LicenseServerPort { get; private set; }

            public void Load()
            {
                // The install key is read first and on its own, so InstallDir can be set even when
                // the agent key is missing.
                using (RegistryKey regKey = OpenKey(InstallKey))
                {
                    if (regKey != null)
                    {
                        InstallDir = RegistryHelper.GetStringValue(regKey, "Location");
                    }
                }
                using (RegistryKey regKey = OpenKey(AgentKey))
                {
                    if (regKey == null)
                    {
                        // Without the agent key all agent values stay unset: null strings, false
                        // and 0.
                        return;
                    }
                    Protocol = RegistryHelper.GetStringValue(regKey, "Protocol");
                    DesktopId = RegistryHelper.GetStringValue(regKey, "DesktopId");
                    ProductEdition = RegistryHelper.GetStringValue(regKey, "ProductEdition");
                    FarmId = RegistryHelper.GetStringValue(regKey, "FarmId");
                    FarmName = RegistryHelper.GetStringValue(regKey, "FarmName");
                    DesktopGroupId = RegistryHelper.GetStringValue(regKey, "DesktopGroupId");
                    DesktopGroupName = RegistryHelper.GetStringValue(regKey, "DesktopGroupName");
                    ProductLicenseName = RegistryHelper.GetStringValue(regKey, "ProductLicenseName");
                    LicensingModel = RegistryHelper.GetStringValue(regKey, "LicensingModel");
                    // The registry value is named LicenseBurnInDate, which differs from the
                    // property name.
                    LicensingBurnInDate = RegistryHelper.GetStringValue(regKey, "LicenseBurnInDate");
                    HasValidLicense = RegistryHelper.GetBooleanValue(regKey, "HasValidLicense");
                    LicenseServerName = RegistryHelper.GetStringValue(regKey, "LicenseServerName");
                    LicenseServerPort = RegistryHelper.GetIntValue(regKey, "LicenseServerPort");
                }
            }
        }
    }
}
