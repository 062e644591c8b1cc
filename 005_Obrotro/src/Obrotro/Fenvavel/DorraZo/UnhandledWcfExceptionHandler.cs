using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Register as ExceptionHandler.AsynchronousThreadExceptionHandler so that unhandled WCF
    /// exceptions are logged instead of ending the process.
    /// </summary>
    public class UnhandledWcfExceptionHandler : ExceptionHandler
    {
        public override bool HandleException(System.Exception exception)
        {
            Log.TraceMsg("*** An unhandled exception in WCF has been caught ***: {0}", exception);
            // Returning true marks the exception as handled, so the service keeps running.
            return true; // If it returns false the client gets confused about receipt of a fault exception
        }
    }
}
