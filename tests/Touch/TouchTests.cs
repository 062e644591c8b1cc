/*
 * Tests two parts of the file-explorer assembly that need no WPF. FileSystemExplorerService's
 * static listing methods run against a temporary tree holding visible and hidden entries.
 * MostUsedPrograms' private registry reading and ranking are reached by reflection. Each test
 * class makes a uniquely named temporary folder in its constructor and deletes it in Dispose. The
 * ranking test also writes ROT13-named binary values under the current user's registry and removes
 * that subtree afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using FileExplorer.Model;
using Microsoft.Win32;
using Xunit;

namespace Tests.Touch
{
    /// <summary>
    /// The parts of the touch desktop (040) that run without WPF: most of it needs PresentationCore,
    /// which Mono lacks, so only the file listing and the UserAssist decoding are tested here.
    /// </summary>
    public class FileSystemExplorerServiceTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own folder, because xUnit constructs the
        /// class once per test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "touch-fses-" + Guid.NewGuid().ToString("N"));

        public FileSystemExplorerServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "Folder"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "Folder", "b.txt"), "b");
            // A dot name is hidden on Mono, the attribute on Windows.
            string hidden = Path.Combine(dir, ".desktop.ini");
            File.WriteAllText(hidden, "h");
            File.SetAttributes(hidden, FileAttributes.Hidden);
            DirectoryInfo hiddenDir = Directory.CreateDirectory(Path.Combine(dir, ".hiddenfolder"));
            // The |= adds Hidden while keeping the Directory attribute, so the folder is hidden on
            // both platforms just as the file above is.
            hiddenDir.Attributes |= FileAttributes.Hidden;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ListsVisibleEntriesOnly_RecursiveOnRequest_MissingFolderEmpty()
        {
            // Only "Folder" is expected, so ".hiddenfolder" must be skipped, and likewise
            // ".desktop.ini" for files.
            Assert.Equal(new[] { "Folder" }, FileSystemExplorerService.GetChildDirectories(dir).Select(d => d.Name));
            Assert.Equal(new[] { "a.txt" }, FileSystemExplorerService.GetChildFiles(dir).Select(f => f.Name));
            // The recursive call also picks up b.txt inside Folder; the names are sorted because
            // enumeration order is not fixed.
            Assert.Equal(new[] { "a.txt", "b.txt" }, FileSystemExplorerService.GetChildFiles(dir, true).Select(f => f.Name).OrderBy(n => n));

            string missing = Path.Combine(dir, "missing");
            // A folder that does not exist yields empty results rather than an exception.
            Assert.Empty(FileSystemExplorerService.GetChildDirectories(missing));
            Assert.Empty(FileSystemExplorerService.GetChildFiles(missing, false));
        }
    }

    /// <summary>
    /// MostUsedPrograms.GetList builds DirInfo items (WPF); the decoding and ranking below it are
    /// private steps of the same class and are reached by reflection.
    /// </summary>
    public class MostUsedProgramsTests : IDisposable
    {
        const string Key = @"Software\Tests.Touch\UserAssist\Count";
        readonly string dir = Path.Combine(Path.GetTempPath(), "touch-ua-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Looked up by name because the class is not public; Assembly.GetType returns null if no
        /// type of that name exists.
        /// </summary>
        static readonly Type MostUsed = typeof(FileSystemExplorerService).Assembly.GetType("FileExplorer.Framework.MostUsedPrograms");

        public MostUsedProgramsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The false argument keeps Dispose from throwing when the test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Tests.Touch", false);
            Directory.Delete(dir, true);
        }

        static string Rot13(string s)
        {
            // Shifts ASCII letters by 13 and keeps their case, so applying it twice restores the
            // text: for 'N', (13 + 13) % 26 = 0 gives 'A'.
            return new string(s.Select(c =>
                char.IsLetter(c) && c < 128 ? (char)((char.ToLower(c) - 'a' + 13) % 26 + (char.IsUpper(c) ? 'A' : 'a')) : c).ToArray());
        }

        /// <summary>A 72-byte UserAssist record with the launch count at bytes 12-15.</summary>
        static byte[] Record(int count, int length = 72)
        {
            byte[] data = new byte[length];
            // The count goes in at offset 12 in the machine's byte order; the other bytes stay
            // zero.
            BitConverter.GetBytes(count).CopyTo(data, 12);
            return data;
        }

        static object Get(object o, string property)
        {
            return o.GetType().GetProperty(property).GetValue(o);
        }

        [Fact]
        public void UserAssistValuesDecodeAndRankByLaunchCount()
        {
            string editor = Path.Combine(dir, "editor.lnk");
            string mail = Path.Combine(dir, "mail.lnk");
            File.WriteAllText(editor, "");
            File.WriteAllText(mail, "");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue(Rot13(editor), Record(3), RegistryValueKind.Binary);
                k.SetValue(Rot13(mail), Record(0x01000002), RegistryValueKind.Binary);
                k.SetValue(Rot13(Path.Combine(dir, "never.lnk")), Record(0), RegistryValueKind.Binary);
                k.SetValue(Rot13(Path.Combine(dir, "short.lnk")), Record(5, 16), RegistryValueKind.Binary);
                k.SetValue(Rot13("UEME_CTLSESSION"), Record(9), RegistryValueKind.Binary);
            }

            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            // ReadRegistry takes the key path and reads the values under it; its result goes
            // straight into SortListHighToLow, whose items expose First as the path and Second as
            // an object with Path and Counter.
            object read = MostUsed.GetMethod("ReadRegistry", flags).Invoke(null, new object[] { Key });
            IList ranked = (IList)MostUsed.GetMethod("SortListHighToLow", flags).Invoke(null, new[] { read });

            // Unused, wrongly sized and unresolvable entries are dropped; the rest go highest count first.
            Assert.Equal(new[] { mail, editor }, ranked.Cast<object>().Select(p => (string)Get(p, "First")));
            Assert.Equal(new[] { mail, editor }, ranked.Cast<object>().Select(p => (string)Get(Get(p, "Second"), "Path")));
            // 0x01000002 ranks above 3, which shows that the whole 32-bit count is compared.
            Assert.Equal(new[] { 0x01000002, 3 }, ranked.Cast<object>().Select(p => (int)Get(Get(p, "Second"), "Counter")));
        }
    }
}
