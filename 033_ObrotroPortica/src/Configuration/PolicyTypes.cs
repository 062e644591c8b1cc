/*
 * Defines the enums for policy state, result status and policy value type, plus flag values for
 * registry access rights.
 */
using System;

namespace Obrotro.Portica.Configuration
{
    public enum PolicyState
    {
        enabled = 0,
        disabled = 1,
        notconfigured = 2,
        unknown = 3,
    }

    public enum Status
    {
        Success = 0,
        Error = 1,
        ValueNotFound = 2,
        InvalidType = 3,
        IncorrectType = 4,
        InvalidState = 5,
        InvalidValue = 6,
        InvalidXml = 7,
    }

    public enum ValueType
    {
        /// <summary>
        /// Negative, so it lies outside the 0 to 7 range used by the real value types.
        /// </summary>
        PVT_ERROR = -1,
        PVT_BOOLEAN = 0,
        PVT_NUMBER = 1,
        PVT_STRING = 2,
        PVT_MULTISTRING = 3,
        PVT_BINARY = 4,
        PVT_POLICY = 5,
        PVT_UINT64 = 6,
        PVT_ENUM = 7,
    }

    [Flags]
    enum RegistryAccess
    {
        QueryValue = 0x0001,
        SetValue = 0x0002,
        CreateSubKey = 0x0004,
        EnumerateSubKey = 0x0008,
        Notify = 0x0010,
        CreateLink = 0x0020,
        Wow64_32Key = 0x0200,
        Wow64_64Key = 0x0100,
        /// <summary>
        /// Equals Wow64_64Key | Wow64_32Key (0x0100 | 0x0200 = 0x0300), so it can serve as a mask
        /// that tests for either WOW64 view bit.
        /// </summary>
        Wow64Res = 0x0300,
    }
}
