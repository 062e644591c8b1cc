/*
 * Declares a serializable exception type with the usual Exception constructors, each passing its
 * arguments straight to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Portica
{
    [Serializable]
    public class PorticaException : Exception
    {
        public PorticaException() { }
        public PorticaException(string message) : base(message) { }
        public PorticaException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Used during deserialization; the base constructor restores the stored exception state
        /// from info.
        /// </summary>
        protected PorticaException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        { }
    }
}
