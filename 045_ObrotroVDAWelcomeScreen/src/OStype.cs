namespace Obrotro.VDA.WelcomeScreen
{
    /// <summary>
    /// Client OS type; each has its own opt-out value.
    /// </summary>
    enum OStype
    {
        Windows,
        Mac,
        NoneOftheAbove
    }
}
