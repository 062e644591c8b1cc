#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7")]
    [TypeLibType((short)4160)]
    public interface INetFwOpenPort {
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>String value</returns>
        /// <remarks>BSTR Name</remarks>
        string Name {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(1)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <returns>NET_FW_IP_VERSION_ type value</returns>
        NET_FW_IP_VERSION_ IpVersion {
            [DispId(2)]
            get;
            [DispId(2)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <returns>NET_FW_IP_PROTOCOL_ type value</returns>
        NET_FW_IP_PROTOCOL_ Protocol {
            [DispId(3)]
            get;
            [DispId(3)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <returns>int value</returns>
        /// <remarks>LONG Port</remarks>
        int Port {
            [DispId(4)]
            get;
            [DispId(4)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 5
        /// </summary>
        /// <returns>NET_FW_SCOPE_ type value</returns>
        NET_FW_SCOPE_ Scope {
            [DispId(5)]
            get;
            [DispId(5)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 6
        /// </summary>
        /// <returns>String value</returns>
        /// <remarks>BSTR RemoteAddresses</remarks>
        string RemoteAddresses {
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(6)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 7
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL Enabled</remarks>
        bool Enabled {
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(7)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 8
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL BuiltIn</remarks>
        bool BuiltIn {
            [DispId(8)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
        }
    }
}
