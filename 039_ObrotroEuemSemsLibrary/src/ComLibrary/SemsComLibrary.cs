using System;
using System.Runtime.InteropServices;

// The SEMS COM contract (type library SemsComLibrary.tlb) through which the ICA stack's native
// components reach the service: the SemsService coclass and the per-session metrics interfaces.
// Method names must equal the receiver method names, because the queuing proxy looks them up
// by name on the receiver class.
namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>Kind of reconnect reported by the client with RecordAutoreconnects.</summary>
    [ComVisible(true)]
    public enum EUEMVDReconnectType
    {
        EUEMVIEW_VD_SESSION_RECONNECT = 0
    }

    /// <summary>Calls from the service back into the client component of a session.</summary>
    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A11")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISemsPerformanceCallback
    {
        void SetIcaRoundtripPeriod(uint period);
        void SetUnresponsiveApplicationCheckPeriod(uint period);
        void SetIcaRoundtripMeasureWhenIdle(bool enabled);
    }

    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A12")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPerformanceMetrics
    {
        void NotifyIcaRoundtripMeasurement(int sessionId, int sequenceId);
        void RecordIcaRoundtripResult(int sessionId, int roundtripTimeInMs, int sequenceId, int[] elementValues);
        void RecordAutoreconnects(int sessionId, int reconnectCount, EUEMVDReconnectType reconnectType);
        void RecordUnresponsiveApplication(int sessionId, int cookie, string windowTitle, uint processId, int unresponsiveState);
        void UnregisterSessionCallback();
    }

    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A13")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISessionStatus
    {
        void RecordClientConnection(int sessionId, string winStationId, int euemVersion, string clientMachineName,
            string clientMachineAddress, int passthroughClientSessionId, int passthroughClientSessionIdTimestamp);
        void RecordClientDisconnection(int sessionId, string winStationId);
        void RecordSessionDisconnection(int sessionId);
        void RecordSessionTermination(int sessionId);
        void RecordWfShellProcess(int sessionId, uint processId);
    }

    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A14")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClientStartupMetrics
    {
        void RecordClientStartupTimes(int sessionId, int launchType, string launchTypeName, bool isSharedSession,
            string applicationName, int[] valuePairs);
    }

    /// <summary>Calls from the service back into the server startup component of a session.</summary>
    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A15")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISemsServerStartupCallback
    {
        void ProcessStarted(uint cookie, uint processId);
        void SetApplicationLaunchTimeLimit(uint timeLimit);
    }

    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A16")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServerStartupMetrics
    {
        void RecordStartupMetric(int metricId, uint metricValue);
        void RecordApplicationLaunchStart(uint processId, string appName, uint creationStartTimeInMs);
        void RegisterStartupCallback(ISemsServerStartupCallback callbackToRegister);
        void DeregisterStartupCallback(ISemsServerStartupCallback callbackToDeregister);
        void RecordProcessInputIdle(uint cookie, uint processId, uint inputIdleTime);
    }

    /// <summary>The service's entry interface: one metrics object of each kind per session.</summary>
    [ComVisible(true)]
    [Guid("5B0B8E46-2B6C-4C1F-9C1E-8F0C6B6F3A17")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISemsService
    {
        IPerformanceMetrics PerformanceMetrics(int sessionId, ISemsPerformanceCallback callback);
        IClientStartupMetrics ClientStartupMetrics(int sessionId);
        IServerStartupMetrics ServerStartupMetrics(int sessionId, string winstationName);
        ISessionStatus SessionStatus(int sessionId);
    }

    /// <summary>
    /// The coclass that clients activate; its CLSID is the one the service's class factory
    /// registers for its COM instance.
    /// </summary>
    [ComImport]
    [Guid("2F059C35-77F9-4FB0-868E-A184C7750CD3")]
    public class SemsService
    {
    }
}
