/*
 * Tests ConfigurationManager, which loads an embedded default XML configuration, merges XML
 * updates into it, and serves typed reads. Every test gets a fresh manager from Loaded, sends
 * updates whose root Config element is in the Portica.xsd namespace, and reads values back. The
 * tests check four things: merging, rejection with a reason while the previous values stay,
 * dropping of Extension content, and the registry writes made by MapConfiguration.
 */
extern alias portica;
using System;
using System.IO;
using Microsoft.Win32;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Configuration;
using Xunit;

namespace Tests.Portica
{
    /// <summary>
    /// PicaSvc's configuration: the embedded default (Xml/PorticaConfig.xml) validated against the
    /// embedded schema (Xml/Portica.xsd), and updates merged into it.
    /// </summary>
    public class ConfigurationManagerTests
    {
        /// <summary>
        /// The namespace each update's Config root must carry; the InlineData strings spell it out
        /// literally.
        /// </summary>
        private const string Ns = "Portica.xsd";

        private static ConfigurationManager Loaded()
        {
            ConfigurationManager manager = new ConfigurationManager();
            // Initialize must succeed before any read or update; otherwise the default is not
            // loaded.
            Assert.True(manager.Initialize());
            return manager;
        }

        private static uint Number(ConfigurationManager manager, string name)
        {
            uint value = 0;
            // Asserting Success here makes a failed read fail the test instead of returning the
            // zero that value starts with.
            Assert.Equal(Status.Success, manager.GetNumberValue(name, ref value));
            return value;
        }

        [Fact]
        public void MappingTheConfigurationClearsStaleLocalDefaults()
        {
            // A local default that an earlier run left (in Mono's registry store, which the native calls share).
            using (RegistryKey stale = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\GroupPolicy\Defaults\Stale"))
            {
                stale.SetValue("Old", 1);
                // Flush writes the key to disk, so the directory check below can see it.
                stale.Flush();
            }
            // The Defaults key's directory inside the Mono store. The path uses lowercase names,
            // so it is checked as a directory and not through the registry API.
            string defaults = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", "software", "obrotro", "grouppolicy", "defaults");
            Assert.True(Directory.Exists(Path.Combine(defaults, "stale")));

            ConfigurationManager manager = Loaded();
            manager.Update("<Config xmlns='" + Ns + "'><System><PICAShell><ShellModules><Clipboard><DLLName>vclipbd.dll</DLLName>"
                + "<NotifyEvent>PICAShellVclipbdNotifyEvent</NotifyEvent></Clipboard></ShellModules></PICAShell></System></Config>");
            manager.MapConfiguration();
            // MapConfiguration removes subkeys that the configuration does not describe, even one
            // it never wrote.
            Assert.False(Directory.Exists(Path.Combine(defaults, "stale")));
            // Only the children go; the Defaults key itself remains.
            Assert.True(Directory.Exists(defaults));
            using (RegistryKey session = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\GroupPolicy\Defaults\Session"))
            {
                // A multi-string value with one entry per shell module, formed as DLLName and
                // NotifyEvent joined by a comma.
                Assert.Equal(new[] { "vclipbd.dll,PICAShellVclipbdNotifyEvent" }, (string[])session.GetValue("PICAShellModules"));
            }
        }

        [Fact]
        public void LoadsTheDefaultAndMergesAnUpdateIntoIt()
        {
            ConfigurationManager manager = Loaded();
            // 2598 is the default port. Later tests compare against it to show that a rejected
            // update changed nothing.
            Assert.Equal(2598u, Number(manager, ConfigSystem.CgpPortNumber));

            manager.Update("<Config xmlns='" + Ns + "'><System><CgpConfig><Port>1494</Port></CgpConfig></System>"
                + "<Session><Username>alice</Username><IdleTimer><Enable>true</Enable></IdleTimer></Session></Config>");

            // The update replaces its own settings and keeps every other one of the default.
            Assert.Equal(1494u, Number(manager, ConfigSystem.CgpPortNumber));
            // 180 comes from the default: the update set only Port under CgpConfig.
            Assert.Equal(180u, Number(manager, ConfigSystem.CgpTimeout));
            string user = null;
            Assert.Equal(Status.Success, manager.GetStringValue(ConfigSession.Username, ref user));
            Assert.Equal("alice", user);
            bool idle = false;
            Assert.Equal(Status.Success, manager.GetBoolValue(ConfigSession.EnableIdleTimer, ref idle));
            Assert.True(idle);
            // Typed reads check the schema type of the setting.
            uint number = 0;
            // Username holds a string, so a number read reports IncorrectType rather than
            // converting.
            Assert.Equal(Status.IncorrectType, manager.GetNumberValue(ConfigSession.Username, ref number));
            // Domain is in neither the default nor the update.
            Assert.Equal(Status.ValueNotFound, manager.GetStringValue(ConfigSession.Domain, ref user));
        }

        /// <summary>
        /// The first two inputs fail XML parsing. The last two parse, but fail the schema: one has
        /// a non-numeric Port, the other an unknown element.
        /// </summary>
        [Theory]
        [InlineData("", ConfigurationException.ReasonEnum.XmlNotWellFormed)]
        [InlineData("<Config xmlns='Portica.xsd'><System>", ConfigurationException.ReasonEnum.XmlNotWellFormed)]
        [InlineData("<Config xmlns='Portica.xsd'><System><CgpConfig><Port>many</Port></CgpConfig></System></Config>", ConfigurationException.ReasonEnum.SchemaValidationFailed)]
        [InlineData("<Config xmlns='Portica.xsd'><System><NoSuchSetting>1</NoSuchSetting></System></Config>", ConfigurationException.ReasonEnum.SchemaValidationFailed)]
        public void RejectsABadUpdateAndKeepsTheConfiguration(string update, ConfigurationException.ReasonEnum reason)
        {
            ConfigurationManager manager = Loaded();

            ConfigurationException e = Assert.Throws<ConfigurationException>(() => manager.Update(update));

            Assert.Equal(reason, e.Reason);
            // The port is still the default, so the failed update left nothing half-merged.
            Assert.Equal(2598u, Number(manager, ConfigSystem.CgpPortNumber));
        }

        [Fact]
        public void DropsExtensionContentOfAnUpdate()
        {
            ConfigurationManager manager = Loaded();

            manager.Update("<Config xmlns='" + Ns + "'><Extension><Later><Setting>1</Setting></Later></Extension>"
                + "<System><CgpConfig><Timeout>60</Timeout></CgpConfig></System></Config>");

            Assert.Equal(60u, Number(manager, ConfigSystem.CgpTimeout));
            // The merged document has no Extension element at all, yet the sibling System content
            // was applied.
            Assert.DoesNotContain("Extension", manager.GetCurrentConfiguration());
        }
    }
}
