/*
 * Exercises the DorraZo registry layer against real HKLM keys. It covers RegistryAccess reading a
 * policy key before a local key, with its cache modes and background watcher; IRegistryKey waits
 * that end on a change, an abort or a deletion; and RegistryDataManager turning registry values
 * into XML elements and waiting for changes. Each test creates its own uniquely named root through
 * TestKeys, which deletes it on dispose. Changes the watcher must notice are made after a short
 * sleep, either from the test thread or from a helper thread. Their results are polled with
 * Wait.Until rather than read once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Obrotro.Fenvavel.DorraZo;
using Xunit;

namespace Tests.DorraZo
{
    /// <summary>A fresh HKLM key of its own (local and policy root) for one test; deleted afterwards.</summary>
    internal sealed class TestKeys : IDisposable
    {
        /// <summary>
        /// A new GUID in its "N" form (32 hex digits, no hyphens) for each instance, so tests
        /// running together never share keys.
        /// </summary>
        public readonly string Root = @"Software\DorraZoTests\" + Guid.NewGuid().ToString("N");
        public string Local { get { return Root + @"\Local"; } }
        public string Policy { get { return Root + @"\Policy"; } }

        /// <summary>
        /// Unknown stands for "no kind given"; the value is then stored with whatever kind SetValue
        /// picks for its type.
        /// </summary>
        public void Set(string path, string name, object value, RegistryValueKind kind = RegistryValueKind.Unknown)
        {
            // Through the project's registry wrapper, which shares one handle per key: on Mono,
            // closing a second handle of a key breaks the first.
            using (IRegistryKey key = new Win32Registry().LocalMachine.CreateSubkey(path))
            {
                if (kind == RegistryValueKind.Unknown) key.SetValue(name, value); else key.SetValue(name, value, kind);
            }
        }

        public void Dispose()
        {
            // Deleted through Microsoft.Win32 with throwOnMissingSubKey set to false, so a test
            // that already removed part of the tree does not make disposal throw.
            Registry.LocalMachine.DeleteSubKeyTree(Root, false);
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Polls every 50 ms. The condition is checked before the clock, so a condition that
        /// already holds returns true at once, and false comes only after more than timeoutMs has
        /// passed.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    public class RegistryAccessTests
    {
        [Fact]
        public void ReadsPolicyFirstCachesAndSeesChangesOfTheKey()
        {
            using (var keys = new TestKeys())
            {
                // Sub\Port exists only under the local key; Name exists under both keys with
                // different values.
                keys.Set(keys.Local + @"\Sub", "Port", 80, RegistryValueKind.DWord);
                keys.Set(keys.Local, "Name", "local");
                keys.Set(keys.Policy, "Name", "policy");
                using (var access = new RegistryAccess(RegistryHive.LocalMachine))
                {
                    access.Initialise(keys.Local, keys.Policy);

                    // The policy value wins; a value only in the local key is read from there.
                    Assert.Equal("policy", access.ReadValue("Name", RegistryAccessCacheSetting.Automatic));
                    Assert.Equal(80, access.ReadValue(@"Sub\Port", RegistryAccessCacheSetting.Automatic));
                    // The first read-once read caches 80; later changes never reach that cache.
                    Assert.Equal(80, access.ReadValue(@"Sub\Port", RegistryAccessCacheSetting.ReadOnce));
                    // An AlwaysRead of a value found in neither key returns the given default.
                    Assert.Equal("dflt", access.ReadValue("Missing", RegistryAccessCacheSetting.AlwaysRead, "dflt"));

                    // A write goes to the local key and clears the automatic cache.
                    access.WriteValue(@"Sub\Port", 81, RegistryValueKind.DWord);
                    // The write is visible at once through the automatic cache, without waiting
                    // for the watcher.
                    Assert.Equal(81, access.ReadValue(@"Sub\Port", RegistryAccessCacheSetting.Automatic));

                    // A change made behind its back is seen through the key watcher (give its
                    // thread time to take its first look); the read-once cache keeps the first value.
                    Thread.Sleep(500);
                    // Written through a separate handle, so only the key watcher can tell
                    // RegistryAccess about the change.
                    keys.Set(keys.Local + @"\Sub", "Port", 82, RegistryValueKind.DWord);
                    // Polled, because the watcher notices the change asynchronously.
                    Assert.True(Wait.Until(() => 82.Equals(access.ReadValue(@"Sub\Port", RegistryAccessCacheSetting.Automatic))));
                    Assert.Equal(80, access.ReadValue(@"Sub\Port", RegistryAccessCacheSetting.ReadOnce));

                    // Removing the policy value lets the local one through.
                    using (IRegistryKey policy = new Win32Registry().LocalMachine.OpenSubkey(keys.Policy, true))
                        policy.DeleteValue("Name");
                    // With the policy value deleted, the automatic read falls back to the local
                    // value once the watcher sees the change.
                    Assert.True(Wait.Until(() => "local".Equals(access.ReadValue("Name", RegistryAccessCacheSetting.Automatic))));
                }
            }
        }

        [Fact]
        public void RootKeyCreatedLaterIsFoundAndWritesNeedIt()
        {
            using (var keys = new TestKeys())
            {
                // Only the root and the policy key are created; the local key does not exist yet,
                // so reads find nothing in it.
                keys.Set(keys.Root, "Marker", 1, RegistryValueKind.DWord);
                keys.Set(keys.Policy, "Marker", 1, RegistryValueKind.DWord);
                using (var access = new RegistryAccess(RegistryHive.LocalMachine))
                {
                    access.Initialise(keys.Local, keys.Policy);
                    // A missing value read without a default gives null; read with a default, it
                    // gives the default.
                    Assert.Null(access.ReadValue("Name", RegistryAccessCacheSetting.Automatic));
                    Assert.Equal("dflt", access.ReadValue("Other", RegistryAccessCacheSetting.Automatic, "dflt"));
                    // Writing needs the local key, which is missing, and the test expects
                    // ArgumentException.
                    Assert.Throws<ArgumentException>(() => access.WriteValue("Name", "x", RegistryValueKind.String));

                    Thread.Sleep(500);
                    keys.Set(keys.Local, "Name", "late");
                    keys.Set(keys.Local, "Other", "set");
                    // The local key appears later and is picked up by the watcher, which is why
                    // the read is polled.
                    Assert.True(Wait.Until(() => "late".Equals(access.ReadValue("Name", RegistryAccessCacheSetting.Automatic))));
                    // A default read while only an ancestor existed is not kept once the key is there.
                    Assert.Equal("set", access.ReadValue("Other", RegistryAccessCacheSetting.Automatic, "dflt"));
                }
            }
        }

        [Fact]
        public void KeyDeletedAndCreatedAgainIsReadAgain()
        {
            using (var keys = new TestKeys())
            {
                keys.Set(keys.Local, "Name", "one");
                using (var access = new RegistryAccess(RegistryHive.LocalMachine))
                {
                    access.Initialise(keys.Local, keys.Policy);
                    Assert.Equal("one", access.ReadValue("Name", RegistryAccessCacheSetting.Automatic));

                    // The whole local key is deleted while the same RegistryAccess stays
                    // initialised on its path.
                    new Win32Registry().LocalMachine.DeleteSubkeyTree(keys.Local);
                    // The longer pause separates the deletion from the re-creation under the same
                    // path; the value read afterwards must be the new one.
                    Thread.Sleep(1000);
                    keys.Set(keys.Local, "Name", "two");
                    Assert.True(Wait.Until(() => "two".Equals(access.ReadValue("Name", RegistryAccessCacheSetting.Automatic))));
                }
            }
        }
    }

    public class RegistryKeyWaitTests
    {
        [Fact]
        public void WaitEndsOnChangeOnAbortAndOnDeletion()
        {
            using (var keys = new TestKeys())
            using (var registry = new Win32Registry())
            {
                keys.Set(keys.Local, "A", "1");
                using (IRegistryKey key = registry.LocalMachine.OpenSubkey(keys.Local))
                {
                    // The change comes 300 ms later, so the wait below is already blocking when it
                    // happens; that wait is expected to return true.
                    var change = new Thread(() => { Thread.Sleep(300); keys.Set(keys.Local, "A", "2"); });
                    change.Start();
                    Assert.True(key.WaitForKeyValuesChange(true, RegistryNotifyFilters.ValueChange));
                    change.Join();

                    // An abort requested before any wait makes the next wait return false instead
                    // of blocking.
                    key.AbortWait();
                    Assert.False(key.WaitForKeyValuesChange(true, RegistryNotifyFilters.ValueChange));

                    // Deleting the key while a wait is pending ends that wait with
                    // RegKeyDeletedException.
                    var delete = new Thread(() => { Thread.Sleep(300); registry.LocalMachine.DeleteSubkeyTree(keys.Local); });
                    delete.Start();
                    Assert.Throws<RegKeyDeletedException>(() => key.WaitForKeyValuesChange(true, RegistryNotifyFilters.ValueChange));
                    delete.Join();
                }
            }
        }
    }

    public class RegistryDataManagerTests
    {
        /// <summary>
        /// Namespace given to the utility; the expected XML carries it as the default namespace of
        /// every element, with no prefix.
        /// </summary>
        private const string Ns = "urn:test";

        [Fact]
        public void RegistryValuesBecomeXmlElements()
        {
            using (var keys = new TestKeys())
            {
                keys.Set(keys.Local, "Host", "ddc1");
                keys.Set(keys.Local, "Port", 8080, RegistryValueKind.DWord);
                keys.Set(keys.Local, "Enabled", 1, RegistryValueKind.DWord);
                keys.Set(keys.Local, "Names", new[] { "a", "b" }, RegistryValueKind.MultiString);
                keys.Set(keys.Local, "Text", "not a number");

                // The manager is opened at the root, so the registry paths in the mappings below
                // start with Local.
                using (var manager = new RegistryDataManager(new Win32Registry().LocalMachine.OpenSubkey(keys.Root)))
                {
                    var doc = new XmlDocument();
                    var utility = new XmlElementUtility("t", Ns);
                    // Each mapping names a value path, an element path and a conversion. The DWORD
                    // 1 under Enabled becomes true, the multi-string becomes one value element per
                    // string, and all four elements land under one shared Settings element.
                    manager.PopulateXmlElementCollectionInDoc(new[]
                    {
                        new RegistryKeyXmlPathStruct(@"Local\Host", "Settings/Host", NodeType.IsString),
                        new RegistryKeyXmlPathStruct(@"Local\Port", "Settings/Port", NodeType.IsInteger),
                        new RegistryKeyXmlPathStruct(@"Local\Enabled", "Settings/Enabled", NodeType.IsBool),
                        new RegistryKeyXmlPathStruct(@"Local\Names", "Settings/Names", NodeType.IsMultiString),
                    }, doc, utility);

                    Assert.Equal("<Settings xmlns=\"urn:test\"><Host>ddc1</Host><Port>8080</Port><Enabled>true</Enabled>" +
                                 "<Names><value>a</value><value>b</value></Names></Settings>", doc.OuterXml);

                    // A value of the wrong kind, or a missing one, leaves the document unchanged.
                    manager.PopulateXmlElementInDoc(new RegistryKeyXmlPathStruct(@"Local\Text", "Settings/Text", NodeType.IsInteger), doc, utility);
                    manager.PopulateXmlElementInDoc(new RegistryKeyXmlPathStruct(@"Local\None", "Settings/None", NodeType.IsString), doc, utility);
                    // The indexer looks up a child by local name and namespace; null means no
                    // element was added.
                    Assert.Null(doc.DocumentElement["Text", Ns]);
                    Assert.Null(doc.DocumentElement["None", Ns]);
                }
            }
        }

        [Fact]
        public void WaitForRegistryChangeReturnsOnChangeAndOnDispose()
        {
            using (var keys = new TestKeys())
            {
                keys.Set(keys.Local, "A", "1");
                // Not in a using block, because disposing it from another thread is part of the
                // test.
                var manager = new RegistryDataManager(new Win32Registry().LocalMachine.OpenSubkey(keys.Root));
                var change = new Thread(() => { Thread.Sleep(300); keys.Set(keys.Local, "A", "2"); });
                change.Start();
                // Returns true when a value under Local changes while it waits.
                Assert.True(manager.WaitForRegistryChange("Local"));
                change.Join();
                // A subkey that does not exist gives false.
                Assert.False(manager.WaitForRegistryChange("Missing"));

                // Dispose from another thread ends the pending wait, which then returns false.
                var dispose = new Thread(() => { Thread.Sleep(300); manager.Dispose(); });
                dispose.Start();
                Assert.False(manager.WaitForRegistryChange("Local"));
                dispose.Join();
            }
        }
    }
}
