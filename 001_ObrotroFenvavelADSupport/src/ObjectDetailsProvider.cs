/*
 * Resolves security identifiers to directory details by searching a global catalog, and resolves
 * account names to SIDs and user details. Both dictionary methods look up each key in turn through
 * FindBySid, and the result replaces that key's value. FindBySid picks the forest DomainInfo has
 * for the SID's domain, or the default forest. It then builds an objectCategory and objectSid
 * filter and loads only the requested attributes. The name-based overload translates the name to a
 * SID and then reuses the dictionary path with a one-entry dictionary.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Looks users and machines up by SID in the global catalog of the forest that DomainInfo
    /// knows for the SID's domain (see ADSupport.ConfigureObjectDetailsProvider). An entry that
    /// cannot be found gets details with PossibleLookupFailure set.
    /// </summary>
    internal static class ObjectDetailsProvider
    {
        internal static void GetUserDetails(IDictionary<SecurityIdentifier, UserDetails> userDetailsLookup)
        {
            // The keys are copied first because each iteration assigns to the dictionary, and
            // changing it while enumerating its live Keys collection throws. Every existing value
            // is replaced, whatever it held before.
            foreach (SecurityIdentifier sid in userDetailsLookup.Keys.ToList())
            {
                SearchResult result = FindBySid(sid, "person", "sAMAccountName", "displayName");
                // A missing object and a failed search both come back as null, so
                // PossibleLookupFailure does not tell them apart. Attributes absent on a found
                // object stay null.
                userDetailsLookup[sid] = result == null
                    ? new UserDetails { PossibleLookupFailure = true }
                    : new UserDetails { SamName = Property(result, "sAMAccountName"), DisplayName = Property(result, "displayName") };
            }
        }

        internal static void GetMachineDetails(IDictionary<SecurityIdentifier, MachineDetails> machineDetailsLookup)
        {
            foreach (SecurityIdentifier sid in machineDetailsLookup.Keys.ToList())
            {
                SearchResult result = FindBySid(sid, "computer", "sAMAccountName", "dNSHostName");
                machineDetailsLookup[sid] = result == null
                    ? new MachineDetails { PossibleLookupFailure = true }
                    : new MachineDetails { SamName = Property(result, "sAMAccountName"), DnsName = Property(result, "dNSHostName") };
            }
        }

        /// <summary>
        /// Finds a user by account name (DOMAIN\name or name).
        /// </summary>
        internal static bool GetUserDetails(string name, out SecurityIdentifier sid, out UserDetails userDetails)
        {
            sid = null;
            userDetails = null;
            try
            {
                // NTAccount.Translate throws when the name cannot be mapped to a SID. That
                // exception, or any other, makes the method return false with both outputs null.
                sid = (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception e)
            {
                Log.TraceMsg("ObjectDetailsProvider: account {0} not found: {1}", name, e.Message);
                return false;
            }

            var lookup = new Dictionary<SecurityIdentifier, UserDetails> { { sid, null } };
            GetUserDetails(lookup);
            userDetails = lookup[sid];
            // The dictionary overload always assigns a value, so userDetails is not null here, and
            // it is handed out even when the result is false.
            return !userDetails.PossibleLookupFailure;
        }

        private static SearchResult FindBySid(SecurityIdentifier sid, string objectCategory, params string[] properties)
        {
            try
            {
                DomainInfo domainInfo = DomainInfo.Get(sid);
                Forest forest = domainInfo != null ? domainInfo.Forest : DomainInfo.GetDefaultForest();
                using (GlobalCatalog globalCatalog = forest.FindGlobalCatalog())
                using (DirectorySearcher searcher = globalCatalog.GetDirectorySearcher())
                {
                    // Example: a computer category and SID S-1-5-18 give
                    // (&(objectCategory=computer)(objectSid=\01\01\00\00\00\00\00\05\12\00\00\00)).
                    searcher.Filter = "(&(objectCategory=" + objectCategory + ")(objectSid=" + SidFilterValue(sid) + "))";
                    // Clearing first means only the attributes listed by the caller are requested.
                    searcher.PropertiesToLoad.Clear();
                    searcher.PropertiesToLoad.AddRange(properties);
                    return searcher.FindOne();
                }
            }
            catch (Exception e)
            {
                // Any failure, from finding the forest or catalog to the search itself, is logged
                // and reported as no result.
                Log.TraceErr("ObjectDetailsProvider: lookup of {0} failed: {1}", sid, e);
                return null;
            }
        }

        /// <summary>
        /// The binary SID as an LDAP filter value: each byte as a backslash and two hex digits.
        /// </summary>
        private static string SidFilterValue(SecurityIdentifier sid)
        {
            byte[] bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            // Three characters per byte: a 12-byte SID gives a 36-character value, which matches
            // the initial capacity.
            StringBuilder value = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
                value.Append('\\').Append(b.ToString("x2"));
            return value.ToString();
        }

        private static string Property(SearchResult result, string name)
        {
            // Only the first value of a multi-valued attribute is used. A missing attribute, or
            // one with no values, gives null.
            return result.Properties.Contains(name) && result.Properties[name].Count > 0 ? result.Properties[name][0].ToString() : null;
        }
    }
}
