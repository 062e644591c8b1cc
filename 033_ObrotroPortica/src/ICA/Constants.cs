using System.ServiceProcess;

namespace Obrotro.Portica.ICA
{
    #region Enumerations

    enum SDCLASS
    {
        /// <summary>
        /// Values are implicit and run in declaration order from 0; inserting or reordering members
        /// renumbers every later class.
        /// </summary>
        SD_NONE             = 0,
        SD_CONSOLE          ,
        SD_NETWORK          ,
        SD_ASYNC            ,
        SD_OEM_TRANSPORT    ,
        SD_ISDN             ,
        SD_X25              ,
        SD_MODEM            ,
        SD_OEM_CONNECT      ,
        SD_FRAME            ,
        SD_RELIABLE         ,
        SD_ENCRYPT          ,
        SD_COMPRESS         ,
        SD_TELNET           ,
        SD_OEM_FILTER       ,
        SD_NASI             ,
        SD_TAPI             ,
        SD_RESERVED1        ,
        SD_RESERVED2        ,
        SD_RESERVED3        ,
        /// <summary>
        /// Serves as a count of classes, not a class itself; keep it last.
        /// </summary>
        SD_CLASS_MAXIMUM
    }

    /// <summary>
    /// How many bits per pixel are required
    /// </summary>
    enum SESSION_COLOR_DEPTH
    {
        /// <summary>
        /// Values equal bits per pixel, so a member can be cast directly to a numeric depth.
        /// </summary>
        COLOR_DEPTH_4_BIT = 4,
        COLOR_DEPTH_8_BIT = 8,
        COLOR_DEPTH_16_BIT = 16,
        COLOR_DEPTH_24_BIT = 24,
        COLOR_DEPTH_32_BIT = 32            // latent capability in ICA & caps only version 2.0, not currently supported by client

        // do not add values until we actually support them
    }

    /// <summary>
    /// Nature of the Shadowing
    /// </summary>
    enum SHADOWCLASS
    {
        /// <summary>
        /// Numeric values are fixed explicitly because they cross the native boundary.
        /// </summary>
        DISABLE                 = 0, //!< Shadowing disabled
        ENABLE_INPUT_NOTIFY     = 1, //!< Shadowing enabled, notify, input allowed
        ENABLE_INPUT_NO_NOTIFY  = 2, //!< Shadowing enabled, no notify, input allowed
        ENABLE_NO_INPUT_NOTIFY  = 3, //!< Shadowing enabled, notify, no input allowed
        ENABLE_NO_INPUT_NO_NOTIFY = 4  //!< Shadowing enabled, no notify, no input allowed
    }

    enum STACKCLASS
    {
        /// <summary>
        /// Passed to OpenStack as a native value; these numbers must match the native definitions.
        /// </summary>
        PRIMARY = 0,
        SHADOW = 1,
        PASSTHRU = 2
    }

    /// <summary>
    ///  Transport Driver Stack Modules
    /// </summary>
    enum STACKMODULECLASS
    {
        /// <summary>
        /// Implicit values 0 and 1; order matters.
        /// </summary>
        MODULE_PD, //!< WinStation Prodocol Driver
        MODULE_WD //!< WinStation Driver
    }
    #endregion Enumerations
}
