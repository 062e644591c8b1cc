/*
 * Checks the farm that the registry-based provider builds from the values under the agent's policy
 * key: its controllers, their registrar endpoints and the controller SIDs it admits. SetPolicy
 * writes one value, or deletes it when given null. The test changes values while the provider
 * stays open, and the provider reflects them on the next Farm access. The finally block deletes
 * only the listed values and leaves the key itself in place.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.DorraZo;
using Xunit;

namespace Tests.DorraZo
{
    public class RegistryFarmTests
    {
        private const string PolicyKey = @"Software\Policies\Obrotro\VirtualDesktopAgent";
        /// <summary>
        /// The values the test may write; cleanup removes each one that exists.
        /// </summary>
        private static readonly string[] Names = { "ListOfDDCs", "ListOfSIDs", "ControllerRegistrarPort", "RegistrarEndpointPattern" };

        private static void SetPolicy(string name, object value)
        {
            using (IRegistryKey key = new Win32Registry().LocalMachine.CreateSubkey(PolicyKey))
            {
                if (value == null) key.DeleteValue(name); else key.SetValue(name, value);
            }
        }

        [Fact]
        public void RegistryFarmListsControllersEndpointsAndAdmitsOnlyTheirSids()
        {
            try
            {
                // Controller names are separated by spaces; SIDs are separated by spaces or
                // commas, as the last SID shows.
                SetPolicy("ListOfDDCs", "ddc1.example.test ddc2.example.test");
                SetPolicy("ListOfSIDs", "S-1-5-21-1-2-3-1001 not-a-sid,S-1-5-21-1-2-3-1002");
                SetPolicy("ControllerRegistrarPort", 8080);

                using (IADSupportProvider provider = ADSupport.CreateVdaRegistryBasedProvider())
                {
                    IADFarm farm = provider.Farm;
                    var controllers = farm.FindControllers();
                    Assert.Equal(new[] { "ddc1.example.test", "ddc2.example.test" }, controllers.Select(c => c.ControllerDns));
                    RegistrarEndpointInfo endpoint = controllers[0].ControllerRegistrarInfo.Single();
                    // With no pattern set, the address is built from the controller name and
                    // ControllerRegistrarPort.
                    Assert.Equal("http://ddc1.example.test:8080/Obrotro/FenvavelController/IRegistrar", endpoint.Address);
                    Assert.Equal("Obrotro.Fenvavel.Protocol.Controller.IRegistrar", endpoint.Contract);
                    // The registry provider finds no computer SID or parent OU and returns null
                    // for both.
                    Assert.Null(provider.FindThisComputerSid());
                    Assert.Null(provider.FindThisComputerParentOU());

                    // Only the listed controller SIDs are admitted; the unparsable entry is dropped.
                    var authorization = (SidBasedAuthorizationManager)farm.ServerAuthorisationManager(null);
                    Assert.True(authorization.UserAllowed(new SecurityIdentifier("S-1-5-21-1-2-3-1002")));
                    Assert.False(authorization.UserAllowed(new SecurityIdentifier("S-1-5-21-1-2-3-1003")));
                    Assert.False(authorization.UserAllowed(null));

                    // An endpoint pattern from the registry shapes each registrar address.
                    SetPolicy("RegistrarEndpointPattern", "<RegistrarEndpointInfo><Address>net.tcp://{0}:{1}/Registrar</Address><Binding>NetTcp</Binding><Contract>IRegistrar</Contract></RegistrarEndpointInfo>");
                    // The placeholder {0} becomes the controller name and {1} the port, here for
                    // the second controller.
                    endpoint = provider.Farm.FindControllers()[1].ControllerRegistrarInfo.Single();
                    Assert.Equal("net.tcp://ddc2.example.test:8080/Registrar", endpoint.Address);
                    Assert.Equal("NetTcp", endpoint.Binding);

                    // With no controllers listed, nobody is admitted any more.
                    SetPolicy("ListOfDDCs", null);
                    authorization = (SidBasedAuthorizationManager)provider.Farm.ServerAuthorisationManager(null);
                    // Admission depends on the controller list, so removing the list shuts out a
                    // SID that was admitted before.
                    Assert.False(authorization.UserAllowed(new SecurityIdentifier("S-1-5-21-1-2-3-1002")));

                    // Unlike the SID and OU lookups, the DN lookup throws.
                    Assert.Throws<ADSupportException>(() => provider.FindThisComputerDN());
                }
            }
            finally
            {
                // Runs even when an assert fails, so later runs start without these values.
                using (IRegistryKey key = new Win32Registry().LocalMachine.OpenSubkey(PolicyKey, true))
                    foreach (string name in Names)
                        if (key.GetValue(name) != null) key.DeleteValue(name);
            }
        }
    }
}
