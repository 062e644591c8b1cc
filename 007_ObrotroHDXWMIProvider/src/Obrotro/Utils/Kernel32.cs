/*
 * Declares Win32 constants and one structure as typed C# values: file creation modes, file access
 * rights, share modes, message-format options, wait results, impersonation levels, and a
 * security-attributes layout. The enums hold only numbers, and nothing here calls into the system.
 */
using System;

namespace Obrotro.Utils
{
    namespace Kernel32
    {
        /// <summary>
        /// Creation dispositions run from 1 to 5 and exclude each other, so pick exactly one; they
        /// are not combined as flags.
        /// </summary>
        internal enum CREATE_MODE : uint
        {
            CREATE_NEW = 1,
            CREATE_ALWAYS = 2,
            OPEN_EXISTING = 3,
            OPEN_ALWAYS = 4,
            TRUNCATE_EXISTING = 5
        }

        /// <summary>
        /// Access rights are bit flags that combine with OR. READ_CONTROL and both STANDARD_RIGHTS
        /// names share 0x00020000, so ToString may print any one of them.
        /// </summary>
        internal enum FILE_ACCESS : uint
        {
            NONE = 0x00000000,
            READ_DATA = 0x00000001,
            WRITE_DATA = 0x00000002,
            APPEND_DATA = 0x00000004,
            READ_EA = 0x00000008,
            WRITE_EA = 0x00000010,
            WRITE_ATTRIBUTES = 0x00000100,
            EXECUTE = 0x00000020,
            READ_ATTRIBUTES = 0x00000080,
            READ_CONTROL = 0x00020000,
            STANDARD_RIGHTS_READ = 0x00020000,
            STANDARD_RIGHTS_WRITE = 0x00020000,
            SYNCHRONIZE = 0x00100000,
            /// <summary>
            /// Traced bit by bit: 0x2|0x100|0x10|0x4|0x20000|0x100000 gives 0x00120116;
            /// GENERIC_READ below likewise gives 0x00120089.
            /// </summary>
            GENERIC_WRITE = ((WRITE_DATA | WRITE_ATTRIBUTES | WRITE_EA | APPEND_DATA | STANDARD_RIGHTS_WRITE | SYNCHRONIZE)),
            GENERIC_READ = ((READ_DATA | READ_ATTRIBUTES | READ_EA | READ_CONTROL | SYNCHRONIZE))
        }

        internal enum FORMAT_MESSAGE : uint
        {
            ALLOCATE_BUFFER = 0x00000100,
            IGNORE_INSERTS = 0x00000200,
            FROM_STRING = 0x00000400,
            FROM_HMODULE = 0x00000800,
            FROM_SYSTEM = 0x00001000,
            ARGUMENT_ARRAY = 0x00002000,
            /// <summary>
            /// This is a mask over the low byte, not a flag to OR in with the others.
            /// </summary>
            MAX_WIDTH_MASK = 0x000000FF
        }

        internal enum FILE_FLAGS : uint
        {
            NONE = 0x00000000,
            OVERLAPPED = 0x40000000
        }

        internal enum WAIT_RETURN : uint
        {
            WAIT_OBJECT_0 = 0x00000000,
            WAIT_ABANDONED = 0x00000080,
            WAIT_IO_COMPLETION = 0x000000C0,
            WAIT_TIMEOUT = 0x00000102,
            /// <summary>
            /// All bits are set, so this reads as -1 if cast to int.
            /// </summary>
            WAIT_FAILED = 0xFFFFFFFF
        }

        internal enum SECURITY_IMPERSONATION_LEVEL : int
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3
        }

        internal enum SHARE_MODE : uint
        {
            NONE = 0x00000000,
            READ = 0x00000001,
            WRITE = 0x00000002,
            DELETE = 0x00000004,
            /// <summary>
            /// ALL equals READ|WRITE|DELETE (1|2|4 = 7).
            /// </summary>
            ALL = 0x00000007
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa379560(v=VS.85).aspx
        /// </summary>
        internal struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Under the Win32 layout, Length must hold the byte size of this struct.
            /// InheritHandle, as a bool, marshals by default as a 4-byte BOOL.
            /// </summary>
            public uint Length;
            public IntPtr SecurityDescriptor;
            public bool InheritHandle;
        }
    }
}
