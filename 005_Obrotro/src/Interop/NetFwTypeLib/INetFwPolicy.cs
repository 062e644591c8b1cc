#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>
    ///INetFwPolicy INetFwMgr::LocalPolicy
    ///</remarks>
    [ComImport]
    [Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType((short)4160)]
    public interface INetFwPolicy {
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE_ type value</param>
        /// <returns>INetFwProfile COM object value</returns>
        [DispId(2)]
        INetFwProfile GetProfileByType(NET_FW_PROFILE_TYPE_ profileType);
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>INetFwProfile COM object value</returns>
        INetFwProfile CurrentProfile {
            [DispId(1)]
            get;
        }
    }
}
