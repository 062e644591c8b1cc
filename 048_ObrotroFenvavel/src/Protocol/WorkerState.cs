namespace Obrotro.Fenvavel.Protocol
{
    /// <summary>
    /// Allowed values for Worker state.
    /// </summary>
    public enum WorkerState
    {
        /// <summary>
        /// Implicit numbering starts at zero; adding members anywhere but the end changes existing
        /// values.
        /// </summary>
        Available,

        /// <summary>
        /// Value 1.
        /// </summary>
        Unavailable,

        /// <summary>
        /// Value 2.
        /// </summary>
        FullCapacity,

        /// <summary>
        /// The worker is awaiting licence retrieval.
        /// </summary>
        Pending
    }
}
