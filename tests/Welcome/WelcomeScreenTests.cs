/*
 * Drives the welcome-screen Program through its entry point, its public helpers and, by
 * reflection, its private static methods. Outcomes are checked through registry values and
 * captured Trace output. WelcomeTestBase sets process-wide state for each test: the PICA_*
 * environment variables, Internet Explorer's Version value and a trace listener. Its Dispose puts
 * them back and deletes the welcome screen's policy and configuration keys. Because this state is
 * global to the process, every test class here is in the Welcome collection, which runs with
 * parallelization disabled.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Obrotro.VDA.WelcomeScreen;
using Xunit;

namespace Tests.Welcome
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other, since its
    /// tests change environment variables, registry values and the UI culture for the whole
    /// process.
    /// </summary>
    [CollectionDefinition("Welcome", DisableParallelization = true)]
    public class WelcomeCollection { }

    /// <summary>
    /// Sets the PICA session (input of the picaapi stand-in) and the welcome screen's registry values for
    /// one test, captures the program's trace lines, and puts everything back afterwards.
    /// </summary>
    [Collection("Welcome")]
    public abstract class WelcomeTestBase : IDisposable
    {
        protected const string IeKey = @"Software\Microsoft\Internet Explorer";
        protected const string PolicyKey = @"Software\Policies\Obrotro\WelcomeScreen";
        protected const string ConfigKey = @"Software\Obrotro\WelcomeScreen";

        readonly object ieVersion;
        /// <summary>
        /// The culture is captured at construction so Dispose can restore it after a test changes
        /// it.
        /// </summary>
        readonly CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
        readonly StringWriter traced = new StringWriter();
        readonly TextWriterTraceListener listener;

        protected WelcomeTestBase()
        {
            // The original IE version, possibly null, is saved so Dispose can put it back or
            // delete it.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(IeKey))
                ieVersion = k.GetValue("Version");
            listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);
            Session(true, "14.2.0.0", "1031");
        }

        protected static void Session(bool pica, string clientVersion, string inputLocale)
        {
            // Null removes the variable, so a non-PICA session has no PICA_SESSION at all rather
            // than an empty one.
            Environment.SetEnvironmentVariable("PICA_SESSION", pica ? "1" : null);
            Environment.SetEnvironmentVariable("PICA_CLIENT_VERSION", clientVersion);
            Environment.SetEnvironmentVariable("PICA_CLIENT_INPUTLOCALE", inputLocale);
        }

        /// <summary>Sets a registry value, or deletes it when value is null.</summary>
        protected static void Set(RegistryKey hive, string key, string name, object value)
        {
            using (RegistryKey k = hive.CreateSubKey(key))
            {
                // DeleteValue with false does nothing when the value is absent.
                if (value == null)
                    k.DeleteValue(name, false);
                else
                    k.SetValue(name, value);
            }
        }

        protected string Traced
        {
            // Flushing first makes lines still buffered in the listener show up in the text.
            get { listener.Flush(); return traced.ToString(); }
        }

        protected static object CallPrivate(string method)
        {
            // Finds a non-public static method by name and calls it with no arguments. The result
            // is the method's return value boxed, or null for a void method.
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Runs Main on a thread of its own, as in a process of its own: Mono keeps a mutex that a
        /// thread still owns until that thread ends.
        /// </summary>
        protected static void RunMain()
        {
            Thread t = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, null));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Join waits for Main to return, so Traced is complete when the test reads it.
            t.Join();
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            Thread.CurrentThread.CurrentUICulture = uiCulture;
            Session(false, null, null);
            Environment.SetEnvironmentVariable("VDI_HYPERVISOR", null);
            // Puts back the saved IE version, which deletes the value when there was none.
            Set(Registry.LocalMachine, IeKey, "Version", ieVersion);
            // The welcome screen keys are deleted outright rather than restored, with false so
            // that a missing key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(ConfigKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(ConfigKey, false);
        }
    }

    public class LaunchGateTests : WelcomeTestBase
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Main_GoesOnToTheIeCheckOnlyInAPicaSession(bool pica)
        {
            Session(pica, "14.2.0.0", "1031");
            // With no IE version the IE check fails and traces Very old version. The missing
            // Locale= line shows that Main goes no further.
            Set(Registry.LocalMachine, IeKey, "Version", null);

            RunMain();

            // The IE message appears exactly when the session is a PICA one, so outside PICA, Main
            // ends before the IE check.
            Assert.Equal(pica, Traced.Contains("Very old version"));
            Assert.DoesNotContain("Locale=", Traced);
        }

        [Fact]
        public void Main_SecondInstanceStopsAtOnce()
        {
            Set(Registry.LocalMachine, IeKey, "Version", null);
            bool createdNew;
            // The test holds the named mutex itself, so Main on its own thread cannot take it.
            // With no IE version set, a Main that went on would trace Very old version.
            using (Mutex first = new Mutex(true, "Obrotro.VDA.PortICA.Welcome", out createdNew))
            {
                RunMain();
                // The mutex is released on the thread that took it, before it is disposed.
                first.ReleaseMutex();
            }

            // createdNew shows that the test's own hold was the first, so the outcome is due to
            // it.
            Assert.True(createdNew);
            Assert.DoesNotContain("Very old version", Traced);
        }

        [Theory]
        [InlineData("6.0", false)]
        [InlineData("7.0", true)]
        public void IeVersionCheck_NeedsVersion7(string version, bool expected)
        {
            Set(Registry.LocalMachine, IeKey, "Version", version);

            // 6.0 is refused and 7.0 is accepted.
            Assert.Equal(expected, (bool)CallPrivate("IsIEVersionUptodate"));
        }

        [Fact]
        public void Main_OnAXenGuestShowsNothingUnderAdminLockout()
        {
            Environment.SetEnvironmentVariable("VDI_HYPERVISOR", "Xen");
            Set(Registry.LocalMachine, IeKey, "Version", "7.0");
            Set(Registry.LocalMachine, PolicyKey, "DisableSplashScreen", 1);
            Set(Registry.LocalMachine, ConfigKey, "URL", "http://localhost/welcome.htm");

            RunMain();

            // Main reaches the locale step and traces the session's 1031, but no URL= line follows
            // even though a URL is configured.
            Assert.Contains("Locale=1031", Traced);
            Assert.DoesNotContain("URL=", Traced);
        }
    }

    public class UrlTests : WelcomeTestBase
    {
        [Theory]
        [InlineData("http://localhost/policy.htm", "http://localhost/machine.htm", "de-DE", "http://localhost/policy.htm?lang=de")]
        [InlineData(null, "http://localhost/machine.htm?x=1", "zh-TW", "http://localhost/machine.htm?x=1&lang=zh-TW")]
        public void GetURL_PolicyFirstWithLangOfTheUiCulture(string policy, string machine, string culture, string expected)
        {
            // A null policy deletes that value, so the second case falls back to the machine URL.
            Set(Registry.LocalMachine, PolicyKey, "URL", policy);
            Set(Registry.LocalMachine, ConfigKey, "URL", machine);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);

            // The policy URL wins when it is set. de-DE adds lang=de after a new ?, while zh-TW
            // keeps its full name and is joined to the existing query with &.
            Assert.Equal(expected, Program.GetURL(OStype.Windows));
        }

        [Fact]
        public void GetURL_WithoutUrlThrows()
        {
            // Dispose of earlier tests deleted both URL keys, so there is no URL. Assert.Throws
            // checks for the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => Program.GetURL(OStype.Windows));
        }

        [Theory]
        [InlineData("1031", true)]
        [InlineData("0", false)]
        [InlineData(null, false)]
        public void GetLocale_ClientInputLocaleElseServerCulture(string inputLocale, bool fromClient)
        {
            Session(true, "14.2.0.0", inputLocale);

            // A usable client input locale such as 1031 is taken as is; 0 or a missing variable
            // falls back to the current UI culture's LCID.
            int expected = fromClient ? 1031 : CultureInfo.CurrentUICulture.LCID;
            Assert.Equal(expected, Program.GetLocale());
        }
    }

    public class OptOutTests : WelcomeTestBase
    {
        [Fact]
        public void OptOut_StoresClientVersionAndNextStartShowsNothing()
        {
            Set(Registry.LocalMachine, ConfigKey, "URL", "http://localhost/welcome.htm");

            // What Display does once the user has ticked the box and closed the form.
            DataStore ds = new DataStore();
            ds.Vers.OptOut = Program.GetCurrentClientVersion();
            ds.Update();

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ConfigKey))
                Assert.Equal("14.2.0.0", k.GetValue("WinOptOut"));

            CallPrivate("Display");
            Assert.Contains("14.2.0.0:14.2.0.0", Traced);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not a version")]
        public void GetCurrentClientVersion_FallsBackWithoutUsableClientVersion(string clientVersion)
        {
            Session(true, clientVersion, "1031");

            // Both a missing and an unparsable PICA_CLIENT_VERSION give the fallback version
            // 1.0.1.0.
            Assert.Equal(new Version(1, 0, 1, 0), Program.GetCurrentClientVersion());
        }
    }
}
