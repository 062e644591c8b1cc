namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Details of different attributes for a user.
    /// </summary>
    public class UserDetails
    {
        /// <summary>
        /// SAM Account Name
        /// </summary>
        public string SamName { get; set; }

        /// <summary>
        /// Display Name
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// States if there was a possible lookup failure in the active directory when retrieving the details of the user.
        /// </summary>
        public bool PossibleLookupFailure { get; set; }
    }
}
