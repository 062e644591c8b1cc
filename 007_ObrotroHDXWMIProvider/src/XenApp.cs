/*
 * Reports whether the product is installed, where it is installed and its version, all from the
 * Location value under HKLM SOFTWARE\Obrotro\Install, with the Wow6432Node path as a fallback when
 * the first key cannot be opened. The constructor loads _Registry once, and Version reads the file
 * version of wfapi.dll from that cached directory. IsInstalled and InstallDir open the registry
 * again on every call. Errors do not propagate: Version records them through LastError, which also
 * traces them, the other members trace or drop them, and the results fall back to false or null.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Management;
using System.Security.Permissions;


namespace Obrotro.HDX.WMI.Provider
{
    //Representation of XenApp farm
    internal class XenApp : IProduct
    {
        public _Registry Registry = new _Registry();

        public XenApp() {
            // Load catches its own exceptions, so on failure InstallDir just stays null and
            // Version then returns null.
            try { Registry.Load(); }
            catch (Exception ex) { LastError= "Failed to retrieve xenapp registry data: " + ex.Message; }
        }

        //XenApp installed?
        public bool IsInstalled
        {
            get
            {
               bool exists = false;

                //Looking at the version
                try
                {
                    // Opens the 64-bit style path first and the Wow6432Node path only when the
                    // first key is missing.
                    RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Install", false); 
					if (regKey == null) {
						regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Obrotro\Install");
					}

                    if (regKey != null)
                    {
                        Object o = regKey.GetValue("Location");
                        // Installed means only that a Location value exists; its type and content
                        // are not checked, so an empty string still counts.
                        exists = (o != null);
                    }
                } 
                catch (Exception ex) 
                { 
                    Trace.WriteLine(ex.Message); 
                }

                return exists;
            }
        }

        public string Version
        {
            get
            {
                string version = null;
				// Uses the directory cached at construction, so a change in the registry later is
				// not seen here.
				if (Registry.InstallDir != null)
				{
					try
					{
						// Throws when wfapi.dll is missing from the directory; the catch records
						// the message and version stays null.
						FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Registry.InstallDir + @"\wfapi.dll");
						version = fvi.FileVersion;
					}
					catch (Exception ex) { LastError = "Fail to get XenApp version: " + ex.Message; }
				}
                return version;
            }
        }
        
        public string InstallDir
        {
            get
            {
                string installDir = null;
                try
                {
                    RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Install", false);
					if (regKey == null) { 
						regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Obrotro\Install");                    
					}
					if (regKey != null) {
						// The cast throws if Location is not a string; the catch traces it and the
						// property returns null.
						installDir = (string)regKey.GetValue("Location");
					}
                }
                catch (Exception ex) { Trace.WriteLine(ex.Message); }

                return installDir;
            }
        }

        private string lastError;
        /// <summary>
        /// Only the most recent message is kept; each assignment is also written to Trace.
        /// </summary>
        public virtual string LastError
        {
            get
            {
                return lastError;
            }
            set
            {
                lastError = value;
                Trace.WriteLine(lastError);
            }
        }
        //========================================
        //Internal Members
        //========================================
        internal class _Registry
        {
            /// <summary>
            /// Only Load can set it, and it stays null until Load finds a Location value.
            /// </summary>
            public string	InstallDir{ get; private set; }	

            public _Registry()
            {
                InstallDir = null;
            }

            public void Load()
            {
                try
                {
                    RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Install", false);
					if (regKey == null) { 
						regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Obrotro\Install");
					}

						if (regKey != null)
						{
							// Any exception, including a non-string Location, is swallowed with no
							// trace, leaving InstallDir null.
							InstallDir = (string)regKey.GetValue("Location");
						}
				}
				catch (Exception) { }

            }// -----Load

        }// ------class _Registry


    }

}
