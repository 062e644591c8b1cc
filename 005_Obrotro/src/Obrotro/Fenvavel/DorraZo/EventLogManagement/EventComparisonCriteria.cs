namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    #region using

    using System;

    #endregion

    /// <summary>
    /// The criteria used to compare two events.
    /// </summary>
    [Flags]
    public enum EventComparisonCriteria
    {
        /// <summary>
        /// No comparison.
        /// </summary>
        None = 0,
        /// <summary>
        /// Compare the event id.
        /// </summary>
        EventId = 1,
        /// <summary>
        /// Compare the event arguments.
        /// </summary>
        EventArgs = 2,
        /// <summary>
        /// Compare the event id and the event arguments.
        /// </summary>
        All = EventId | EventArgs,
        /// <summary>
        /// Compare the message text: the event id and the arguments as text.
        /// </summary>
        Message = 4
    }
}
