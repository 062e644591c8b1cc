using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Converts kernel device paths of processes into drive-letter or UNC-style paths, using a
    /// device-to-drive table that Initialize fills.
    /// </summary>
    class SemsProcessPathMapper : ISemsProcessPathMapper
    {
        private const string networkDeviceName = "LanmanRedirector";
        private IExternalPathMapping extPathMapper;
        private ISemsTrace trace;
        private Dictionary<string, string> deviceMap;
        private readonly Regex deviceRegEx;

        public SemsProcessPathMapper(ISemsObjectFactory factory, IExternalPathMapping extPathMapper)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (extPathMapper == null)
            {
                throw new ArgumentNullException("extPathMapper");
            }

            this.extPathMapper = extPathMapper;
            trace = factory.CreateISemsTrace();
            deviceMap = new Dictionary<string, string>();
            // Group 1 is \Device\Name, group 2 is Name (word characters only), group 3 is the
            // remainder starting with a backslash. For example,
            // \Device\HarddiskVolume2\Windows\a.exe gives group 1 \Device\HarddiskVolume2 and
            // group 3 \Windows\a.exe.
            deviceRegEx = new Regex( @"^(\\Device\\(\w+))(\\.*$)" );
        }

        public void Initialize()
        {
            // Call this before MapPath; otherwise only LanmanRedirector paths map. If two letters
            // report the same device, the later letter overwrites the earlier one.
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                string deviceName = extPathMapper.GetDeviceForDriveLetter(drive);
                if (deviceName != null)
                {
                    deviceMap[deviceName] = drive + ":";
                    trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated, "Process path mapping initialisation: map for drive {0}: is {1}", drive, deviceName);
                }
            }
        }

        public string MapPath( string devicePath )
        {
            if (devicePath == null)
            {
                throw new ArgumentNullException("devicePath");
            }
            // Stays null when the pattern fails or when the device is not in the map.
            string result = null;

            // The path will have the form \Device\Harddisk0\DR0\Windows\explorer.exe
            // It might have the form \Device\LanmanRedirector\;W:00000000000078a3\TsClient\server\share\Tools\tcpview.exe
            // We need to extract the device name and translate that into the drive forms E:, F: etc, which we get from
            // Terminal Services session data data.
            Match match = deviceRegEx.Match( devicePath );
            // Both the device name test and the map lookup are case-sensitive. For a
            // LanmanRedirector path, one backslash is prefixed to group 3, so
            // \Device\LanmanRedirector\srv\share\a.exe becomes \\srv\share\a.exe.
            if (match.Success)
            {
                // This is a local device, translate it to a drive
                if (networkDeviceName.Equals(match.Groups[2].Value)) // This is a path on a network drive - need to convert to remote form, not drive letter form.
                {
                    // Path will be \TsClient\server\share\Tools\tcpview.exe which we need in the form \\server\share\Tools\tcpview.exe
                    // Actually, leave the leading \ - it doesn't make things easier to get rid of it.
                    result = '\\' + match.Groups[3].Value;
                }
                else
                {
                    string groupDeviceName = match.Groups[1].Value;
                    if (deviceMap.ContainsKey(groupDeviceName))
                    {
                        // If the map holds \Device\HarddiskVolume2 as C:, then
                        // \Device\HarddiskVolume2\Windows\a.exe becomes C:\Windows\a.exe.
                        result = deviceMap[groupDeviceName] + match.Groups[3].Value;
                    }
                }
            }

            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated, "Process path mapping '{0}' to '{1}'", devicePath, result);
            return result;
        }

        public IExternalPathMapping SemsExternalPathMapping
        {
            get { return extPathMapper; }
        }
    }
}
