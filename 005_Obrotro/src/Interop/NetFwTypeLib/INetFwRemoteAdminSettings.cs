#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ComImport]
    [TypeLibType((short)4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [Guid("D4BECDDF-6F73-4A83-B832-9C66874CD20E")]
    public interface INetFwRemoteAdminSettings {
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>NET_FW_IP_VERSION_ type value</returns>
        NET_FW_IP_VERSION_ IpVersion {
            [DispId(1)]
            get;
            [DispId(1)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <returns>NET_FW_SCOPE_ type value</returns>
        NET_FW_SCOPE_ Scope {
            [DispId(2)]
            get;
            [DispId(2)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <returns>String value</returns>
        /// <remarks>BSTR RemoteAddresses</remarks>
        string RemoteAddresses {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(3)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL Enabled</remarks>
        bool Enabled {
            [DispId(4)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(4)]
            set;
        }
    }
}
