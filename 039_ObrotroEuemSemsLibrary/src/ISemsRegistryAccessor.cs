using System.Collections.Generic;
using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>SemsRegistryAccessor permits reading SEMS settings from the registry.</summary>
    /// <remarks>
    /// This class is used by managed code. It reads settings from the SEMS registry 
    /// (via the SemsSettings class) and
    /// converts them to .NET data types
    /// </remarks>
    public interface ISemsRegistryAccessor : IDisposable
    {
        string GetStringEntry(string keyName);

        /// <summary>
        /// The overloads taking a default value return it when the entry is absent.
        /// </summary>
        string GetStringEntry(string keyName, string defaultValue);

        uint GetDwordEntry(string keyName);

        uint GetDwordEntry(string keyName, uint defaultValue);

        ICollection<string> SubKeys { get; }

        /// <summary>
        /// Returns a nested accessor that must be disposed by the caller.
        /// </summary>
        ISemsRegistryAccessor OpenSubKey(string subkeyName);
    }
}
