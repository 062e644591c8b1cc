/*
 * Rewrites the port and session-timeout settings in an XTE server's httpd.conf. The constructor
 * resolves the file path once from the ServerRootPath registry value under HKLM and keeps it in
 * XteConfigFileName. PushConfigToFile fetches the CGP port and timeout from the
 * ConfigurationManager singleton and hands them to SetConfig. SetConfig validates them, reads the
 * whole file into a string, rewrites the matching lines with regular expressions and writes the
 * string back over the file. A failed push is also reported to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Obrotro.Portica.EventLogger;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.Portica.Configuration
{
    internal class XteConfigMgr
    {
        private const String XteConfRelativePath = @"conf\httpd.conf";

        private const String XteRegRoot = @"SOFTWARE\Obrotro\XTEConfig";

        private const String XteRegKeyName = @"ServerRootPath";

        private const uint SecToMs = 1000;

        /// <summary>
        /// Full path of the conf file, set only by the constructor and left null when the registry
        /// lookup fails; SetConfig, ReadCurrentConfig and LogError each allow for that.
        /// </summary>
        private readonly String XteConfigFileName;

        public XteConfigMgr()
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // OpenSubKey returns null rather than throwing when the key is absent, hence the
                // null test; the using disposes the key on every exit.
                using (RegistryKey xteConfig = Registry.LocalMachine.OpenSubKey(XteRegRoot))
                {
                    if (null != xteConfig)
                    {
                        String rootPath = (String)xteConfig.GetValue(XteRegKeyName);

                        if(false == String.IsNullOrEmpty(rootPath))
                        {
                            XteConfigFileName = Path.Combine(rootPath, XteConfRelativePath);
                        }
                        else
                        {
                            methodTrace.Log("The XTE root path value could not be read from the registry.");
                        }
                    }
                    else
                    {
                        methodTrace.Log("The XTEConfig root registry folder could not be opened.");
                    }
                }
            }
            catch(System.Security.SecurityException ex)
            {
                methodTrace.Except(ex);
            }
            catch(ObjectDisposedException ex)
            {
                methodTrace.Except(ex);
            }
            catch(ArgumentException ex)
            {
                methodTrace.Except(ex);
            }

            methodTrace.Exit();
        }

        public void PushConfigToFile()
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ConfigurationManager configMgr = Single<ConfigurationManager>.instance;

            uint port = 0;
            uint timeout = 0;

            Status portStatus = configMgr.GetNumberValue(ConfigSystem.CgpPortNumber, ref port);
            Status timeoutStatus = configMgr.GetNumberValue(ConfigSystem.CgpTimeout, ref timeout);

            if ((Status.Success == portStatus) && (Status.Success == timeoutStatus))
            {
                // The cast keeps only the low 16 bits of the stored number, so 65536 becomes 0,
                // which SetConfig then rejects as below 1.
                if (false == SetConfig((UInt16)port, timeout))
                {
                    methodTrace.Log("Failed to update the CGP/XTE configuration.");
                    LogError();
                }
            }
            else
            {
                methodTrace.Log("There is no updated configuration to push out, port status:{0}, timeout status:{1}", portStatus, timeoutStatus);
            }

            methodTrace.Exit();
        }

        private bool SetConfig(UInt16 port, uint timeout)
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool result = false;
            String file = String.Empty;

            if (true == String.IsNullOrEmpty(XteConfigFileName))
            {
                methodTrace.Log(FunctionTraceLevel.Error, "The XTE full config file name [{0}] was invalid", XteConfigFileName);
            }
            else if ((port < 1) || (timeout > 999999999))
            {
                methodTrace.Log(FunctionTraceLevel.Error, "The supplied config was invalid, port:{0} timeout:{1}", port, timeout);
            }
            else if (true == ReadCurrentConfig(ref file))
            {
                InjectParameters(ref file, port, timeout);

                if (true == WriteOutConfig(file))
                {
                    result = true;
                }
                else
                {
                    methodTrace.Log("Failed to write out new XTE config file");
                }
             }
            else
            {
                methodTrace.Log("Unable to read XTE configuration.");
            }

            methodTrace.Exit("{0}", result);

            return result;
        }

        /// <summary>
        /// confFile is replaced by the rewritten text. .NET numbers unnamed groups before named
        /// ones, so $1 is the trailing group after the number, and the doubled braces survive
        /// String.Format as ${prefix}. With port 8080, Listen 80 becomes Listen 8080.
        /// </summary>
        private void InjectParameters(ref String confFile, UInt16 port, uint timeout)
        {
            String portLine = String.Format("${{prefix}}{0}$1", port);
            // The timeout arrives in seconds and is written in milliseconds, so 180 becomes
            // 180000.
            String timeoutLine = String.Format("${{prefix}}{0}$1", timeout * SecToMs);

            // Multiline makes ^ and $ match at each line, so every Listen line holding only a
            // number is rewritten, and trailing whitespace captured in group 1, such as a carriage
            // return, is put back.
            confFile = Regex.Replace(confFile, @"^(?<prefix>Listen\s+)\d+(\s*)$",
                                  portLine,
                                  RegexOptions.Multiline);

            // Matches only a wildcard-address opener, so <VirtualHost *:80> becomes <VirtualHost
            // *:8080>, while hosts bound to a named address stay as they are.
            confFile = Regex.Replace(confFile, @"^(?<prefix><VirtualHost\s+\*:)\d+(>\s*)$",
                                  portLine,
                                  RegexOptions.Multiline);

            // The leading \s+ requires indentation, so only an indented directive line is matched,
            // never one starting at column 0.
            confFile = Regex.Replace(confFile, @"^(?<prefix>\s+CgpInterruptedSessionTimeout\s+)\d+(\s*)$",
                                  timeoutLine,
                                  RegexOptions.Multiline);
        }

        private bool WriteOutConfig(String config)
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;

            try
            {
                // This StreamWriter constructor creates the file or truncates an existing one, and
                // disposing it flushes the text before success is set.
                using (StreamWriter writer = new StreamWriter(XteConfigFileName))
                {
                    writer.Write(config);
                }

                success = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                methodTrace.Except(ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                methodTrace.Except(ex);
            }
            catch (PathTooLongException ex)
            {
                methodTrace.Except(ex);
            }
            catch (System.Security.SecurityException ex)
            {
                methodTrace.Except(ex);
            }
            catch (ObjectDisposedException ex)
            {
                methodTrace.Except(ex);
            }
            catch (NotSupportedException ex)
            {
                methodTrace.Except(ex);
            }
            catch (IOException ex)
            {
                methodTrace.Except(ex);
            }
            catch (ArgumentException ex)
            {
                methodTrace.Except(ex);
            }

            methodTrace.Exit("{0}", success);

            return success;
        }

        private bool ReadCurrentConfig(ref String config)
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;

            try
            {
                if (false == String.IsNullOrEmpty(XteConfigFileName))
                {
                    using (StreamReader reader = new StreamReader(XteConfigFileName))
                    {
                        config = reader.ReadToEnd();
                        success = true;
                    }
                }
                else
                {
                    methodTrace.Log("Can't read as no path available for conf file.");
                }
            }
            catch(FileNotFoundException ex)
            {
                methodTrace.Except(ex);
            }
            catch(DirectoryNotFoundException ex)
            {
                methodTrace.Except(ex);
            }
            catch(ArgumentNullException ex)
            {
                methodTrace.Except(ex);
            }
            catch(ArgumentException ex)
            {
                methodTrace.Except(ex);
            }
            catch(OutOfMemoryException ex)
            {
                methodTrace.Except(ex);
            }
            catch(IOException ex)
            {
                methodTrace.Except(ex);
            }

            methodTrace.Exit("{0}", success);

            return success;
        }

        private void LogError()
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Win32EventLogger eventLogger = new Win32EventLogger("Obrotro ICA Service");
            // Event id 9036 is written as a warning. Its single insertion string is the conf file
            // path, or an empty string when no path was found.
            eventLogger.WriteEvent(9036, new String[] { XteConfigFileName ?? String.Empty }, EventLogEntryType.Warning);

            methodTrace.Exit();
        }
    }
}
