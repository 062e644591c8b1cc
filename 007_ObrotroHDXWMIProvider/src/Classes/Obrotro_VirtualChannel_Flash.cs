/*
 * Defines the Flash WMI base class and a singleton subclass. The base class's read-only probes
 * expose policy, version and counter values from a VC.Flash object held in _flash. Each probe
 * checks _flash, and the policy probes also check _flash.Policy; when either is missing they
 * return 0, false or null. The singleton constructor builds VC.Flash for _sessionID with a fresh
 * FlashSessions object and copies its last event-log entry and error text. Any exception leaves
 * _flash null and only sets _lastError.
 */
using System;
using System.Management.Instrumentation;
using System.ServiceProcess;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Base class for Flash classes.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Flash_Base")]
    class Obrotro_VirtualChannel_Flash_Base : Obrotro_VirtualChannel_Ex
    {
        /// <summary>
        /// Stays null if the derived constructor threw; every probe below guards on it.
        /// </summary>
        protected VC.Flash _flash;

        #region Policy probes

        [ManagementProbe]
        public int Policy_LatencyThreshold
        {
            // Policy can be null even when _flash exists, which is why the policy probes need the
            // second check. A returned 0 therefore covers both missing data and a real zero
            // threshold.
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.LatencyThreshold : 0; }
        }

        [ManagementProbe]
        public bool Policy_ServerSideContentFetchingConfigured
        {
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.ServerSideContentFetchingConfigured : false; }
        }

        [ManagementProbe]
        public string FlashVersion
        {
            // The version strings come back as null, not empty, when no Flash object exists.
            get { return (_flash != null) ? _flash.FlashVersion : null; }
        }

        [ManagementProbe]
        public string IEVersion
        {
            get { return (_flash != null) ? _flash.IEVersion : null; }
        }

        [ManagementProbe]
        public string[] Policy_ServerSideContentFetchingWhitelist
        {
            // The WMI name says whitelist, but the value is read from the policy's
            // ServerSideContentFetchingURLs.
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.ServerSideContentFetchingURLs : null; }
        }

        [ManagementProbe]
        public string[] Policy_PerURLBlacklist
        {
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.PerURLBlacklist : null; }
        }

        [ManagementProbe]
        public int Component_NumSubChannels
        {
            // The component counters need only _flash, not Policy, so they can report real values
            // while the policy probes fall back to defaults.
            get { return (_flash != null) ? _flash.NumSubChannels : 0; }
        }

        [ManagementProbe]
        public uint Component_HDXFlashVersion
        {
            get { return (_flash != null) ? _flash.HDXFlashVersion : 0; }
        }

        [ManagementProbe]
        public uint Component_ScriptingCallsBrowserToFlashPlayer
        {
            get { return (_flash != null) ? _flash.ScriptingCallsBrowserToFlashPlayer : 0; }
        }

        [ManagementProbe]
        public uint Component_ScriptingCallsFlashPlayerToBrowser
        {
            get { return (_flash != null) ? _flash.ScriptingCallsFlashPlayerToBrowser : 0; }
        }

        [ManagementProbe]
        public uint Component_SscfFetches
        {
            get { return (_flash != null) ? _flash.SscfFetches : 0; }
        }

        [ManagementProbe]
        public ulong Component_SscfBytes
        {
            // The byte total is a ulong, unlike the uint fetch and scripting counters above.
            get { return (_flash != null) ? _flash.SscfBytes : (ulong)0; }
        }

        [ManagementProbe]
        public bool Policy_IntelligentFallback
        {
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.IntelligentFallback : false; }
        }

        [ManagementProbe]
        public string[] Policy_UrlColorList
        {
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.UrlColorList : null; }
        }

        [ManagementProbe]
        public string[] Policy_UrlCompatibilityList
        {
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.UrlCompatibilityList : null; }
        }

        [ManagementProbe]
        public string DefaultBehavior
        {
            get { return ((_flash != null) && (_flash.Policy != null)) ? _flash.Policy.DefaultBehavior : null; }
        }

        #endregion
    }

    /// <summary>
    /// Flash virtual channel monitoring class
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Flash", Singleton = true)]
    class Obrotro_VirtualChannel_Flash : Obrotro_VirtualChannel_Flash_Base
    {
        #region Constructors and Lifetime Management

        /// <summary>
        /// Constructor
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Flash()
        {
            try
            {
                // Unlike the per-session enum class, which reuses a static FlashSessions, the
                // singleton creates a new one on every bind.
                _vc = _flash = new VC.Flash(_sessionID, new FlashSessions());
                // The log entry and error text are taken from the Flash object itself, so a
                // construction that did not throw can still report a problem.
                _logEntry = _flash.LastEventLogEntry;
                _lastError = _vc.LastError;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
            }
        }

        #endregion
    }
}
