namespace Obrotro.Fenvavel.Protocol
{
    /// <summary>
    /// Allowed values for Worker session state.
    /// </summary>
    /// <remarks>On Windows the enumerated values are aligned with ones used by WTS subsystem. Be careful when editing this enum.</remarks>
    public enum WorkerSessionState
    {
        /// <summary>
        /// Values map to the WTS session states in declaration order, starting at zero. Inserting
        /// or reordering members shifts every later value.
        /// </summary>
        PreparingNewSession,

        Connected,

        Active,

        Disconnected,

        Reconnecting,

        ConsoleLoggedIn,
        /// <summary>
        /// WTS idle state.
        /// </summary>
        Idle,

        /// <summary>
        /// Must stay last so the WTS-aligned values before it keep their numbers.
        /// </summary>
        Unknown           // Not an WTS state. Used to pass "NA" value, which just gets ignored by controller. 
    }
}
