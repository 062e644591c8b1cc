extern alias portica;
using System.Runtime.InteropServices;
using portica::Interop.PicaRuntime;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Configuration;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// The PicaConfig COM object's Get* methods, called through IPicaConfig as a COM client calls
    /// them: each answers from ConfigurationManager, a missing element is E_INVALIDARG and a
    /// request of the wrong type E_FAIL naming the element's actual type.
    /// </summary>
    public class PicaConfigTests
    {
        [Fact]
        public void GetMethodsAnswerFromTheConfiguration()
        {
            Assert.True(Single<ConfigurationManager>.instance.Initialize());
            IPicaConfig config = new PicaConfig();

            uint port, type, size;
            config.GetNumberValue(ConfigSystem.CgpPortNumber, out port);
            Assert.Equal(2598u, port);
            config.GetValueType(ConfigSystem.CgpPortNumber, out type);
            Assert.Equal((uint)ValueType.PVT_NUMBER, type);
            config.GetValueSize(ConfigSystem.CgpPortNumber, out size);
            Assert.Equal(4u, size);
            bool enabled;
            config.GetBoolValue("System/CgpConfig/Enabled", out enabled);
            Assert.True(enabled);
            string children;
            config.GetChildNames("System/CgpConfig", out children);
            Assert.Equal("Enabled\0Port\0Timeout\0", children);

            COMException missing = Assert.Throws<COMException>(() => config.GetNumberValue("System/CgpConfig/NoSuch", out port));
            Assert.Equal(unchecked((int)0x80070057), missing.ErrorCode);
            string text;
            COMException wrongType = Assert.Throws<COMException>(() => config.GetStringValue(ConfigSystem.CgpPortNumber, out text));
            Assert.Equal(unchecked((int)0x80004005), wrongType.ErrorCode);
            Assert.Contains("Actual type is: PVT_NUMBER", wrongType.Message);
        }
    }
}
