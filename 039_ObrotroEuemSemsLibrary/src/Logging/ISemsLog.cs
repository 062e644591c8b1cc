namespace Obrotro.Euem.Sems.Library.Logging
{
    /// <summary>ISemsLog posts SEMS events, identified by <see cref="LogId"/>, to the event log.</summary>
    public interface ISemsLog
    {
        /// <summary>LogError posts an error event.</summary>
        /// <param name="errorCode">The event to post.</param>
        /// <param name="args">The string substitutions for the event.</param>
        void LogError(LogId errorCode, params object[] args);

        /// <summary>LogWarning posts a warning event.</summary>
        /// <param name="errorCode">The event to post.</param>
        /// <param name="args">The string substitutions for the event.</param>
        void LogWarning(LogId errorCode, params object[] args);

        /// <summary>LogInfo posts an informational event.</summary>
        /// <param name="errorCode">The event to post.</param>
        /// <param name="args">The string substitutions for the event.</param>
        void LogInfo(LogId errorCode, params object[] args);

        /// <summary>ClearSuppression clears any suppression of repeated events.</summary>
        void ClearSuppression();
    }
}
