namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Status codes returned by the security support provider functions.
    /// </summary>
    internal enum SECURITY_STATUS : uint
    {
        /// <summary>
        /// No credentials are available.
        /// </summary>
        SEC_E_NO_CREDENTIALS = 0x8009030E,
    }
}
