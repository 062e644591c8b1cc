using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Interop.NetFwTypeLib
{
    /// <summary>
    /// A firewall rule (netfw.idl INetFwRule), the item type of <see cref="INetFwRules"/>.
    /// </summary>
    [ComImport]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    [TypeLibType(4160)]
    public interface INetFwRule
    {
        string Name { [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string Description { [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(2)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string ApplicationName { [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string serviceName { [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(4)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        int Protocol { [DispId(5)] get; [DispId(5)] set; }
        string LocalPorts { [DispId(6)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(6)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string RemotePorts { [DispId(7)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(7)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string LocalAddresses { [DispId(8)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(8)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string RemoteAddresses { [DispId(9)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(9)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        string IcmpTypesAndCodes { [DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(10)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        NET_FW_RULE_DIRECTION_ Direction { [DispId(11)] get; [DispId(11)] set; }
        object Interfaces { [DispId(12)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(12)] [param: MarshalAs(UnmanagedType.Struct)] set; }
        string InterfaceTypes { [DispId(13)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(13)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        bool Enabled { [DispId(14)] get; [DispId(14)] set; }
        string Grouping { [DispId(15)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(15)] [param: MarshalAs(UnmanagedType.BStr)] set; }
        int Profiles { [DispId(16)] get; [DispId(16)] set; }
        bool EdgeTraversal { [DispId(17)] get; [DispId(17)] set; }
        NET_FW_ACTION_ Action { [DispId(18)] get; [DispId(18)] set; }
    }
}
