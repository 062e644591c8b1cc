/*
 * WMI singleton reporting the version, the VDA install status and registry values such as farm,
 * desktop group and licensing settings, filled only when the current session type is xd. For other
 * session types, the constructor stores a not-supported message and leaves _xenDesktop null. Each
 * probe guards on _xenDesktop, and the Registry_ probes also guard on its Registry object. When
 * either is missing, strings return null, booleans return false and the port returns 0. A
 * construction failure is caught and its message stored in _lastError, leaving the object null
 * with the same defaults.
 */
using System;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_XenDesktop", Singleton = true)]
    class Obrotro_XenDesktop : Obrotro_Provider
    {
        /// <summary>
        /// Null unless the session type is xd and construction succeeded; every probe checks it
        /// before use.
        /// </summary>
        protected XenDesktop _xenDesktop;

        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_XenDesktop()
        {
            try
            {
                _supported = Session.Instance.CurrentSessionType == SessionType.xd;
                if (!_supported)
                {
                    _lastError = "This class is not supported in this product";
                }
                else
                {
                    _xenDesktop = new XenDesktop();
                    // Copied even when construction succeeds, so _lastError reflects the
                    // XenDesktop object's own error state.
                    _lastError = _xenDesktop.LastError;
                }
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Version
        {
            get
            {
                if (_xenDesktop == null) return null;
                return _xenDesktop.Version;
            }
        }

        /// <summary>
        /// A false here cannot be told apart from the default returned when _xenDesktop is null.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public bool VDAInstalled
        {
            get
            {
                if (_xenDesktop == null) return false;
                return _xenDesktop.VDAInstalled;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_InstallDir
        {
            get
            {
                // Example: on an xa session _xenDesktop is null, so this and every string probe
                // below return null, Registry_HasValidLicense returns false and
                // Registry_LicenseServerPort returns 0.
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.InstallDir;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_Protocol
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.Protocol;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_DesktopId
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.DesktopId;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_ProductEdition
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.ProductEdition;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_FarmId
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.FarmId;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_FarmName
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.FarmName;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_DesktopGroupId
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.DesktopGroupId;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_DesktopGroupName
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.DesktopGroupName;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_ProductLicenseName
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.ProductLicenseName;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_LicensingModel
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.LicensingModel;
            }
        }

        /// <summary>
        /// Passed on as the string the registry object holds; no date parsing happens here.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_LicensingBurnInDate
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.LicensingBurnInDate;
            }
        }

        /// <summary>
        /// Also false when the registry object is absent, so false alone does not show that a
        /// license check failed.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public bool Registry_HasValidLicense
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return false;
                }
                return _xenDesktop.Registry.HasValidLicense;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_LicenseServerName
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return null;
                }
                return _xenDesktop.Registry.LicenseServerName;
            }
        }

        /// <summary>
        /// 0 is the value for an absent registry object; no range check is applied to the port
        /// passed through.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public int Registry_LicenseServerPort
        {
            get
            {
                if (_xenDesktop == null || _xenDesktop.Registry == null)
                {
                    return 0;
                }
                return _xenDesktop.Registry.LicenseServerPort;
            }
        }
    }
}
