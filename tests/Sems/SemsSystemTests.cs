/*
 * Exercises the service's system-facing parts against a SemsEnvironment that each test opens in a
 * using block. It covers SMC session records written through the environment and read back by
 * SmcServer, drive-letter lookup and device-path mapping, and process-tree notifications. It also
 * covers COM server registration by SemsInstaller, which works on the registry directly, removes
 * what Install wrote in a finally block and then checks that the class key is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Service;
using Obrotro.Euem.Sems.Service.ComHosting;
using Obrotro.Euem.Sems.Service.Smc;
using Obrotro.Euem.Sems.Service.SystemIntegrationClasses;
using Xunit;

namespace Tests.Sems
{
    /// <summary>The service's ties to the system: SMC session data, drive letters, process tree, installer.</summary>
    public class SemsSystemTests
    {
        [Fact]
        public void SmcRefreshGivesThePrimaryConnectionOrTheAverageOfActiveOnes()
        {
            using (var env = new SemsEnvironment())
            {
                var smc = new SmcServer(SEMSTracer.CDFTrace);

                // One active connection: its record is taken as it is, here the second one.
                env.WriteSmcSession(42, "connect 500\nconn 0 0 0 0 0 0 0 0 0\nconn 1 1 40 35 3 64000 32000 128000 16000\nvc CTXCLIP\n");
                // Values are read only after Refresh takes in the record written above. The
                // all-zero record is passed over, so Latency 40, ThroughputSent 64000 and
                // InputBandwidth 16000 come from the second conn line, and ConnectTime 500 comes
                // from the connect line.
                using (ISmcSession session = smc.GetSmcSession(42))
                {
                    session.Refresh();
                    Assert.Equal(40, session.Latency);
                    Assert.Equal(64000u, session.ThroughputSent);
                    Assert.Equal(16000u, session.InputBandwidth);
                    Assert.Equal(500u, session.ConnectTime);
                }

                // Multi-stream ICA: latency and bandwidth are averaged over the active connections.
                env.WriteSmcSession(42, "connect 500\nconn 1 1 40 35 3 64000 32000 128000 16000\nconn 1 0 60 45 5 32000 16000 64000 8000\nconn 0 0 0 0 0 0 0 0 0\nvc CTXCLIP\n");
                using (ISmcSession session = smc.GetSmcSession(42))
                {
                    session.Refresh();
                    // Each expected value is the mean of the two active records, with the all-zero
                    // third record left out: (40 + 60) / 2 = 50, (64000 + 32000) / 2 = 48000,
                    // (32000 + 16000) / 2 = 24000 and (128000 + 64000) / 2 = 96000.
                    Assert.Equal(50, session.Latency);
                    Assert.Equal(48000u, session.ThroughputSent);
                    Assert.Equal(24000u, session.ThroughputReceived);
                    Assert.Equal(96000u, session.OutputBandwidth);
                }

                // Only session 42 has data here, so asking for 4242 makes GetSmcSession itself
                // throw SmcException, before any Refresh.
                Assert.Throws<SmcException>(() => smc.GetSmcSession(4242));
            }
        }

        [Fact]
        public void DevicePathsAreMappedToDriveLetters()
        {
            using (var env = new SemsEnvironment())
            {
                // Drive C must resolve to an NT device path in the test environment, while Q, with
                // no such drive, gives null rather than throwing.
                string device = new DriveQuery(SEMSTracer.CDFTrace).GetDeviceForDriveLetter('C');
                Assert.StartsWith(@"\Device\", device);
                Assert.Null(new DriveQuery(SEMSTracer.CDFTrace).GetDeviceForDriveLetter('Q'));

                // Initialize runs before any MapPath call. The mapper turns the C: device prefix
                // back into the drive letter and the LanmanRedirector prefix into a UNC path that
                // begins with two backslashes.
                ISemsProcessPathMapper mapper = env.Factory.CreateISemsProcessPathMapper();
                mapper.Initialize();
                Assert.Equal(@"C:\usr\bin\mono", mapper.MapPath(device + @"\usr\bin\mono"));
                Assert.Equal(@"\\server\share\tool.exe", mapper.MapPath(@"\Device\LanmanRedirector\server\share\tool.exe"));
            }
        }

        [Fact]
        public void ProcessTreeReportsNewChildrenOfALaunchAndTheSessionExplorer()
        {
            using (var env = new SemsEnvironment())
            {
                ISemsProcessTree tree = env.Factory.CreateISemsProcessTree();
                var children = new List<string>();
                var explorers = new List<string>();
                // Explorer events are recorded as session/process. The single expected entry 3/101
                // ties explorer.exe (101) to session 3, which was set only on its parent
                // userinit.exe (100).
                tree.RegisterForExplorerNotification((s, e) => explorers.Add(e.SessionId + "/" + e.ExplorerProcessId));

                tree.AddProcess(100, 4, @"\Device\HarddiskVolume1\Windows\system32\userinit.exe");
                tree.SetProcessSession(100, 3);
                tree.AddProcess(101, 100, @"\Device\HarddiskVolume1\Windows\explorer.exe");

                tree.AddProcess(200, 101, @"\Device\HarddiskVolume1\Apps\launcher.exe");
                // Cookie 7 is registered while 200 has no children yet. Both 201 and its own child
                // 202 are reported, while 300 is not, since it is a child of explorer and so a
                // sibling of 200.
                tree.RegisterForNewChildProcessNotification(7, 200, (s, e) => children.Add(e.Cookie + "/" + e.ChildProcessId));
                tree.AddProcess(201, 200, @"\Device\HarddiskVolume1\Apps\app.exe");
                tree.AddProcess(202, 201, @"\Device\HarddiskVolume1\Apps\helper.exe");
                tree.AddProcess(300, 101, @"\Device\HarddiskVolume1\Apps\other.exe");

                // A launch registered after its stub died still hears of the stub's remaining children.
                tree.AddProcess(500, 101, @"\Device\HarddiskVolume1\Apps\launcher.exe");
                tree.AddProcess(501, 500, @"\Device\HarddiskVolume1\Apps\stub.exe");
                tree.AddProcess(502, 501, @"\Device\HarddiskVolume1\Apps\app.exe");
                tree.AddProcess(503, 501, @"\Device\HarddiskVolume1\Apps\app.exe");
                tree.ProcessDied(501);
                tree.ProcessDied(502);
                // Stub 501 and its child 502 died before cookie 8 is registered on 500. The
                // expected 8/503 and 8/504 show that the surviving 503 still counts under 500 and
                // that its later child 504 is reported, while the dead 502 is not.
                tree.RegisterForNewChildProcessNotification(8, 500, (s, e) => children.Add(e.Cookie + "/" + e.ChildProcessId));
                tree.AddProcess(504, 503, @"\Device\HarddiskVolume1\Apps\helper.exe");

                Assert.Equal(new[] { "3/101" }, explorers);
                Assert.Equal(new[] { "7/201", "7/202", "8/503", "8/504" }, children);
            }
        }
    }
}

namespace Tests.Sems
{
    public class SemsInstallerTests
    {
        /// <summary>
        /// These are the class and AppID keys under HKEY_CLASSES_ROOT; the same two GUIDs, in upper
        /// case, are passed to UnregisterClassFactory in the finally block.
        /// </summary>
        const string ClassKey = @"CLSID\{2f059c35-77f9-4fb0-868e-a184c7750cd3}";
        const string AppIdKey = @"AppID\{86314f09-f4c6-43b7-8ebe-1e97b769ca7f}";

        [Fact]
        public void InstallRegistersTheComServerWithItsAccessAndLaunchPermissions()
        {
            var state = new Hashtable();
            try
            {
                // The type library step needs oleaut32 and SemsComLibrary.tlb (made on Windows), so
                // Install goes no further here.
                Assert.Throws<DllNotFoundException>(() => new SemsInstaller().Install(state));

                // Keys written before the failing type library step are still in place, so they
                // are checked after the throw. The CLSID key and the SemsService.exe key both
                // point at the AppID, and the AppID key names the service through LocalService.
                using (RegistryKey classKey = Registry.ClassesRoot.OpenSubKey(ClassKey))
                using (RegistryKey appIdKey = Registry.ClassesRoot.OpenSubKey(AppIdKey))
                using (RegistryKey exeKey = Registry.ClassesRoot.OpenSubKey(@"AppID\SemsService.exe"))
                {
                    Assert.Equal("{86314f09-f4c6-43b7-8ebe-1e97b769ca7f}", classKey.GetValue("AppID"));
                    Assert.Equal("Obrotro EUEM", appIdKey.GetValue("LocalService"));
                    Assert.Equal("{86314f09-f4c6-43b7-8ebe-1e97b769ca7f}", exeKey.GetValue("AppID"));

                    // Both permission values are stored as binary security descriptors, parsed
                    // from offset 0 of the stored bytes.
                    var access = new RawSecurityDescriptor((byte[])appIdKey.GetValue("AccessPermission"), 0);
                    var launch = new RawSecurityDescriptor((byte[])appIdKey.GetValue("LaunchPermission"), 0);
                    Assert.Equal(6, access.DiscretionaryAcl.Count);
                    Assert.Equal(5, launch.DiscretionaryAcl.Count);
                    // The sixth and last ACE of the access list must be the one granting the SELF
                    // SID.
                    var self = (CommonAce)access.DiscretionaryAcl[5];
                    Assert.Equal(new SecurityIdentifier(WellKnownSidType.SelfSid, null), self.SecurityIdentifier);
                    Assert.Equal(1 | 2, self.AccessMask);   // Execute | ExecuteLocal
                    Assert.Equal(1 | 8, ((CommonAce)launch.DiscretionaryAcl[0]).AccessMask);   // Execute | ActivateLocal
                }
            }
            finally
            {
                // Cleanup runs whether or not the asserts pass, so a failed run does not leave the
                // registration behind for the next one.
                ComClassFactory.UnregisterClassFactory(new Guid("2F059C35-77F9-4FB0-868E-A184C7750CD3"), new Guid("86314F09-F4C6-43B7-8EBE-1E97B769CA7F"), "SemsService.exe");
            }
            // This is checked after the finally block, so it shows that UnregisterClassFactory
            // removed the class key.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(ClassKey));
        }
    }
}
