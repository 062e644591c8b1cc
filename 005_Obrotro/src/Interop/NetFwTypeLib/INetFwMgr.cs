#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>
    ///INetFwMgr Provides the root object for accessing firewall settings programmatically.
    ///</remarks>
    [ComImport]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
    [TypeLibType((short)4160)]
    public interface INetFwMgr {
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <remarks>HRESULT RestoreDefaults()</remarks>
        [DispId(3)]
        void RestoreDefaults();
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <param name="imageFileName">String value</param>
        /// <param name="IpVersion">NET_FW_IP_VERSION_ type value</param>
        /// <param name="portNumber">int value</param>
        /// <param name="localAddress">String value</param>
        /// <param name="ipProtocol">NET_FW_IP_PROTOCOL_ type value</param>
        /// <param name="allowed">Variant out parameter</param>
        /// <param name="restricted">Variant out parameter</param>
        /// <remarks>HRESULT IsPortAllowed([in] BSTR imageFileName, [in] NET_FW_IP_VERSION_ ipVersion, [in] LONG portNumber, [in] BSTR localAddress, [in] NET_FW_IP_PROTOCOL_ ipProtocol, [out] VARIANT* allowed, [out] VARIANT* restricted)</remarks>
        [DispId(4)]
        void IsPortAllowed(
                    [MarshalAs(UnmanagedType.BStr)] string imageFileName, 
                    NET_FW_IP_VERSION_ IpVersion, 
                    int portNumber, 
                    [MarshalAs(UnmanagedType.BStr)] string localAddress, 
                    NET_FW_IP_PROTOCOL_ ipProtocol, 
                    out object allowed, 
                    out object restricted);
        
        /// <summary>
        /// Dispatch identifier is 5
        /// </summary>
        /// <param name="IpVersion">NET_FW_IP_VERSION_ type value</param>
        /// <param name="localAddress">String value</param>
        /// <param name="Type">uint value</param>
        /// <param name="allowed">Variant out parameter</param>
        /// <param name="restricted">Variant out parameter</param>
        /// <remarks>HRESULT IsIcmpTypeAllowed([in] NET_FW_IP_VERSION_ ipVersion, [in] BSTR localAddress, [in] BYTE type, [out] VARIANT* allowed, [out] VARIANT* restricted)</remarks>
        [DispId(5)]
        void IsIcmpTypeAllowed(
                    NET_FW_IP_VERSION_ IpVersion, 
                    [MarshalAs(UnmanagedType.BStr)] string localAddress, 
                    byte Type, 
                    out object allowed, 
                    out object restricted);
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <returns>NET_FW_PROFILE_TYPE_ type value</returns>
        /// <remarks>HRESULT CurrentProfileType([out,retval] NET_FW_PROFILE_TYPE_* profileType)</remarks>
        NET_FW_PROFILE_TYPE_ CurrentProfileType {
            [DispId(2)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>INetFwPolicy COM object value</returns>
        /// <remarks>HRESULT LocalPolicy([out,retval] INetFwPolicy** localPolicy)</remarks>
        INetFwPolicy LocalPolicy {
            [DispId(1)]
            get;
        }
    }
}
