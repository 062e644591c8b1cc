namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// This interface is here to provide a single method in code that ships ONLY
    /// with the PortIca stack.
    /// </summary>
    interface IPorticaStackOnly
    {
        /// <summary>
        /// Sets the protocol configuration. The PortIcaStack is the ONLY caller of this method.
        /// </summary>
        /// <param name="configuration"></param>
        void SetConfiguration(string configuration);
    }
}
