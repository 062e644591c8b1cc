#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>Enumerates port definitions that the #INetFwMgr instance is aware of.</remarks>
    [ComImport]
    [Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2")]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [TypeLibType((short)4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPorts : IEnumerable {
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <param name="Port">INetFwOpenPort COM object value</param>
        /// <remarks>HRESULT Add([in] INetFwOpenPort* port)</remarks>
        [DispId(2)]
        void Add(INetFwOpenPort Port);
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <param name="portNumber">int value</param>
        /// <param name="ipProtocol">NET_FW_IP_PROTOCOL_ type value</param>
        /// <remarks>HRESULT Remove([in] LONG portNumber, [in] NET_FW_IP_PROTOCOL_ ipProtocol)</remarks>
        [DispId(3)]
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <param name="portNumber">Int value</param>
        /// <param name="ipProtocol">NET_FW_IP_PROTOCOL_ type value</param>
        /// <returns>INetFwOpenPort COM object value</returns>
        [DispId(4)]
        INetFwOpenPort Item(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
        
        /// <summary>
        /// Dispatch identifier is -4
        /// </summary>
        /// <returns>Variant value</returns>
        object _NewEnum {
            [DispId(-4)]
            [return: MarshalAs(UnmanagedType.IUnknown)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>number of elements of IEnumerator</returns>
        int Count {
            [DispId(1)]
            get;
        }
    }
}
