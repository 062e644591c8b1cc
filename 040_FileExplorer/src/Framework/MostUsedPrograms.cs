/*
 * Builds a most-used programs list from the per-user UserAssist launch counters in the registry.
 * ReadRegistry decodes each value name with ROT13 and reads the launch count out of the binary
 * value. It then resolves the name to an existing file, either directly or by expanding a leading
 * known-folder GUID through GuidToPath. GetList merges two counter keys, orders the entries by
 * count through SortListHighToLow, and keeps up to ten distinct programs as DirInfo items.
 * BinaryData carries each entry's data between these steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using FileExplorer.Model;
using FileExplorer.ViewModel;
using Microsoft.Win32;

using System.Runtime.InteropServices;


namespace FileExplorer.Framework
{
    /// <summary>
    /// Per-entry record. ReadRegistry sets Counter, Path and Exists, and Path stays null when no
    /// existing file was found.
    /// </summary>
    class BinaryData
    {
        private string key;
        private string name;
        private int index;
        private int counter;
        private int focuscounter;
        private int focustime;
        private string path;
        private bool exists;

        public string Key
        {
            get { return key; }
            set { key = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public int Index
        {
            get { return index; }
            set { index = value; }
        }
        public int Counter
        {
            get { return counter; }
            set { counter = value; }
        }
        public int FocusCounter
        {
            get { return focuscounter; }
            set { focuscounter = value; }
        }
        public int FocusTime
        {
            get { return focustime; }
            set { focustime = value; }
        }
        public string Path
        {
            get { return path; }
            set { path = value; }
        }
        public bool Exists
        {
            get { return exists; }
            set { exists = value; }
        }
    }

    class Decrypt
    {
        /// <summary>
        /// Letters A to M and a to m move forward 13 places, and N to Z and n to z move back 13, so
        /// 'a' becomes 'n' and 'N' becomes 'A'. Digits, braces and backslashes pass through
        /// unchanged, and applying it twice returns the input.
        /// </summary>
        public static string ROT13Decrypt(string input)
        {
            StringBuilder Sb = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                Sb.Append(CharDecrypt(c));
            }
            return Sb.ToString();
        }

        private static char CharDecrypt(char c)
        {
            char ch = c;
            if ((c >= 'a' && c <= 'm') || (c >= 'A' && c <= 'M'))
                ch += (char)13;
            else if ((c >= 'n' && c <= 'z') || (c >= 'N' && c <= 'Z'))
                ch -= (char)13;
            return ch;
        }
    }

    class MostUsedPrograms
    {
        public static IList<DirInfo> GetList()
        {
            // ReadRegistry returns List instances, so Add on countList works. A missing key yields
            // an empty list.
            IList<Pair<string, BinaryData>> countList = ReadRegistry(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}\Count");
            IList<Pair<string, BinaryData>> countList2 = ReadRegistry(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}\Count");

            IList<DirInfo> mostusedprograms = new List<DirInfo>();

            // Entries from the second key are appended to the first list so the sort below ranks
            // all of them together.
            foreach (Pair<string, BinaryData> invars in countList2) { countList.Add(invars); }

            // SortListHighToLow reorders countList in place and returns that same list.
            IList<Pair<string, BinaryData>> list = SortListHighToLow(countList);

            {
                // The loop below stops once this many distinct programs have been added.
                int maxPrograms = 10; // hack win7.1 taskbar number limit
                {

                    int itemcounter = 0;
                    {
                        List<string> programlist = new List<string>();

                        foreach (Pair<string, BinaryData> mostused in list)
                        {
                            // itemcounter counts only programs actually added, so duplicates and
                            // skipped entries don't use up the ten slots.
                            if (itemcounter >= maxPrograms)
                                break;

                            // Entries without a usable file keep a null Path, so they are
                            // skipped here.
                            if (mostused.Second.Path == null)
                                continue;
                            DirInfo x = new DirInfo(new System.IO.FileInfo(mostused.Second.Path));        // shortcut to File, compressed, makes it look prettier
                            // Names are compared lowercased, so entries whose display names differ
                            // only in case count as one. The higher-counted entry, seen first, is
                            // the one kept.
                            if (!programlist.Contains(x.DisplayName.ToLower()))
                            {
                                mostusedprograms.Add(x);
                                programlist.Add(x.DisplayName.ToLower());
                                itemcounter++;
                            }
                        }

                        return mostusedprograms;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts by Counter, highest first. Array.Sort orders the counters ascending and moves the
        /// original positions in keys along with them. Walking keys from the end then pulls each
        /// entry out of list by its position. Example: counters 5, 9, 2 give mostused 2, 5, 9 and
        /// keys 2, 0, 1, so the output is the entries at positions 1, 0, 2. Equal counters may come
        /// out in any order. The input list is cleared, refilled and returned, so callers keep the
        /// same instance.
        /// </summary>
        private static IList<Pair<string, BinaryData>> SortListHighToLow(IList<Pair<string, BinaryData>> list)
        {
            IList<Pair<string, BinaryData>> returnlist = new List<Pair<string, BinaryData>>();
            int[] mostused = new int[list.Count];       // sort the list, construct a sorted array:
            int[] keys = new int[list.Count];

            int keyindex; for (keyindex = 0; keyindex < keys.Length; keyindex++)
            {
                keys[keyindex] = keyindex;
            }

            int index = 0;
            foreach (Pair<string, BinaryData> invars in list)
            {
                mostused[index] = invars.Second.Counter;
                index++;
            }

            Array.Sort(mostused, keys);
            {
                int counterhack; for (counterhack = mostused.Length - 1; counterhack >= 0; counterhack--)       // go backwards down the array of sorted most-used values
                {
                    index = 0;
                    foreach (Pair<string, BinaryData> invars in list)
                    {
                        // The post-increment compares the entry's position before advancing. The
                        // whole list is rescanned for each key, so the time grows with the square
                        // of the count.
                        if (index++ == keys[counterhack])
                        {
                            returnlist.Add(invars);
                        }
                    }
                }

                list.Clear();
                foreach (Pair<string, BinaryData> invars in returnlist) { list.Add(invars); }
                returnlist.Clear();

                return list;
            }
        }

        /// <summary>
        /// Returns one pair per value name under the given HKEY_CURRENT_USER subkey: First holds
        /// the decoded name and Second its data. Binary values are skipped if they are not 72 bytes
        /// long, have a zero count, or can't be resolved to an existing file. Values of any other
        /// kind are kept with Counter zero and a null Path.
        /// </summary>
        private static List<Pair<string, BinaryData>> ReadRegistry(string uakey)
        {
            List<Pair<string, BinaryData>> uapairs = new List<Pair<string, BinaryData>>(); // return result

            // this is the root key of the windows user registry - HKEY_CURRENT_USER
            RegistryKey keyRoot = Registry.CurrentUser;

            if (keyRoot == null) { return uapairs; }
            RegistryKey uaKey = keyRoot.OpenSubKey(uakey);
            if (uaKey == null) { return uapairs; }
            string[] keynames = uaKey.GetValueNames();

            foreach (string currentKey in keynames)
            {
                Pair<string, BinaryData> textdata = new Pair<string, BinaryData>();
                textdata.First = Decrypt.ROT13Decrypt(currentKey);      // the shortcut path is encoded with ROT13 - simple.
                textdata.Second = new BinaryData();

                RegistryValueKind rvk = uaKey.GetValueKind(currentKey);
                if (rvk == RegistryValueKind.Binary)
                {
                    byte[] uabinary = (byte[])uaKey.GetValue(currentKey);
                    // Only 72-byte values are read, and the count offsets below depend on that
                    // layout.
                    if (uabinary.Length != 72) continue;                        // length of 72 usually

                    // Bytes 12 to 15 are combined little-endian into a 32-bit count. For example,
                    // bytes 05 01 00 00 give 5 + 1 × 256 = 261.
                    byte u09 = uabinary[12];
                    byte u10 = uabinary[13];
                    byte u11 = uabinary[14];
                    byte u12 = uabinary[15];

                    // convert the hex bytes to a 32 bit int - this is how many times its been launched. 
                    //currently offset +4bytes relative to the XP equivalent
                    int ucount = (int)u09 + (int)u10 * (int)Math.Pow(2, 8) + (int)u11 * (int)Math.Pow(2, 16) + (int)u12 * (int)Math.Pow(2, 24);

                    // Never-launched entries are dropped entirely rather than kept with a zero
                    // count.
                    if (ucount == 0) { continue; }

                    textdata.Second.Counter = ucount;
                    textdata.Second.Exists = false;



                    //this can be a lnk/exe
                    //or {GuidPath}Path
                    //lets if its an absoute path first..
                    if (File.Exists(textdata.First))
                    {
                        textdata.Second.Path = textdata.First;
                        textdata.Second.Exists = true;
                    }
                    else
                    {
                        //must be a guid:Path
                        //examine the front substring and 
                        //compute the registered folder path into a FileInfo

                        
                        string decodedName = textdata.First;
                        // Without a backslash there is no folder part to expand, so the entry is
                        // dropped.
                        if (!decodedName.Contains("\\"))
                            continue;

                        string[] components = decodedName.Split('\\');
                        string front = components[0];
                        // back keeps its leading backslash, so it can be appended straight to the
                        // resolved folder.
                        string back = decodedName.Substring(front.Length);

                        //front should be a knownfolder id
                        try
                        {
                            // A name that starts with a backslash leaves front empty. Indexing it
                            // then throws, and the catch below turns that into a skipped entry.
                            if (!(front.ToCharArray()[0] == '{'  && front.ToCharArray()[front.Length-1] == '}'))
                                  continue;
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("ReadRegistry, inner exception: " + ex.Message, AppComponents.MostUsedPrograms, Level.Error);
                            continue;
                        }

                        // The braces are stripped before parsing; the Guid constructor in
                        // GuidToPath accepts the bare form too.
                        front = front.Substring(1,front.Length-2);
                        string folder = GuidToPath(front);

                        //hack - most used; won't ever include files in the user pinned files folder.

                        if (folder.Length <= 0)
                            continue;

                        String programPath = folder + back;
                        // Path is set only when the expanded file exists. Exists stays false on
                        // this branch even then.
                        if(!File.Exists(programPath))
                            continue;

                        textdata.Second.Path = programPath;
                    }
                }
                // Non-binary values also reach this line, since they skip the whole block above.
                uapairs.Add(textdata);
            }
            return uapairs;
        }

        /// <summary>
        /// Generate the string version of a known folder path from its guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        internal static string GuidToPath(string guid)
        {
            // http://msdn.microsoft.com/en-us/library/windows/desktop/bb762188(v=vs.85).aspx
            Guid parsedguid = new Guid(guid);
            // Returns the folder path for a known-folder GUID string. It returns an empty string
            // when the lookup fails or the path contains "User Pinned". ReadRegistry and
            // LibraryHelper both test for empty to drop the entry. A string that isn't a valid
            // GUID makes the Guid constructor throw.
            IntPtr pszPath;
            // SHGetKnownFolderPath returns 0 (S_OK) on success and hands back a Unicode string
            // allocated with CoTaskMemAlloc.
            if (Win32.SHGetKnownFolderPath(parsedguid, 0, IntPtr.Zero, out pszPath) == 0)
            {
                string path = Marshal.PtrToStringUni(pszPath);
                // The string is copied into managed memory first, so the native buffer can be
                // freed before the check below.
                Marshal.FreeCoTaskMem(pszPath);

                //hack - the user pinned folder is excluded
                if (path.Contains("User Pinned"))
                    path = "";

                return path;
            }

            Marshal.FreeCoTaskMem(pszPath);
            return "";
        }
    }
}
