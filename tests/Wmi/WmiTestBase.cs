using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using WmiHost;
using Xunit;

namespace Tests.Wmi
{
    [CollectionDefinition("Wmi", DisableParallelization = true)]
    public class WmiCollection { }

    /// <summary>
    /// Queries the HDX WMI provider the way WMI does (through the WmiHost stand-in) and lays out
    /// what its sources would hold: channel device files and instrumentation sections under
    /// /dev/shm (read through the picawsapi/kernel32 stand-ins) and registry values. Everything is
    /// removed again afterwards. This machine's one session is the console session 1.
    /// </summary>
    [Collection("Wmi")]
    public abstract class WmiTestBase : IDisposable
    {
        protected const uint SessionId = 1;
        readonly List<string> files = new List<string>();
        readonly List<KeyValuePair<RegistryKey, string>> keys = new List<KeyValuePair<RegistryKey, string>>();

        protected static List<WmiInstance> Query(string wmiClass)
        {
            return Host.Query(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "Obrotro.HDX.WMI.Provider.dll"), wmiClass);
        }

        /// <summary>Opens the channel in the session; data is the driver's answer to a query.</summary>
        protected void Channel(string name, byte[] data = null)
        {
            Shm("ObrotroIcaChannel_" + SessionId + "_" + name, data ?? new byte[0]);
        }

        /// <summary>Writes the named section (Global\name) or device file.</summary>
        protected void Shm(string name, byte[] data)
        {
            string path = "/dev/shm/" + name;
            File.WriteAllBytes(path, data);
            files.Add(path);
        }

        /// <summary>Builds a section: a header {nEntries, nInUse, Mode} and the records.</summary>
        protected static byte[] Section(params Action<BinaryWriter>[] records)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write((uint)records.Length);
            w.Write((uint)records.Length);
            w.Write(0u);
            foreach (Action<BinaryWriter> r in records) r(w);
            return m.ToArray();
        }

        protected static byte[] Bytes(Action<BinaryWriter> write)
        {
            MemoryStream m = new MemoryStream();
            write(new BinaryWriter(m));
            return m.ToArray();
        }

        /// <summary>Sets values under a key that the test creates and deletes afterwards.</summary>
        protected void Values(RegistryKey hive, string key, params object[] nameValuePairs)
        {
            using (RegistryKey k = hive.CreateSubKey(key))
            {
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                    k.SetValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
            }
            keys.Add(new KeyValuePair<RegistryKey, string>(hive, key));
        }

        public virtual void Dispose()
        {
            foreach (string f in files) File.Delete(f);
            foreach (KeyValuePair<RegistryKey, string> k in keys) k.Key.DeleteSubKeyTree(k.Value, false);
        }
    }
}
