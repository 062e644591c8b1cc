/*
 * WMI singleton reporting the product version and install directory, filled only when the current
 * session type is xa. Otherwise it records a not-supported message and leaves _xenApp null, so
 * both probes return null. Errors from XenApp construction are kept in the inherited _lastError.
 */
using System;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_XenApp", Singleton = true)]
    class Obrotro_XenApp : Obrotro_Provider
    {
        protected XenApp _xenApp;

        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_XenApp()
        {
            try
            {
                _supported = Session.Instance.CurrentSessionType == SessionType.xa;
                if (!_supported)
                {
                    _lastError = "This class is not supported in this product";
                }
                else
                {
                    _xenApp = new XenApp();
                    _lastError = _xenApp.LastError;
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
                if (_xenApp == null) return null;
                return _xenApp.Version;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public String Registry_InstallDir
        {
            get
            {
                // Registry is checked separately, so Version can still report while InstallDir is
                // null.
                if (_xenApp == null || _xenApp.Registry == null)
                {
                    return null;
                }
                return _xenApp.Registry.InstallDir;
            }
        }
    }
}
