extern alias portica;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using portica::Obrotro.Portica;
using Xunit;

namespace Tests.PorticaSdk
{
    /// <summary>
    /// PicaSvc started in this process as the service host starts it (PorticaService.OnStart, OnStop),
    /// beside the agent: the console session is session 0, as the XP state machines that PicaSvc builds
    /// on Mono expect; its ICA listener port (policy IcaListenerPortNumber) is IcaPort, so that it
    /// meets no other test's port.
    /// </summary>
    public sealed class PicaSvcInProcess : IDisposable
    {
        /// <summary>The tests that share one PicaSvc.</summary>
        public const string Collection = "PicaSvc";

        public const int IcaPort = 11494;
        public const string IcaPolicyKey = @"Software\Policies\Obrotro\ICAPolicies";
        private readonly TestPorticaService m_service = new TestPorticaService();
        private readonly string m_consoleSession = Environment.GetEnvironmentVariable("WTS_CONSOLE_SESSION");
        // Keys that PicaSvc and the agent write as they run (policy defaults, session parameters, those of the
        // console session 0, which an agent would read): removed afterwards unless they were there before.
        private readonly string[] m_writtenKeys = new[] { @"Software\Obrotro\GroupPolicy\Defaults", @"Software\Obrotro\ICA", @"Software\Obrotro\ICA\0" }
            .Where(name => { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(name)) { return key == null; } }).ToArray();

        public PicaSvcInProcess()
        {
            Environment.SetEnvironmentVariable("WTS_CONSOLE_SESSION", "0");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IcaPolicyKey))
            {
                key.SetValue("IcaListenerPortNumber", IcaPort);
                key.SetValue("AcceptSessionReliabilityConnections", 0);
            }
            m_service.Start();
            // The SDK opens on a pool thread once the session state machines are up.
            Assert.True(WaitFor(() => IsListening(11167), 60), "the Portica SDK did not open");
        }

        /// <summary>
        /// Whether a TCP port of this machine is in the LISTEN state (read from /proc/net/tcp, so that
        /// no connection is made to it).
        /// </summary>
        public static bool IsListening(int port)
        {
            string hexPort = ":" + port.ToString("X4") + " ";
            foreach (string line in File.ReadAllLines("/proc/net/tcp"))
            {
                string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 3 && (fields[1] + " ").EndsWith(hexPort, StringComparison.Ordinal) && fields[3] == "0A")
                {
                    return true;
                }
            }
            return false;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            try
            {
                m_service.Stop();
            }
            finally
            {
                // Mono's registry writes a changed key about 3 s later, which would bring back a key removed now.
                Thread.Sleep(4000);
                Registry.LocalMachine.DeleteSubKeyTree(IcaPolicyKey, false);
                foreach (string name in m_writtenKeys)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(name, false);
                }
                Environment.SetEnvironmentVariable("WTS_CONSOLE_SESSION", m_consoleSession);
            }
        }

        private sealed class TestPorticaService : PorticaService
        {
            public void Start()
            {
                OnStart(new string[0]);
            }

            public void Stop()
            {
                OnStop();
            }
        }
    }

    [CollectionDefinition(PicaSvcInProcess.Collection)]
    public sealed class PicaSvcCollection : ICollectionFixture<PicaSvcInProcess>
    {
    }
}
