#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ComImport]
    [Guid("A6207B2E-7CDD-426A-951E-5E1CBC5AFEAD")]
    [TypeLibType((short)4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    public interface INetFwIcmpSettings {
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL AllowOutboundDestinationUnreachable</remarks>
        bool AllowOutboundDestinationUnreachable {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(1)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL AllowRedirect</remarks>
        bool AllowRedirect {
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
        /// <remarks>VARIANT_BOOL AllowInboundEchoRequest</remarks>
        bool AllowInboundEchoRequest {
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
        /// <remarks>VARIANT_BOOL AllowOutboundTimeExceeded</remarks>
        bool AllowOutboundTimeExceeded {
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
        /// <remarks>VARIANT_BOOL AllowOutboundParameterProblem</remarks>
        bool AllowOutboundParameterProblem {
            [DispId(5)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(5)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 6
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL AllowOutboundSourceQuench</remarks>
        bool AllowOutboundSourceQuench {
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(6)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 7
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL AllowInboundRouterRequest</remarks>
        bool AllowInboundRouterRequest {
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
        /// <remarks>VARIANT_BOOL AllowInboundTimestampRequest</remarks>
        bool AllowInboundTimestampRequest {
            [DispId(8)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(8)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 9
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL AllowInboundMaskRequest</remarks>
        bool AllowInboundMaskRequest {
            [DispId(9)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(9)]
            set;
        }
        
        /// <summary>
        /// Dispatch identifier is 10
        /// </summary>
        /// <returns>Bool value</returns>
        /// <remarks>VARIANT_BOOL AllowOutboundPacketTooBig</remarks>
        bool AllowOutboundPacketTooBig {
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [DispId(10)]
            set;
        }
    }
}
