/*
 * Declares a COM-visible, IUnknown-derived interface with a fixed GUID, whose two methods let a
 * caller attach or detach an ISemsDataSink callback.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Euem.Sems.SemsComPluginTypes
{
    [Guid("A556A9EA-987B-4f1e-B88C-EA5700189B40")]
    [InterfaceType (System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible (true)]
    public interface ISemsComPlugin
    {
        void RegisterForSemsData(ISemsDataSink dataSourceCallback);
        void UnregisterForSemsData(ISemsDataSink dataSourceCallback);
    }
}
