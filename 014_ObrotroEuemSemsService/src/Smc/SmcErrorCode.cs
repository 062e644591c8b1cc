namespace Obrotro.Euem.Sems.Service.Smc
{
    /// <summary>Result codes of the SMC API calls (Win32 error codes).</summary>
    public enum SmcErrorCode
    {
        ERROR_SUCCESS = 0
    }

    internal static class Constants
    {
        /// <summary>ICA quality-of-service level of a virtual channel.</summary>
        internal enum QosLevel
        {
            QosLevelReliable = 1
        }
    }
}
