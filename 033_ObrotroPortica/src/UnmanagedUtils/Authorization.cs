using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Obrotro.Portica.UnmanagedUtils
{
    /// <summary>
    /// Account and SID look-ups (advapi32).
    /// </summary>
    static class Authorization
    {
        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountSid(string systemName, byte[] sid, StringBuilder name, ref uint nameLength,
            StringBuilder domain, ref uint domainLength, out int use);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref uint sidLength,
            StringBuilder domain, ref uint domainLength, out int use);

        /// <summary>
        /// The SID of this machine's account domain (S-1-5-21-...), or null.
        /// </summary>
        public static string GetLocalMachineSid()
        {
            byte[] sid = new byte[SecurityIdentifier.MaxBinaryLength];
            uint sidLength = (uint)sid.Length;
            StringBuilder domain = new StringBuilder(256);
            uint domainLength = (uint)domain.Capacity;
            int use;
            if (!LookupAccountName(null, Environment.MachineName, sid, ref sidLength, domain, ref domainLength, out use))
            {
                return null;
            }
            SecurityIdentifier machine = new SecurityIdentifier(sid, 0);
            return (machine.AccountDomainSid ?? machine).Value;
        }

        /// <summary>
        /// The account and domain names of a SID string; false when it cannot be resolved.
        /// </summary>
        public static bool GetAccountNameFromSid(string sid, ref string user, ref string domain)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            byte[] binary = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(binary, 0);
            StringBuilder name = new StringBuilder(256);
            StringBuilder domainName = new StringBuilder(256);
            uint nameLength = (uint)name.Capacity;
            uint domainLength = (uint)domainName.Capacity;
            int use;
            if (!LookupAccountSid(null, binary, name, ref nameLength, domainName, ref domainLength, out use))
            {
                return false;
            }
            user = name.ToString();
            domain = domainName.ToString();
            return true;
        }
    }
}
