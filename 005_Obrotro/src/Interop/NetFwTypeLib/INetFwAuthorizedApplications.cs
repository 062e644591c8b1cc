#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>Enumerates applications that the #INetFwProfile instance is aware of.</remarks>
    [ComImport]
    [Guid("644EFD52-CCF9-486C-97A2-39F352570B30")]
    [TypeLibType((short)4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public interface INetFwAuthorizedApplications : IEnumerable {
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <param name="app">INetFwAuthorizedApplication COM object parameter</param>
        /// <remarks>HRESULT Add([in] INetFwAuthorizedApplication* app)</remarks>
        [DispId(2)]
        void Add(INetFwAuthorizedApplication app);
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <param name="imageFileName">String value</param>
        /// <remarks>HRESULT Remove([in] BSTR imageFileName)</remarks>
        [DispId(3)]
        void Remove([MarshalAs(UnmanagedType.BStr)] string imageFileName);
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <param name="imageFileName">String value</param>
        /// <returns>INetFwAuthorizedApplication COM object value</returns>
        [DispId(4)]
        INetFwAuthorizedApplication Item([MarshalAs(UnmanagedType.BStr)] string imageFileName);
        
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
