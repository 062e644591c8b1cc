/*
 * Queries four of the provider's WMI classes through the base class's Query and checks the
 * instances for the machine's single session. The tests that need registry data first write it
 * with Values, and the base class deletes those keys after each test.
 */
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Tests.Wmi
{
    public class SessionAndProductTests : WmiTestBase
    {
        [Fact]
        public void Sessions_ListsTheConsoleSessionWithItsClient()
        {
            // Single throws unless exactly one instance comes back, so this also checks that only
            // the console session is listed.
            var s = Query("Obrotro_Sessions").Single();

            Assert.Equal(SessionId, s["SessionID"]);
            Assert.Equal("Console", s["StationName"]);
            Assert.Equal(0, s["State"]);
            Assert.Equal("127.0.0.1", s["ClientIP"]);
            Assert.Equal(1, s["ProductID"]);
            Assert.Equal(1, s["EncryptionLevel"]);
        }

        [Fact]
        public void XenDesktop_ReportsTheAgentRegistryOnTheDesktopAgent()
        {
            // Keys created through Values are deleted in Dispose, so these settings are gone
            // before the next test runs.
            Values(Registry.LocalMachine, @"SOFTWARE\Obrotro\VirtualDesktopAgent",
                "FarmName", "Farm1", "DesktopGroupName", "Group1", "HasValidLicense", 1, "LicenseServerPort", 27000,
                "LicenseBurnInDate", "2026.1201");
            Values(Registry.LocalMachine, @"SOFTWARE\Obrotro\PortICA\Install", "Location", "/opt/obrotro");

            var xd = Query("Obrotro_XenDesktop").Single();
            var xa = Query("Obrotro_XenApp").Single();

            Assert.True((bool)xd["VDAInstalled"]);
            Assert.Equal("/opt/obrotro", xd["Registry_InstallDir"]);
            Assert.Equal("Farm1", xd["Registry_FarmName"]);
            Assert.Equal("Group1", xd["Registry_DesktopGroupName"]);
            Assert.Equal("2026.1201", xd["Registry_LicensingBurnInDate"]);
            Assert.True((bool)xd["Registry_HasValidLicense"]);
            Assert.Equal(27000, xd["Registry_LicenseServerPort"]);
            // the application server class answers only there
            Assert.False((bool)xa["IsSupported"]);
            Assert.Null(xa["Registry_InstallDir"]);
        }

        [Fact]
        public void BranchRepeater_ReadsTheSessionsWanScalerSettings()
        {
            // With no key yet for session 1, the class still returns one instance and reports the
            // missing data through LastError.
            Assert.Equal("No branch repeater data for session 1", Query("Obrotro_BranchRepeater").Single()["LastError"]);

            // The integers 1 and 0 written under the session's key are expected back as true and
            // false, and LastError is expected to be null once the key exists.
            Values(Registry.LocalMachine, @"SOFTWARE\Obrotro\Ica\Session\1",
                "WanScalerCompressionDisabled", 1, "WanScalerPrinterCompressionDisabled", 0, "WanScalerFlowControlEnabled", 1);
            var br = Query("Obrotro_BranchRepeater").Single();

            Assert.True((bool)br["Component_CompressionDisabled"]);
            Assert.False((bool)br["Component_PrinterCompressionDisabled"]);
            Assert.True((bool)br["Component_WanScalerFlowControlEnabled"]);
            Assert.Null(br["LastError"]);
        }
    }
}
