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
