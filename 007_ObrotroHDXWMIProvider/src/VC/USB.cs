/*
 * Collects USB redirection details for one session: the newest event log entry of the USB service,
 * the policy settings and device rules, and the removable drives mapped into the session. The
 * constructor runs four steps in a fixed order, each in its own try block, so a failing step
 * records its message through LastError and the later steps still run. The inherited Init is
 * called with arguments that depend on the session type, and the policy's Enabled flag is copied
 * into the inherited _enabled field.
 */
using System;
using System.Collections.Generic;
using Obrotro.HDX.WMI.Provider;
using Microsoft.Win32;
using System.Diagnostics;
using Obrotro.HDX.WMI.Provider.Wfapi;

namespace Obrotro.HDX.WMI.Provider.VC
{
    //1. List mapped USB devices.
    //2. Policy Info
    //3. Last USB module log entry
    internal class USB : VirtualChannel 
    {
        /// <summary>
        /// Starts as an empty entry and is only replaced by GetLastEventLogEntry, which swaps a
        /// null result for a new empty entry, so LastEventLogEntry never returns null.
        /// </summary>
        private ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();
        /// <summary>
        /// Filled by LoadMappedUSBs with the type names of mapped drives whose CLSID type name
        /// contains "Removable"; callers get copies through MappedUSBs.
        /// </summary>
        private List<string> _mappedUSBs = new List<string>();
        
        public _Policy Policy = new _Policy();

        public USB(uint sessionID)
        {
            //Get the last log message
            try { GetLastEventLogEntry(); }
            catch (Exception ex) { LastError = ex.Message; }

            try
            {
                // Only the xd session type passes the third Init argument; every other session
                // type passes null for it.
                if (Session.Instance.CurrentSessionType == SessionType.xd)
                {
                    Init("USB", "CTXGUSB", "ObrotroUSB", sessionID);
                }
                else
                {
                    Init("USB", "CTXGUSB", null, sessionID);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            // _enabled is assigned only after Load returns, so if Load throws, _enabled keeps its
            // earlier value.
            try { Policy.Load(sessionID); _enabled = Policy.Enabled; }
            catch (Exception ex) { LastError = ex.Message; }

            //This will load the mapped USB devices information
            //into mappedUSBs property var
            try { LoadMappedUSBs(sessionID); }
            catch (Exception ex) { LastError = "Fail to intialize USB configuration reader module: " + ex.Message; }

        }
        

        /// <summary>
        /// Works in two passes: first it collects the default value of every subkey under the
        /// session's UNCLinks key, then it uses each value as a subkey name under HKCU
        /// Software\Classes\CLSID and keeps that key's default value if it contains "Removable".
        /// </summary>
        private void LoadMappedUSBs(uint sessionID) 
        {
            // Clearing first lets a repeated call rebuild the list instead of adding duplicates.
            _mappedUSBs.Clear();

            try
            {
                List<string> matchedMapping = new List<string>();
                
                // The session number is part of the key path, e.g. session 3 opens
                // ...\SessionInfo\3\Obrotro\UNCLinks, read-only.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                                            @"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionInfo\" + sessionID + @"\Obrotro\UNCLinks",
                                            false))
                {
                    
                    if (key != null)
                    {
                        string[] names = key.GetSubKeyNames();
                        for (int i=0;i<names.Length;i++) {
                            using (RegistryKey subkey = key.OpenSubKey(names[i]))
                            {
                                if (subkey != null)
                                    matchedMapping.Add((string)subkey.GetValue(string.Empty));
                            }
                        }
                    }
                }

                foreach (string subKeyName in matchedMapping)
                {
                    using (RegistryKey hkcuKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + subKeyName, false))
                    {
                        if (hkcuKey != null)
                        {
                            string typeName = (string)hkcuKey.GetValue(string.Empty);
                            // The match is an ordinal, case-sensitive substring test, so
                            // "removable" in lower case is not kept.
                            if (typeName.Contains("Removable"))
                            {
                                _mappedUSBs.Add(typeName);
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                // Any exception ends the scan; names added before it stay in the list and the
                // error goes only to Trace, not to LastError.
                Trace.WriteLine("Fail to get mapped USB: " + e.Message);
            }
        }

        public string[] MappedUSBs
        {
            get
            {
                // ToArray returns a new array on each call, so callers cannot change the internal
                // list.
                return _mappedUSBs.ToArray();
            }
        }

        public ObrotroEventLogEntry LastEventLogEntry
        {
            get { return _logEntry; }
        }
        //================================================
        //Private functions
        //================================================
        private void GetLastEventLogEntry() 
        {
            System.OperatingSystem osInfo = System.Environment.OSVersion;
            // Version comparison counts an undefined build as lower than any build, so 6.0 with a
            // build number, such as 6.0.6002, counts as newer than 6.0 and takes the Admin
            // channel.
            if (osInfo.Version > new Version(6,0)){
                _logEntry = ObrotroEventLog.GetLastEvent("Obrotro-USB-Service/Admin", "Obrotro-USB-Service");
            }
            else if (osInfo.Version == new Version(5,0) && osInfo.ServicePack == "Service Pack 3") {
                _logEntry = ObrotroEventLog.GetLastEvent("Application", "Obrotro-USB-Service");
            }
            else {
                _logEntry = ObrotroEventLog.GetLastEventLogLegacy("Application", "Obrotro-USB-Service");
            }

            if (_logEntry == null)
                _logEntry = new ObrotroEventLogEntry();

        }
        //==================================
        internal class _Policy
        {
            //Public property
            public bool Enabled { get; set; }

            public bool AllowPNPRedirection { get; set; }

            public string[] RedirectionRules
            {
                get
                {
                    return _redirectionRules.ToArray();
                }
            }
            
            //================================================
            //Private Members
            //================================================
            private List<string> _redirectionRules = new List<string>();
            

            //Public functions
            public void Load(uint sessionID)
            {
                // Cleared first so that a repeated Load does not duplicate rules.
                _redirectionRules.Clear();
                
                // The accessor is built per call from the session number cast to int, so every
                // Load reads the policy again.
                Obrotro.ICA.VCPoliciesAccessors vcPolicies = 
                                new Obrotro.ICA.VCPoliciesAccessors((int)sessionID);
                // Enabled comes from AllowUSBSupport; the USB constructor copies it into _enabled
                // after Load returns.
                Enabled = vcPolicies.AllowUSBSupport;
                AllowPNPRedirection = vcPolicies.AllowPNPRedirection;

                // Rules are copied into a private list so RedirectionRules can return copies that
                // callers cannot change.
                foreach (string rule in vcPolicies.USBDeviceRules)
                {
                    _redirectionRules.Add(rule);
                }
            }
        }
    }   
}
