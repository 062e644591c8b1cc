/*
 * Exposes USB redirection policy rules and the list of mapped USB devices as a WMI singleton,
 * supported only when the current session type is xd. For any other session type, the constructor
 * records a not-supported message and leaves _usb null, so every probe returns null or false. When
 * supported, it builds a USB object for the inherited session ID and copies its last event log
 * entry and last error into inherited fields.
 */
using System;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_USB_Base")]
    class Obrotro_VirtualChannel_USB_Base : Obrotro_VirtualChannel_Ex
    {
        protected USB _usb;

        [System.Management.Instrumentation.ManagementProbe]
        public string[] Policy_RedirectionRules
        {
            get
            {
                if (_usb == null || _usb.Policy == null)
                {
                    return null;
                }
                return _usb.Policy.RedirectionRules;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public bool Policy_AllowPNPRedirection
        {
            get
            {
                if (_usb == null || _usb.Policy == null)
                {
                    return false;
                }
                return _usb.Policy.AllowPNPRedirection;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public string[] MappedUSBs
        {
            get
            {
                if (_usb == null)
                {
                    return null;
                }
                // Needs only _usb, unlike the policy probes, which also need a Policy object.
                return _usb.MappedUSBs;
            }
        }
    }

    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_USB", Singleton = true)]
    class Obrotro_VirtualChannel_USB : Obrotro_VirtualChannel_USB_Base
    {
        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_VirtualChannel_USB()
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
                    _vc = _usb = new USB(_sessionID);
                    _logEntry = _usb.LastEventLogEntry;
                    _lastError = _vc.LastError;
                }
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
        }
    }

}
