using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// Interface to provide App Launch Information.
    /// </summary>
    [ComVisible(true)]
    [Guid("172CB042-1F5B-4327-B429-91A452892CAE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IValidateAppReply
    {
        /// <summary>
        /// A flag to indicate the result of the ValidateApp execution.
        /// </summary>
        string ValidateAppResult
        {
            // Result is a string, not the ValidateResult enum.
            get;
        }

        /// <summary>
        /// Information of App Launch.
        /// </summary>
        AppLaunchInfo AppLaunchInfo
        {
            // Returns the concrete class, not IAppLaunchInfo, so COM clients depend on that
            // class's COM exposure.
            get;
        }
    }
}
