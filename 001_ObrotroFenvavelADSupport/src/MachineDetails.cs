namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Details of different attributes for a machine.
    /// </summary>
    public class MachineDetails
    {
        /// <summary>
        /// SAM Account Name
        /// </summary>
        public string SamName { get; set; }

        /// <summary>
        /// DNS Name
        /// </summary>
        public string DnsName { get; set; }

        /// <summary>
        /// States if there was a possible lookup failure in the active directory when retrieving the details of the machine.
        /// </summary>
        public bool PossibleLookupFailure { get; set; }
    }
}
