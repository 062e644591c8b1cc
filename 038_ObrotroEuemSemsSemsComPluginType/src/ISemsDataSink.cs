using System;
using System.Runtime.InteropServices;

namespace Obrotro.Euem.Sems.SemsComPluginTypes
{
    /// <summary>
    /// Implemented by COM clients that register with ISemsComPlugin.RegisterForSemsData to receive
    /// the published SEMS data, keep-alive pings and the termination notice.
    /// </summary>
    [Guid("0E5C1B7A-6F2D-4B8E-A3C9-2D74E1F5B6A8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISemsDataSink
    {
        void SemsDataPublished(SemsPublishedDataType dataType,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_RECORD)] SemsPublishedDataParameter[] parameters);
        void SemsKeepAlive();
        void SemsTerminationNotification();
    }
}
