using System.CodeDom.Compiler;
using System.Collections;
using System.Runtime.InteropServices;

namespace Interop.NetFwTypeLib
{
    [ComImport]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    [TypeLibType(4160)]
    public interface INetFwRules : IEnumerable
    {
        [DispId(2)]
        void Add(INetFwRule rule);

        [DispId(3)]
        void Remove([MarshalAs(UnmanagedType.BStr)] string Name);

        [DispId(4)]
        INetFwRule Item([MarshalAs(UnmanagedType.BStr)] string Name);

        object _NewEnum
        {
            [DispId(-4)]
            [return: MarshalAs(UnmanagedType.IUnknown)]
            get;
        }

        int Count
        {
            [DispId(1)]
            get;
        }
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(4160)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [Guid("79FD57C8-908E-4A36-9888-D5B3F0A444CF")]
    public interface INetFwService
    {
        bool Customized
        {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
        }

        bool Enabled
        {
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(7)]
            set;
        }

        INetFwOpenPorts GloballyOpenPorts
        {
            [DispId(8)]
            get;
        }

        NET_FW_IP_VERSION_ IpVersion
        {
            [DispId(4)]
            get;
            [DispId(4)]
            set;
        }

        string Name
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        string RemoteAddresses
        {
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(6)]
            set;
        }

        NET_FW_SCOPE_ Scope
        {
            [DispId(5)]
            get;
            [DispId(5)]
            set;
        }

        NET_FW_SERVICE_TYPE_ Type
        {
            [DispId(2)]
            get;
        }
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(4160)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [Guid("8267BBE3-F890-491C-B7B6-2DB1EF0E5D2B")]
    public interface INetFwServiceRestriction
    {
        [DispId(1)]
        void RestrictService([MarshalAs(UnmanagedType.BStr)] string serviceName,
                             [MarshalAs(UnmanagedType.BStr)] string appName,
                             [MarshalAs(UnmanagedType.VariantBool)] bool RestrictService,
                             [MarshalAs(UnmanagedType.VariantBool)] bool serviceSidRestricted);

        [DispId(2)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool ServiceRestricted([MarshalAs(UnmanagedType.BStr)] string serviceName,
                               [MarshalAs(UnmanagedType.BStr)] string appName);

        INetFwRules Rules
        {
            [DispId(3)]
            get;
        }
    }

    [ComImport]
    [Guid("79649BB4-903E-421B-94C9-79848E79F6EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(4160)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public interface INetFwServices : IEnumerable
    {
        [DispId(2)]
        INetFwService Item(NET_FW_SERVICE_TYPE_ svcType);

        object _NewEnum
        {
            [DispId(-4)]
            [return: MarshalAs(UnmanagedType.IUnknown)]
            get;
        }

        int Count
        {
            [DispId(1)]
            get;
        }
    }

    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)0)]
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2,
    }

    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)0)]
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256,
    }

    [TypeLibType((short)0)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public enum NET_FW_IP_VERSION_
    {
        NET_FW_IP_VERSION_V4 = 0,
        NET_FW_IP_VERSION_V6 = 1,
        NET_FW_IP_VERSION_ANY = 2,
        NET_FW_IP_VERSION_MAX = 3,
    }

    [TypeLibType((short)0)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public enum NET_FW_MODIFY_STATE_
    {
        NET_FW_MODIFY_STATE_OK = 0,
        NET_FW_MODIFY_STATE_GP_OVERRIDE = 1,
        NET_FW_MODIFY_STATE_INBOUND_BLOCKED = 2,
    }

    [TypeLibType((short)0)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
        NET_FW_PROFILE2_ALL = 2147483647,
    }

    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)0)]
    public enum NET_FW_PROFILE_TYPE_
    {
        NET_FW_PROFILE_DOMAIN = 0,
        NET_FW_PROFILE_STANDARD = 1,
        NET_FW_PROFILE_CURRENT = 2,
        NET_FW_PROFILE_TYPE_MAX = 3,
    }

    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)0)]
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
        NET_FW_RULE_DIR_MAX = 3,
    }

    [TypeLibType((short)0)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public enum NET_FW_SCOPE_
    {
        NET_FW_SCOPE_ALL = 0,
        NET_FW_SCOPE_LOCAL_SUBNET = 1,
        NET_FW_SCOPE_CUSTOM = 2,
        NET_FW_SCOPE_MAX = 3,
    }

    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)0)]
    public enum NET_FW_SERVICE_TYPE_
    {
        NET_FW_SERVICE_FILE_AND_PRINT = 0,
        NET_FW_SERVICE_UPNP = 1,
        NET_FW_SERVICE_REMOTE_DESKTOP = 2,
        NET_FW_SERVICE_NONE = 3,
        NET_FW_SERVICE_TYPE_MAX = 4,
    }
}
