/*
 * Exception type that carries a message and, optionally, the exception that caused it, adding
 * nothing to the base Exception.
 */
using System;

namespace Obrotro.Fenvavel.WorkstationAgent
{
   [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable",
      Justification = "This is not thrown externally")]
   [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors",
      Justification = "This exception is only used internally")]
   public class OperationFailedException : Exception
   {
      public OperationFailedException(string message) : base(message) { }

      /// <summary>
      /// Keeps the caught exception as InnerException, so its stack trace stays reachable after
      /// wrapping.
      /// </summary>
      public OperationFailedException(string message, Exception innerException) : base(message, innerException) { }
   }
}
