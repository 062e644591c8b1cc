using System;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Base of every provider class: the session an instance reports (the current session unless
    /// the class sets another), whether the class is supported in this product, and the last error
    /// met while building the instance.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_Provider")]
    class Obrotro_Provider
    {
        protected uint _sessionID = Session.Instance.CurrentSessionId;
        protected string _lastError;
        protected bool _supported = true;

        [ManagementProbe]
        public virtual uint SessionID
        {
            get { return _sessionID; }
        }

        [ManagementProbe]
        public bool IsSupported
        {
            get { return _supported; }
        }

        [ManagementProbe]
        public string LastError
        {
            get { return _lastError; }
        }
    }

    /// <summary>
    /// Base of the virtual channel classes: whether the channel is open, enabled by policy and
    /// active.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel")]
    class Obrotro_VirtualChannel : Obrotro_Provider
    {
        /// <summary>
        /// Stays null when the class is unsupported or the channel object could not be built.
        /// </summary>
        protected VirtualChannel _vc;

        [ManagementProbe]
        public bool IsPresent
        {
            get { return (_vc != null) ? _vc.Present : false; }
        }

        [ManagementProbe]
        public bool IsEnabled
        {
            get { return (_vc != null) ? _vc.Enabled : false; }
        }

        [ManagementProbe]
        public bool IsAlwaysActive
        {
            get { return (_vc != null) ? _vc.IsAlwaysActive : false; }
        }

        [ManagementProbe]
        public string Active
        {
            get
            {
                VirtualChannelActivity? active = (_vc != null) ? _vc.Active : null;
                return active.HasValue ? active.Value.ToString() : null;
            }
        }
    }

    /// <summary>
    /// A virtual channel class that also reports the last event its component logged.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Ex")]
    class Obrotro_VirtualChannel_Ex : Obrotro_VirtualChannel
    {
        protected ObrotroEventLogEntry _logEntry;

        [ManagementProbe]
        public string LastEventLog_Source
        {
            get { return (_logEntry != null) ? _logEntry.Source : null; }
        }

        [ManagementProbe]
        public long LastEventLog_EventID
        {
            get { return (_logEntry != null) ? _logEntry.EventID : 0; }
        }

        [ManagementProbe]
        public string LastEventLog_Level
        {
            get { return (_logEntry != null) ? _logEntry.Level : null; }
        }

        [ManagementProbe]
        public DateTime? LastEventLog_TimeCreated
        {
            get { return (_logEntry != null) ? _logEntry.TimeCreated : null; }
        }

        [ManagementProbe]
        public string LastEventLog_Message
        {
            get { return (_logEntry != null) ? _logEntry.Message : null; }
        }
    }
}
