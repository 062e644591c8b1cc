/*
 * Serializable exception for a named event whose state change failed, with the usual message,
 * inner-exception, parameterless and deserialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Euem.Sems.Library
{
    [Serializable()]
    public class NamedEventStateChangeFailedException : Exception
    {
        #region Constructors

        public NamedEventStateChangeFailedException(String message) : base(message)
        {
        }

        /// <summary>
        /// Ensures that Exception is properly deserialized.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected NamedEventStateChangeFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public NamedEventStateChangeFailedException()
        {
        }

        /// <summary>
        /// Keeps the underlying exception as the inner exception, so the original cause stays
        /// available to callers.
        /// </summary>
        public NamedEventStateChangeFailedException(String message, Exception exception)
            : base(message, exception)
        {
        }

        #endregion
    }
}
