#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType((short)4160)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
    public interface INetFwAuthorizedApplication {
        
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
        /// <returns>String value</returns>
        /// <remarks>BSTR ProcessImageFileName</remarks>
        string ProcessImageFileName {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(2)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <returns>NET_FW_IP_VERSION_ type value</returns>
        NET_FW_IP_VERSION_ IpVersion {
            [DispId(3)]
            get;
            [DispId(3)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <returns>NET_FW_SCOPE_ type value</returns>
        NET_FW_SCOPE_ Scope {
            [DispId(4)]
            get;
            [DispId(4)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 5
        /// </summary>
        /// <returns>String value</returns>
        /// <remarks>BSTR RemoteAddresses</remarks>
        string RemoteAddresses {
            [DispId(5)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(5)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 6
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL Enabled</remarks>
        bool Enabled {
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(6)]
            set;
        }
    }
}
