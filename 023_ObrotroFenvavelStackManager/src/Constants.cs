namespace Obrotro.Fenvavel.StackManager
{
    /// <summary>
    /// Shared by every contract attribute here so service and clients agree on the namespace.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The namespace of the data contracts and interface contracts in this assembly.
        /// </summary>
        internal const string PROTOCOL_NAMESPACE = "http://Obrotro.Fenvavel.StackManager";
    }
}
