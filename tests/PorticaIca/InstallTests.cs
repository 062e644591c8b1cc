extern alias portica;
using portica::Obrotro.Portica;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// -addservice: the service account's domain is looked up (NT SERVICE), then the service
    /// control manager is opened, which this machine does not have: the install error says so.
    /// </summary>
    public class InstallTests
    {
        [Fact]
        public void AddServiceStopsAtTheMissingServiceControlManager()
        {
            PorticaInstallException e = Assert.Throws<PorticaInstallException>(() =>
                ServiceControl.AddServiceSid("PorticaService", ServiceControl.SERVICE_SID_TYPE.SERVICE_SID_TYPE_UNRESTRICTED));
            Assert.Contains("open SCM", e.Message);
        }
    }
}
