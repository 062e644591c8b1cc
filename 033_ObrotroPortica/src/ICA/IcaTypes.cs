/*
 * Defines the ICA enums for broken-connection behaviour and class, callback modes, channel
 * classes, drive device flags, connection kinds, display step-down reasons, terminate reasons and
 * channel commands, plus the ICA_BROKEN_CONNECTION record.
 */
using System;

namespace Obrotro.Portica.ICA
{
    enum BROKENBEHAVIOURCLASS
    {
        DISCONNECT = 0,
        RESET = 1,
        LOGOFF = 2,
    }

    enum BROKENCLASS
    {
        Unknown = 0,
        Unexpected = 1,
        Disconnect = 2,
        Terminate = 3,
    }

    enum CALLBACKCLASS
    {
        DISABLE = 0,
        ROVING = 1,
        FIXED = 2,
    }

    enum CHANNELCLASS
    {
        KEYBOARD = 0,
        MOUSE = 1,
        VIDEO = 2,
        BEEP = 3,
        COMMAND = 4,
        VIRTUAL = 5,
    }

    /// <summary>
    /// Bit flags meant to be combined; a read-only removable USB drive would be 0x01 | 0x40 | 0x80
    /// = 0xC1, and the uint base keeps 0x80 and any higher bit unsigned.
    /// </summary>
    [Flags]
    enum CdmDriveDeviceFlags : uint
    {
        CDM_REMOVEABLE = 0x01,
        CDM_FIXED = 0x02,
        CDM_REMOTE = 0x04,
        CDM_CDROM = 0x08,
        CDM_USB = 0x40,
        CDM_READONLY = 0x80,
    }

    enum ConnectionType
    {
        ICA_CONNECTION = 0,
        ICA_LISTENER = 1,
    }

    enum DisplayChangeReason
    {
        ICA_VIDEO_MODE_STEPDOWN_UNKNOWN = 0,
        ICA_VIDEO_MODE_STEPDOWN_CLIENT = 1,
        ICA_VIDEO_MODE_STEPDOWN_LICENSE = 2,
        ICA_VIDEO_MODE_STEPDOWN_LVBSIZE = 3,
        ICA_VIDEO_MODE_STEPDOWN_BETA = 4,
        ICA_VIDEO_MODE_STEPDOWN_RECONNECT = 5,
        ICA_VIDEO_MODE_STEPDOWN_MAX = 6,
    }

    enum EXTENDED_TERMINATE_REASONS
    {
        DISCONNECT = 0,
        LOGOFF = 1,
        ACK = 2,
        SHUTDOWN = 3,
        RESTART = 4,
        STANDBY = 5,
        HIBERNATE = 6,
    }

    /// <summary>
    /// Groups a channel command with the break reason, a stack class and a native stack pointer;
    /// the size of the IntPtr follows process bitness.
    /// </summary>
    struct ICA_BROKEN_CONNECTION
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public BROKENCLASS Reason;
        public STACKCLASS StackClass;
        public IntPtr pIcaStack;
    }

    /// <summary>
    /// The values are explicit and consecutive from 0 to 11, so inserting a command in the middle
    /// would renumber every command after it.
    /// </summary>
    enum ICA_CHANNEL_COMMAND
    {
        SWITCH_LOCAL = 0,
        BROKEN_CONNECTION = 1,
        REDRAW_RECTANGLE = 2,
        REDRAW_SCREEN = 3,
        STOP_SCREEN_UPDATES = 4,
        SOFT_KEYBOARD = 5,
        SHADOW_HOTKEY = 6,
        DISPLAY_IOCTL = 7,
        REDRAW_EXTENDED_RECTANGLE = 8,
        PING_CLIENT = 9,
        NEW_CLIENTINFO = 10,
        PING_CLIENT_TIMEOUT = 11,
    }
}
