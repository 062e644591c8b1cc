using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// Provides the list of RSApps.
    /// </summary>
    [ComVisible(true)]
    [Guid("9E9E4A1B-DFB2-480a-891B-31B82ACB8A18")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRSAppList
    {
        /// <summary>
        /// Number of apps.
        /// </summary>
        int Count
        {
            // Reported on its own; nothing here ties it to Apps.Count.
            get;
        }

        /// <summary>
        /// The list of apps.
        /// </summary>
        IList Apps
        {
            // Non-generic IList for COM marshalling; the element type is not fixed here.
            get;
        }
    }
}
