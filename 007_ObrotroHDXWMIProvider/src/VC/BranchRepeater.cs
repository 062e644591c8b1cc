/*
 * Reads three WAN optimizer flags for one session from its registry key under HKLM. The
 * constructor runs Component.Load once. A missing key or a thrown exception is recorded in
 * LastError instead of propagating, and in that case the flags stay false.
 */
using System;
using Microsoft.Win32;
using Obrotro.HDX.WMI.Provider.Utilities;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// The WAN optimizer (branch repeater) settings that the ICA stack negotiated for a session;
    /// the stack service stores them with the session's client data.
    /// </summary>
    internal class BranchRepeater
    {
        /// <summary>
        /// The session id is appended directly after the trailing backslash, so session 3 opens
        /// ...\Session\3.
        /// </summary>
        internal const string SessionKey = @"SOFTWARE\Obrotro\Ica\Session\";

        internal class _Component
        {
            public bool CompressionDisabled { get; private set; }
            public bool PrinterCompressionDisabled { get; private set; }
            public bool WanScalerFlowControlEnabled { get; private set; }

            /// <summary>
            /// False when the session has no data.
            /// </summary>
            public bool Load(UInt32 sessionID)
            {
                // The key is opened read-only and is disposed by the using block after the three
                // reads.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SessionKey + sessionID, false))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    CompressionDisabled = RegistryHelper.GetBooleanValue(key, "WanScalerCompressionDisabled");
                    PrinterCompressionDisabled = RegistryHelper.GetBooleanValue(key, "WanScalerPrinterCompressionDisabled");
                    WanScalerFlowControlEnabled = RegistryHelper.GetBooleanValue(key, "WanScalerFlowControlEnabled");
                    return true;
                }
            }
        }

        private string _lastError;

        public _Component Component = new _Component();

        public string LastError
        {
            get { return _lastError; }
            // Every assignment is also written to the trace listeners, so a later error replaces
            // the stored one, but both still appear in the trace.
            set
            {
                _lastError = value;
                System.Diagnostics.Trace.WriteLine(_lastError);
            }
        }

        public BranchRepeater(UInt32 sessionID)
        {
            try
            {
                if (!Component.Load(sessionID))
                {
                    LastError = "No branch repeater data for session " + sessionID;
                }
            }
            catch (Exception e)
            {
                // This catches registry access failures and value parse failures, for example a
                // non-numeric text flag passed on from GetIntValue.
                LastError = "Failed to load branch repeater data: " + e.Message;
            }
        }
    }
}
