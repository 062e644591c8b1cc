extern alias portica;
using System;
using System.Collections.Generic;
using System.Text;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Configuration;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// The driver jobs through the stand-in devices: drive, port and audio mapping (bind, configure,
    /// unbind IOCTLs to the redirectors), KVM (input filters switched to and from the remote user).
    /// </summary>
    public class DeviceTests
    {
        private const uint Bind = 0x222004, Unbind = 0x222008, SetConfiguration = 0x22200C;

        [Fact]
        public void RedirectorsAreConfiguredBoundAndUnbound()
        {
            Assert.True(Single<ConfigurationManager>.instance.Initialize());
            string[] names = { "PicaDriveControl", "PicaParallelRedirector", "PicaSerialRedirector", "PicaAudioRedirector" };
            List<StandInDevice> devices = new List<StandInDevice>();
            try
            {
                foreach (string name in names)
                    devices.Add(new StandInDevice(name));
                VCDManager manager = new VCDManager();
                manager.Start();
                manager.Configure();
                Assert.True(manager.Bind(12));
                manager.Unbind(12);
                manager.Stop();

                // Only the drive mapping driver takes the drive settings; every driver is bound to
                // session 12 ("12") with the version and the drive policy (drive mapping is off by default: no types).
                Assert.Equal(new[] { SetConfiguration, Bind, Unbind }, devices[0].Codes().ToArray());
                foreach (StandInDevice device in devices)
                {
                    List<KeyValuePair<uint, byte[]>> requests = device.Requests();
                    byte[] bind = requests.Find(r => r.Key == Bind).Value;
                    Assert.Equal(12u, BitConverter.ToUInt32(bind, 8));
                    Assert.Equal(8u, BitConverter.ToUInt32(bind, 24));
                    Assert.Equal(0u, BitConverter.ToUInt32(bind, 40));
                    Assert.Equal(4u, BitConverter.ToUInt32(bind, 44));
                    Assert.Equal("12", Encoding.Unicode.GetString(bind, 48, 4));
                    Assert.Equal(12u, BitConverter.ToUInt32(requests.Find(r => r.Key == Unbind).Value, 8));
                }
            }
            finally
            {
                devices.ForEach(d => d.Dispose());
            }
        }

        [Fact]
        public void KvmSwitchesTheInputFiltersAndKeepsItsEvents()
        {
            using (StandInDevice mouse = new StandInDevice("PicaMouseFilter"))
            using (StandInDevice keyboard = new StandInDevice("PicaKeyboardFilter"))
            {
                KVMControl kvm = new KVMControl();
                Assert.True(kvm.Initialize());
                try
                {
                    kvm.SessionStart();
                    kvm.SessionEnd();
                    // The keyboard filter is told the SAS event before local keys go off.
                    Assert.Equal(new uint[] { 0x220808, 0x220800, 0x220804 }, keyboard.Codes().ToArray());
                    Assert.Equal(new uint[] { 0x220400, 0x220404 }, mouse.Codes().ToArray());
                    using (var sas = System.Threading.EventWaitHandle.OpenExisting(KVMControl.SAS_EVENT_NAME))
                        Assert.NotNull(sas);
                }
                finally
                {
                    kvm.Close();
                }
            }
        }
    }
}
