namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    #region using


    #endregion

    /// <summary>
    /// This is the argument to suppress the same as the last detected event.
    /// </summary>
    public enum SuppressEventArg
    {
        /// <summary>
        /// The none is the default case where you provide an actual argument.
        /// </summary>
        None,
        /// <summary>
        /// Use the same argument as the suppressed event.
        /// </summary>
        SameAsSuppressedEvent,
        /// <summary>
        /// Use only the first argument of the suppressed event.
        /// </summary>
        FirstArgument
    }
}
