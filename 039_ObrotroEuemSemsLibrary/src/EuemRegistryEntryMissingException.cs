namespace Obrotro.Euem.Sems.Library
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Indicates an exception to a mandatory registry policy being missing.
    /// </summary>
    [Serializable]
    internal class EuemRegistryEntryMissingException : Exception
    {
        /// <summary>
        /// Name of the missing registry entry.
        /// </summary>
        public readonly String EntryName;

        /// <summary>
        /// Creates a new instance of the <see cref="EuemRegistryEntryMissingException"/> class.
        /// </summary>
        /// <param name="entryName">Name of the missing registry entry</param>
        public EuemRegistryEntryMissingException(String entryName) : base(String.Format(CultureInfo.InvariantCulture, "Missing registry entry {0}.", entryName))
        {
            this.EntryName = entryName;
        }
    }
}
