/*
 * Read-only COM interface describing one configured file type association through five string
 * properties.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// COM clients find this interface by this fixed GUID, so changing it breaks them.
    /// </summary>
    [Guid("77125C7E-0176-4a7f-871F-A218EFAF71DD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IConfiguredFta
    {
        string Extension
        {
            get;
        }

        string Description
        {
            get;
        }

        string Handler
        {
            get;
        }

        string MimeType
        {
            get;
        }

        string OpenArguments
        {
            get;
        }

    }
}
