extern alias portica;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Tests.PorticaSdk;
using GinaHost;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// A TCP client connecting to PicaSvc's ICA port (PicaSvc started in this process beside the
    /// agent's ICA stack controller, which opens the listener): the connection is accepted into an
    /// ICA session, the client's name and address (the stand-in driver's data) become the session's
    /// settings, and the session switches the display to remote on the display pipe.
    /// </summary>
    [Collection(PicaSvcInProcess.Collection)]
    public class IcaConnectionTests
    {
        [Fact]
        public void ClientConnectionIsAcceptedIntoAnIcaSession()
        {
            using (Gina gina = new Gina(0))
            using (Display display = new Display(0))
            using (AgentIcaStack agent = AgentIcaStack.Create())
            {
                Assert.Equal("StackStateChanged ICA NotListening", agent.WaitForCall("StackStateChanged"));
                Assert.Contains(":" + PicaSvcInProcess.IcaPort, agent.Prepare());
                using (TcpClient client = new TcpClient("127.0.0.1", PicaSvcInProcess.IcaPort))
                {
                    NetworkStream stream = client.GetStream();
                    byte[] hello = Encoding.ASCII.GetBytes("ClientName=WS01;UserName=someone;Domain=LAB;TicketType=STA;Ticket=ticket-1;LaunchRef=launch\n");
                    stream.Write(hello, 0, hello.Length);
                    stream.ReadTimeout = 60000;
                    Assert.Equal("ACCEPTED", new StreamReader(stream).ReadLine());
                    Assert.Equal("ValidateConnection ICA 127.0.0.1 WS01 00000000 STA ticket-1", agent.WaitForCall("ValidateConnection"));
                    Assert.True(PicaSvcInProcess.WaitFor(() => display.Received.Exists(m => m.Length > 8 && BitConverter.ToUInt32(m, 4) == 3), 30));
                    // The agent's answer reaches PicaSvc: the session logs on with the redeemed credentials.
                    byte[] logon = gina.WaitFor(0, 30000);
                    Assert.Equal("bob", Gina.Text(logon, 12));
                    using (RegistryKey session = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\ICA\0\Connection\Session"))
                    {
                        Assert.Equal("WS01", session.GetValue("ClientName"));
                        Assert.Equal("127.0.0.1", session.GetValue("ClientAddress"));
                    }
                    // The logon component reports the user's logon: PicaSvc asks the agent for a licence and,
                    // refused, ends the session.
                    Assert.NotNull(gina.Send(0, "bob", "LAB"));
                    Assert.StartsWith("LicenseRequest ICA ", agent.WaitForCall("LicenseRequest"));
                    Assert.StartsWith("StackErrorOccurred ICA LicensingRequestFailed", agent.WaitForCall("StackErrorOccurred"));
                }
            }
        }
    }
}
