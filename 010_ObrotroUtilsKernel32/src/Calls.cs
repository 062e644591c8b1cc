namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Creation dispositions passed to native file-open calls.
    /// </summary>
    public enum CREATE_MODE : uint
    {
        CREATE_NEW = 0x01,
        CREATE_ALWAYS = 0x02,
        OPEN_EXISTING = 0x03,
        OPEN_ALWAYS = 0x04,
        TRUNCATE_EXISTING = 0x05,
    };

    public enum DEVICE_TYPE : uint
    {
        UNKNOWN = 0x00000022,
    };

    /// <summary>
    /// Requested access rights; READ_WRITE combines both flags.
    /// </summary>
    public enum ACCESS : uint
    {
        ANY = 0,
        READ = 0x01,
        WRITE = 0x02,
        READ_WRITE = READ | WRITE,
    };
}

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Open modes of a named pipe server (CreateNamedPipe dwOpenMode).
    /// </summary>
    [System.Flags]
    public enum OPEN_MODE : uint
    {
        PIPE_ACCESS_DUPLEX = 0x00000003,
        FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000,
        FILE_FLAG_OVERLAPPED = 0x40000000,
    };

    /// <summary>
    /// Pipe modes (CreateNamedPipe dwPipeMode); NONE is byte type, byte read mode, blocking.
    /// </summary>
    [System.Flags]
    public enum PIPE_MODE : uint
    {
        NONE = 0x00000000,
        PIPE_WAIT = 0x00000000,
        PIPE_READMODE_MESSAGE = 0x00000002,
        PIPE_TYPE_MESSAGE = 0x00000004,
    };

    /// <summary>
    /// File flags passed to CreateFile.
    /// </summary>
    [System.Flags]
    public enum FILE_FLAGS : uint
    {
        FILE_FLAG_OVERLAPPED = 0x40000000,
    };
}
