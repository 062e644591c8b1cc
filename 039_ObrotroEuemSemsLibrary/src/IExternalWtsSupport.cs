/*
 * Lists the kinds of session information a caller can ask for, with explicit numbers from 0 to 16.
 * The interface returns one of these items for a session.
 */
namespace Obrotro.Euem.Sems.Library
{
    public enum WtsQueryType
    {
        WTSInitialProgram = 0,
        WTSApplicationName = 1,
        WTSWorkingDirectory = 2,
        WTSOEMId = 3,
        WTSSessionId = 4,
        WTSUserName = 5,
        WTSWinStationName = 6,
        WTSDomainName = 7,
        WTSConnectState = 8,
        WTSClientBuildNumber = 9,
        WTSClientName = 10,
        WTSClientDirectory = 11,
        WTSClientProductId = 12,
        WTSClientHardwareId = 13,
        WTSClientAddress = 14,
        WTSClientDisplay = 15,
        WTSClientProtocolType = 16
    }
    
    /// <summary>WTS interface accesses Windows Terminal Service (WTS).</summary>
    public interface IExternalWtsSupport
    {
        /// <summary>
        /// Returns the chosen item as text for the given session number.
        /// </summary>
        string GetWtsSessionStringValue(uint sessionId, WtsQueryType queryItem);
    }
}
