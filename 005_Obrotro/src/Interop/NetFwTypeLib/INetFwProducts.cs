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
    [Guid("39EB36E0-2097-40BD-8AF2-63A13B525362")]
    [TypeLibType((short)4160)]
    public interface INetFwProducts : IEnumerable {
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <param name="product">INetFwProduct COM object value</param>
        /// <returns>Variant value</returns>
        /// <remarks>HRESULT Register([in] INetFwProduct* product, [out,retval] VARIANT* context)</remarks>
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object Register(INetFwProduct product);
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <param name="index">index number value</param>
        /// <returns>INetFwProduct COM object value</returns>
        [DispId(3)]
        INetFwProduct Item(int index);
        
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
