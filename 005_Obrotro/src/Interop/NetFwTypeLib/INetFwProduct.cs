#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>Provides information about a firewall product.</remarks>
    [ComImport]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("71881699-18F4-458B-B892-3FFCE5E07F75")]
    [TypeLibType((short)4160)]
    public interface INetFwProduct {
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>Variant value</returns>
        /// <remarks>VARIANT* RuleCategories</remarks>
        object RuleCategories {
            [DispId(1)]
            get;
            [DispId(1)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <returns>String value</returns>
        /// <remarks>BSTR DisplayName</remarks>
        string DisplayName {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(2)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <returns>String value</returns>
        /// <remarks>BSTR PathToSignedProductExe</remarks>
        string PathToSignedProductExe {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
