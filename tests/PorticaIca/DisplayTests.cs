extern alias portica;
using System;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Configuration;
using GinaHost;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// The display switch message on the session's display pipe: size, then the message, then the
    /// driver's reply, which decides the result.
    /// </summary>
    public class DisplayTests
    {
        [Fact]
        public void SwitchToLocalGoesToTheDisplayPipeAndItsReplyDecides()
        {
            Assert.True(Single<ConfigurationManager>.instance.Initialize());
            using (Display driver = new Display(5))
            {
                DisplayManager display = new DisplayManager(5);
                Assert.True(display.SwitchDisplayToLocal(true));
                byte[] msg = driver.Received[0];
                Assert.Equal(8, msg.Length);
                Assert.Equal(0u, BitConverter.ToUInt32(msg, 0)); // SWITCH_LOCAL
                Assert.Equal(1u, BitConverter.ToUInt32(msg, 4)); // restore the console

                driver.Reply = 1;
                Assert.False(display.SwitchDisplayToLocal(false));
                Assert.Equal(0u, BitConverter.ToUInt32(driver.Received[1], 4));
            }
        }
    }
}
