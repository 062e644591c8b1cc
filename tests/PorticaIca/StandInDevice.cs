/*
 * Creates an empty device file and an empty request log under /dev/shm, parses the log into (code,
 * input) pairs on demand, and deletes both files on disposal. Each log record is a 4-byte code,
 * then a 4-byte input length, then that many input bytes, all read in the machine's byte order by
 * BitConverter.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Tests.PorticaIca
{
    /// <summary>
    /// A device \\.\Name of the kernel32 stand-in (the file /dev/shm/Name) that records the
    /// requests sent to it (in /dev/shm/Name.requests: code, input size, input).
    /// </summary>
    internal sealed class StandInDevice : IDisposable
    {
        private readonly string m_path;

        public StandInDevice(string name)
        {
            m_path = "/dev/shm/" + name;
            File.WriteAllBytes(m_path, new byte[0]);
            File.WriteAllBytes(m_path + ".requests", new byte[0]);
        }

        public List<KeyValuePair<uint, byte[]>> Requests()
        {
            List<KeyValuePair<uint, byte[]>> requests = new List<KeyValuePair<uint, byte[]>>();
            byte[] log = File.ReadAllBytes(m_path + ".requests");
            // The loop stops once fewer than 8 bytes remain, so a trailing partial header is
            // ignored. For example, a 13-byte log holding code, size 5 and five input bytes yields
            // one request and ends with at = 13.
            for (int at = 0; at + 8 <= log.Length;)
            {
                uint code = BitConverter.ToUInt32(log, at);
                int size = BitConverter.ToInt32(log, at + 4);
                byte[] input = new byte[size];
                Array.Copy(log, at + 8, input, 0, size);
                requests.Add(new KeyValuePair<uint, byte[]>(code, input));
                at += 8 + size;
            }
            return requests;
        }

        public List<uint> Codes()
        {
            return Requests().ConvertAll(r => r.Key);
        }

        public void Dispose()
        {
            File.Delete(m_path);
            File.Delete(m_path + ".requests");
        }
    }
}
