#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)512)]
    [Guid("79649BB4-903E-421B-94C9-79848E79F6EE")]
    public interface INetFwServices : IEnumerable {
        
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object get_Type(NET_FW_SERVICE_TYPE_ type);
        
        [DispId(1)]
        int Count {
            get;
        }
        
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object _NewEnum {
            get;
        }
    }
}
