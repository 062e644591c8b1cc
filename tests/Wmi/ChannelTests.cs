/*
 * Tests the virtual channel and network WMI classes against state that each test sets up through
 * WmiTestBase helpers. Channel opens a named channel, optionally with the answer its driver gives;
 * Values writes registry values; and Query returns a class's instances, read by property name.
 * Each test builds only the state it needs, so a missing channel, answer or connection is itself a
 * tested case.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace Tests.Wmi
{
    public class ChannelTests : WmiTestBase
    {
        /// <summary>READ_PERFORMANCE_DATA as the thinwire driver answers it.</summary>
        static byte[] Performance(uint currentFps) => Bytes(w =>
        {
            // Thirteen little-endian uints, with currentFps in the third slot. The asserts below
            // read 30 as the maximum frame rate, 1500 as the estimated bandwidth and 60 as the
            // transient quality.
            foreach (uint v in new uint[] { 0, 30, currentFps, 1500, 1, 3, 0, 0, 1, 5, 80, 60, 20 }) w.Write(v);
        });

        [Fact]
        public void Graphics_ReadsThePerformanceDataOfTheThinwireChannel()
        {
            Channel("CTXTW", Performance(24));

            // Single checks that the enumerated class has exactly one instance.
            var g = Query("Obrotro_VirtualChannel_Graphics_Enum").Single();

            Assert.True((bool)g["Component_IsValid"]);
            Assert.Equal(30u, g["Component_MaxFramesPerSecond"]);
            Assert.Equal(24u, g["Component_CurrentFramesPerSecond"]);
            Assert.Equal(1500u, g["Component_WdEstimatedBandwidthKbps"]);
            Assert.True((bool)g["Component_NormalLossyCompressionOperational"]);
            Assert.True((bool)g["Component_AdaptiveDisplayOperational"]);
            Assert.Equal(60u, g["Component_CurrentTransientQuality"]);
            Assert.Equal("Active", g["Active"]);
            Assert.True((bool)g["IsPresent"]);
        }

        [Theory]
        [InlineData(false, "Unknown", "Virtual channel CTXTW is not open in session 1")]
        [InlineData(true, "Unknown", "Failed to load component data from Thinwire: Error on IOCTL")]
        public void Graphics_WithoutChannelOrAnswer_IsNotValid(bool channel, string active, string error)
        {
            // Without a channel, the error names the channel that is not open; with a channel but
            // no answer, the data load fails on the IOCTL. Either way Active is Unknown and the
            // component is not valid.
            if (channel) Channel("CTXTW");

            var g = Query("Obrotro_VirtualChannel_Graphics").Single();

            Assert.False((bool)g["Component_IsValid"]);
            Assert.Equal(active, g["Active"]);
            Assert.StartsWith(error, (string)g["LastError"]);
        }

        [Fact]
        public void Graphics_NoFramesMeansInactive()
        {
            Channel("CTXTW", Performance(0));
            // A current frame rate of 0 turns Active to Inactive.
            Assert.Equal("Inactive", Query("Obrotro_VirtualChannel_Graphics").Single()["Active"]);
        }

        [Fact]
        public void Scanner_And_Printer_ReportTheirChannelsAndPolicies()
        {
            // Only CTXTWI is opened, so the scanner is present and the printer is not.
            Channel("CTXTWI");

            var scanner = Query("Obrotro_VirtualChannel_Scanner_Enum").Single();
            var printer = Query("Obrotro_VirtualChannel_Printer_Enum").Single();

            Assert.True((bool)scanner["IsPresent"]);
            Assert.Equal("MEDIUM", scanner["Policy_TWAINCompressionLevel"]);
            Assert.Null(scanner["LastError"]);
            Assert.False((bool)printer["IsPresent"]);
            Assert.Equal("Inactive", printer["Active"]);
            Assert.True((bool)printer["IsMappingAtLogon"]);
        }

        [Fact]
        public void Usb_ListsTheRemovableDrivesMappedInTheSession()
        {
            string removable = Guid.NewGuid().ToString("B"), network = Guid.NewGuid().ToString("B");
            string links = @"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionInfo\1\Obrotro";
            Channel("CTXGUSB");
            // The default value of each UNC link is a CLSID whose display name is written below.
            // Only the Removable Disk name is expected in MappedUSBs, so the network drive N is
            // left out.
            Values(Registry.CurrentUser, links + @"\UNCLinks\E", "", removable);
            Values(Registry.CurrentUser, links + @"\UNCLinks\N", "", network);
            Values(Registry.CurrentUser, links);
            Values(Registry.CurrentUser, @"Software\Classes\CLSID\" + removable, "", "Removable Disk (E:)");
            Values(Registry.CurrentUser, @"Software\Classes\CLSID\" + network, "", "Network Drive (N:)");

            var usb = Query("Obrotro_VirtualChannel_USB").Single();

            Assert.Equal(new[] { "Removable Disk (E:)" }, (string[])usb["MappedUSBs"]);
            Assert.True((bool)usb["IsPresent"]);
        }

        [Fact]
        public void Network_SeesASessionReliabilityConnection()
        {
            // The policy itself, so that no local default that PicaSvc wrote while another test ran counts.
            Values(Registry.LocalMachine, @"Software\Policies\Obrotro\ICAPolicies", "AcceptSessionReliabilityConnections", 1, "SessionReliabilityPort", 2598);
            // Before anything listens on the policy port, no session reliability connection
            // exists, so the flag reads false.
            Assert.False((bool)Query("Obrotro_Network").Single()["IsSessionReliabilityActive"]);

            // A loopback listener on the policy port, plus a client that connects and is accepted,
            // makes an established connection for the query to find.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 2598);
            listener.Start();
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, 2598);
                    using (TcpClient accepted = listener.AcceptTcpClient())
                    {
                        var n = Query("Obrotro_Network_Enum").Single();

                        Assert.True((bool)n["IsSessionReliabilityActive"]);
                        Assert.False((bool)n["IsMultiStreamActive"]);
                        // The port reads back as the int 2598 written to the policy.
                        Assert.Equal(2598, n["Policy_SessionReliabilityPort"]);
                    }
                }
            }
            finally
            {
                // Stopping the listener in finally frees the port even when an assert fails.
                listener.Stop();
            }
        }
    }
}
