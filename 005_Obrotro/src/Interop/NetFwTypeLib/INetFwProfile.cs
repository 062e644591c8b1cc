#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>Provides information about a profile on the reporting machine.</remarks>
    [ComImport]
    [TypeLibType((short)4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
    public interface INetFwProfile {
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>NET_FW_PROFILE_TYPE_ type value</returns>
        /// <remarks>HRESULT Type([out,retval] NET_FW_PROFILE_TYPE_* type)</remarks>
        NET_FW_PROFILE_TYPE_ Type {
            [DispId(1)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL FirewallEnabled</remarks>
        bool FirewallEnabled {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(2)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL ExceptionsNotAllowed</remarks>
        bool ExceptionsNotAllowed {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(3)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL NotificationsDisabled</remarks>
        bool NotificationsDisabled {
            [DispId(4)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(4)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 5
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL UnicastResponsesToMulticastBroadcastDisabled</remarks>
        bool UnicastResponsesToMulticastBroadcastDisabled {
            [DispId(5)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(5)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 6
        /// </summary>
        /// <returns>INetFwRemoteAdminSettings COM object value</returns>
        INetFwRemoteAdminSettings RemoteAdminSettings {
            [DispId(6)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 7
        /// </summary>
        /// <returns>INetFwIcmpSettings COM object value</returns>
        INetFwIcmpSettings IcmpSettings {
            [DispId(7)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 8
        /// </summary>
        /// <returns>INetFwOpenPorts COM object value</returns>
        INetFwOpenPorts GloballyOpenPorts {
            [DispId(8)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 9
        /// </summary>
        /// <returns>INetFwServices COM object value</returns>
        /// <remarks>HRESULT Services([out,retval] INetFwServices** services)</remarks>
        INetFwServices Services {
            [DispId(9)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 10
        /// </summary>
        /// <returns>INetFwAuthorizedApplications COM object value</returns>
        INetFwAuthorizedApplications AuthorizedApplications {
            [DispId(10)]
            get;
        }
    }
}
