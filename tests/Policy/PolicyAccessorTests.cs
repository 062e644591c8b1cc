/*
 * Tests the group-policy accessor classes against a registry private to the test process. Each
 * test writes values through PolicyWriter or directly, reads them back through an accessor, and
 * cleans up in a finally block. A setting resolves from the session's policy key, then the local
 * defaults key, then the built-in default. Cached accessors see new values only after
 * RereadSettings or a change to an Events key, and they report those values as per-property events
 * plus one completion batch. All tests share fixed registry paths and session number 7301, so they
 * run in one collection and remove what they wrote.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;
using Xunit;

namespace Tests.Policy
{
    /// <summary>
    /// Gives the test process a registry of its own (Mono keeps HKLM under $MONO_REGISTRY_PATH), unless the
    /// run already chose one; it must happen before the first registry access.
    /// </summary>
    internal static class PolicyRegistry
    {
        /// <summary>
        /// Policy values sit per session beneath this root, as
        /// root\&lt;session&gt;\User\&lt;group&gt;, and the machine Events key sits directly
        /// beneath it.
        /// </summary>
        internal const string PolicyRoot = @"Software\Policies\Obrotro";
        /// <summary>
        /// Local defaults are kept per accessor group beneath this key, for example
        /// Defaults\MultimediaPolicies.
        /// </summary>
        internal const string DefaultsRoot = @"Software\Obrotro\GroupPolicy\Defaults";

        /// <summary>
        /// Runs once, before any member of this class is first used, which is what lets the
        /// variable be set before the registry location is chosen.
        /// </summary>
        static PolicyRegistry()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                // The folder name is fixed, so data left in it carries over to later runs in other
                // processes.
                string dir = Path.Combine(Path.GetTempPath(), "policy-tests-registry");
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
            }
        }

        /// <summary>
        /// The body is empty; calling it is what makes the static constructor run before a test's
        /// first registry access.
        /// </summary>
        internal static void Ensure() { }

        internal static RegistryKey Open(string path, bool writable = false)
        {
            // OpenSubKey returns null when the key is missing, which the cleanup checks below
            // assert on.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path, writable);
        }

        internal static void Write(string path, string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key or creates it together with any missing parents, so a
            // write needs no prior setup.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(path))
                key.SetValue(name, value, kind);
        }
    }

    /// <summary>
    /// Putting these tests in one named collection makes xunit run them one at a time, because they
    /// all touch the same registry keys.
    /// </summary>
    [Collection("Policy registry")]
    public class PolicyAccessorTests
    {
        // Session numbers of their own keep the per-session policy keys apart from other tests.
        private const int Sid = 7301;

        public PolicyAccessorTests()
        {
            PolicyRegistry.Ensure();
        }

        [Fact]
        public void SettingFallsBackFromPolicyToLocalDefaultToAttributeDefault()
        {
            // Cleaning first keeps values left by an earlier run from turning the first read into
            // a policy or local hit.
            PolicyWriter.CleanRegistry(typeof(GraphicsPoliciesAccessors), Sid);
            try
            {
                using (var graphics = new GraphicsPoliciesAccessors(LockSetting.No, CacheSetting.No))
                {
                    PolicyResult result;
                    // With nothing stored, 24 comes from the property's built-in default, and the
                    // result says Default.
                    Assert.Equal(24, graphics.FindSettingWithResult<int>("FramesPerSecond", out result));
                    Assert.Equal(PolicyResult.Default, result);

                    // Only the defaults key holds a value now, so the read returns 18 and reports
                    // Local.
                    PolicyWriter.SetSettingLocalDefault(graphics, "FramesPerSecond", 18);
                    Assert.Equal(18, graphics.FindSettingWithResult<int>("FramesPerSecond", out result));
                    Assert.Equal(PolicyResult.Local, result);

                    // The user-phase policy of the process's session wins over the local default.
                    PolicyWriter.SetSetting(graphics, "FramesPerSecond", 30);
                    Assert.Equal(30, graphics.FindSettingWithResult<int>("FramesPerSecond", out result));
                    Assert.Equal(PolicyResult.EnabledGpo, result);
                    // The typed property resolves to the same policy value that
                    // FindSettingWithResult returned.
                    Assert.Equal(30, graphics.FramesPerSecond);
                }
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(GraphicsPoliciesAccessors));
            }
        }

        [Fact]
        public void PolicyWriterWritesReadsBackAndCleansAwayOnlyEmptyKeys()
        {
            // A value of our own beside the Obrotro keys: cleaning must stop below it and never reach the hive's top.
            PolicyRegistry.Write(@"Software\Policies", "PolicyTestsKeep", 1, RegistryValueKind.DWord);
            try
            {
                // The enum is stored as its integer value, as the direct registry read below
                // checks.
                PolicyWriter.SetSetting(typeof(MultimediaPoliciesAccessors), Sid, "SoundQuality", EnumSoundQuality.Low);
                // The local default of false is what gets read back, because no policy value
                // overrides it.
                PolicyWriter.SetSettingLocalDefault(typeof(MultimediaPoliciesAccessors), "AllowMicrophoneRedir", false);
                using (var multimedia = new MultimediaPoliciesAccessors(Sid))
                {
                    Assert.Equal(EnumSoundQuality.Low, multimedia.SoundQuality);
                    Assert.False(multimedia.AllowMicrophoneRedir);
                }
                using (RegistryKey key = PolicyRegistry.Open(PolicyRegistry.PolicyRoot + @"\" + Sid + @"\User\MultimediaPolicies"))
                    Assert.Equal((int)EnumSoundQuality.Low, key.GetValue("SoundQuality"));

                // Cleaning removes the written values and then each key on the path that is left
                // empty.
                PolicyWriter.CleanRegistry(typeof(MultimediaPoliciesAccessors), Sid);

                using (var multimedia = new MultimediaPoliciesAccessors(Sid))
                {
                    // With the values gone, the built-in defaults High and true apply again.
                    Assert.Equal(EnumSoundQuality.High, multimedia.SoundQuality);
                    Assert.True(multimedia.AllowMicrophoneRedir);
                }
                // The session key and the group's defaults key are both gone, because nothing else
                // was in them.
                Assert.Null(PolicyRegistry.Open(PolicyRegistry.PolicyRoot + @"\" + Sid));
                Assert.Null(PolicyRegistry.Open(PolicyRegistry.DefaultsRoot + @"\MultimediaPolicies"));
                // The marker value survives, so cleaning stopped at Software\Policies.
                using (RegistryKey software = PolicyRegistry.Open(@"Software\Policies"))
                    Assert.Equal(1, software.GetValue("PolicyTestsKeep"));
            }
            finally
            {
                using (RegistryKey key = PolicyRegistry.Open(@"Software\Policies", true))
                    key.DeleteValue("PolicyTestsKeep", false);
            }
        }

        [Fact]
        public void RereadSettingsReportsEachChangedPropertyAndCompletesOnce()
        {
            // Preload reads every value into the cache when the accessor is built, which is why 24
            // is still returned after the writes below.
            PolicyWriter.CleanRegistry(typeof(GraphicsPoliciesAccessors));
            try
            {
                using (var graphics = new GraphicsPoliciesAccessors(LockSetting.No, CacheSetting.Preload))
                {
                    var changed = new List<string>();
                    var completed = new List<PropertyChangeCompletedEventArgs>();
                    graphics.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                    graphics.PropertyChangeCompleted += (s, e) => completed.Add(e);

                    Assert.Equal(24, graphics.FramesPerSecond);
                    PolicyWriter.SetSetting(graphics, "FramesPerSecond", 12);
                    PolicyWriter.SetSetting(graphics, "MaxDisplayMemory", 4096);
                    // Cached: the new values are seen only after the reread.
                    Assert.Equal(24, graphics.FramesPerSecond);

                    // The reread compares fresh values with the cache, raises PropertyChanged once
                    // for each differing property, and then raises one PropertyChangeCompleted
                    // that names them all.
                    graphics.RereadSettings();

                    // Sorting keeps the check independent of the order in which the changes are
                    // reported.
                    Assert.Equal(new[] { "FramesPerSecond", "MaxDisplayMemory" }, changed.OrderBy(n => n));
                    Assert.Single(completed);
                    Assert.Equal(new[] { "FramesPerSecond", "MaxDisplayMemory" }, completed[0].PropertiesChanged.OrderBy(n => n));
                    Assert.Equal(12, graphics.FramesPerSecond);
                    Assert.Equal(4096, graphics.MaxDisplayMemory);

                    // Nothing changed since: no further batch.
                    graphics.RereadSettings();
                    Assert.Single(completed);
                }
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(GraphicsPoliciesAccessors));
            }
        }

        [Fact]
        public void EventsKeyChangeMakesTheListenerRereadTheCache()
        {
            // The listener watches the machine Events key and the user one of the process's session.
            string userEvents = PolicyRegistry.PolicyRoot + @"\" + System.Diagnostics.Process.GetCurrentProcess().SessionId + @"\Events";
            // Both Stamp values exist before the accessor is built; later writes to the machine
            // one are the changes the listener reacts to.
            PolicyRegistry.Write(PolicyRegistry.PolicyRoot + @"\Events", "Stamp", 0, RegistryValueKind.DWord);
            PolicyRegistry.Write(userEvents, "Stamp", 0, RegistryValueKind.DWord);
            PolicyWriter.CleanRegistry(typeof(GraphicsPoliciesAccessors));
            try
            {
                using (var graphics = new GraphicsPoliciesAccessors(LockSetting.No, CacheSetting.Yes))
                using (var done = new ManualResetEventSlim())
                {
                    var batches = new List<string[]>();
                    // Handlers run in the order they were added, so this one records the batch and
                    // releases the wait before the throwing handler runs.
                    graphics.PropertyChangeCompleted += (s, e) => { batches.Add(e.PropertiesChanged.ToArray()); done.Set(); };
                    // A failing listener ends the update thread, which closes its exit event before Dispose.
                    graphics.PropertyChangeCompleted += (s, e) => { throw new InvalidOperationException("listener fails"); };
                    // 32768 is the built-in default, read into the cache before the policy value
                    // is written.
                    Assert.Equal(32768, graphics.MaxDisplayMemory);

                    PolicyWriter.SetSetting(graphics, "MaxDisplayMemory", 2048);
                    // Group policy stamps the Events key after it applied; stamp again until the listener has armed.
                    for (int stamp = 1; stamp <= 10 && !done.Wait(TimeSpan.FromSeconds(1)); stamp++)
                        PolicyRegistry.Write(PolicyRegistry.PolicyRoot + @"\Events", "Stamp", stamp, RegistryValueKind.DWord);

                    // The loop ends either when a batch arrives or after ten stamps, and only the
                    // first case passes here.
                    Assert.True(done.IsSet);
                    // Single also fails if more than one batch arrived, so the extra stamps must
                    // not produce additional batches.
                    Assert.Equal(new[] { "MaxDisplayMemory" }, batches.Single());
                    Assert.Equal(2048, graphics.MaxDisplayMemory);
                    // Gives the update thread time to run the throwing handler before the using
                    // block disposes the accessor.
                    Thread.Sleep(500);
                }
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(GraphicsPoliciesAccessors));
                // Removes the machine Events key and the process-session key tree written above;
                // false keeps a missing key from raising an error.
                using (RegistryKey key = PolicyRegistry.Open(PolicyRegistry.PolicyRoot, true))
                {
                    key.DeleteSubKeyTree("Events", false);
                    key.DeleteSubKeyTree(System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString(), false);
                }
            }
        }

        [Fact]
        public void EachPropertyShapeReadsItsStoredValue()
        {
            // One value for each storage shape: a string array, an enum, an integer, a boolean and
            // a string, spread over three accessor groups.
            PolicyWriter.SetSetting(typeof(PrintingPoliciesAccessors), Sid, "PrinterAssignments", new[] { "client1", "client2" });
            PolicyWriter.SetSetting(typeof(PrintingPoliciesAccessors), Sid, "AutoCreateClientPrinters", AutoCreateClientPrintersEnum.DefaultOnly);
            PolicyWriter.SetSetting(typeof(VCPoliciesAccessors), Sid, "LimitOverallBw", 640);
            PolicyWriter.SetSetting(typeof(VCPoliciesAccessors), Sid, "AllowUSBSupport", true);
            PolicyWriter.SetSetting(typeof(PicaSessionParametersAccessors), Sid, "ClientName", "thin-client-7");
            try
            {
                using (var printing = new PrintingPoliciesAccessors(Sid))
                using (var vc = new VCPoliciesAccessors(Sid))
                using (var session = new PicaSessionParametersAccessors(Sid))
                {
                    Assert.Equal(new[] { "client1", "client2" }, printing.PrinterAssignments);
                    Assert.Equal(AutoCreateClientPrintersEnum.DefaultOnly, printing.AutoCreateClientPrinters);
                    Assert.Equal(640, vc.LimitOverallBw);
                    Assert.True(vc.AllowUSBSupport);
                    Assert.Equal("thin-client-7", session.ClientName);
                }
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(PrintingPoliciesAccessors), Sid);
                PolicyWriter.CleanRegistry(typeof(VCPoliciesAccessors), Sid);
                PolicyWriter.CleanRegistry(typeof(PicaSessionParametersAccessors), Sid);
            }
        }

        [Fact]
        public void ValueOfTheWrongKindFallsBackToTheDefault()
        {
            string path = PolicyRegistry.PolicyRoot + @"\" + Sid + @"\User\VCPolicies";
            // The integer setting is written as the string "640" with a string registry kind.
            PolicyRegistry.Write(path, "LimitOverallBw", "640", RegistryValueKind.String);
            try
            {
                using (var vc = new VCPoliciesAccessors(Sid))
                {
                    PolicyResult result;
                    // A string where an integer is expected is not converted, so the read returns
                    // the default 0 and reports Default rather than a policy hit.
                    Assert.Equal(0, vc.FindSettingWithResult<int>("LimitOverallBw", out result));
                    Assert.Equal(PolicyResult.Default, result);
                }
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(VCPoliciesAccessors), Sid);
            }
        }

        [Fact]
        public void MaximizeAppAtLaunchHasItsOwnValueBesideShadowClass()
        {
            try
            {
                // Writing only MaximizeAppAtLaunch must leave ShadowClass at its default of 100,
                // which shows the two settings are read from separate values.
                PolicyWriter.SetSetting(typeof(PicaSessionParametersAccessors), Sid, "MaximizeAppAtLaunch", false);
                using (var session = new PicaSessionParametersAccessors(Sid))
                {
                    Assert.False(session.MaximizeAppAtLaunch);
                    Assert.Equal(100, session.ShadowClass);
                }
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(PicaSessionParametersAccessors), Sid);
            }
        }

        [Fact]
        public void EuemQueueLimitIsReadWhereTheInstallerWritesIt()
        {
            // SemsInstaller writes HKLM\Software\Obrotro\EUEM\SemsProcessingQueueLengthLimit; SEMS reads it
            // through EUEMSettingsAccessors.Settings.
            PolicyRegistry.Write(@"Software\Obrotro\EUEM", "SemsProcessingQueueLengthLimit", 250, RegistryValueKind.DWord);
            try
            {
                // Settings is shared and static across tests, so it is initialized only if no
                // earlier test has already done it.
                if (EUEMSettingsAccessors.Settings == null)
                    EUEMSettingsAccessors.Initialize(false);
                // The reread is needed because an earlier initialization may have cached the value
                // before this write.
                EUEMSettingsAccessors.Settings.RereadSettings();
                Assert.Equal(250, EUEMSettingsAccessors.Settings.SemsProcessingQueueLengthLimit);
            }
            finally
            {
                PolicyWriter.CleanRegistry(typeof(EUEMSettingsAccessors));
            }
        }
    }
}
