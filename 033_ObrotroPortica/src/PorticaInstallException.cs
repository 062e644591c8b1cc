using System;

namespace Obrotro.Portica
{
    /// <summary>
    /// A step of installing the service that failed.
    /// </summary>
    public class PorticaInstallException : Exception
    {
        public PorticaInstallException(string message) : base(message)
        {
        }

        public PorticaInstallException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
