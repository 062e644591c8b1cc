#region using

using System;
using Obrotro.Diagnostics;
#endregion

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Specifies a collection of change notification filters.
    /// </summary>
    [Flags]
    public enum RegistryNotifyFilters
    {
        /// <summary>
        /// Notify the caller if a subkey is added or deleted.
        /// </summary>
        NameChange = 0x00000001,
        /// <summary>
        /// Notify the caller of changes to the attributes of the key, such as 
        /// the security descriptor information.
        /// </summary>
        AttributeChange = 0x00000002,
        /// <summary>
        /// Notify the caller of changes to a value of the key. This can 
        /// include adding or deleting a value, or changing an existing value.
        /// </summary>
        ValueChange = 0x00000004,
        /// <summary>
        /// Notify the caller of changes to the security descriptor of the key.
        /// </summary>
        SecurityChange = 0x00000008
    }
}
