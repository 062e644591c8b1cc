namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>
    /// Provides a wrapper interface for ontrace.
    /// </summary>
    public interface ISemsExternalTrace
    {
        /// <summary>TraceMsg writes a string to the trace.</summary>
        /// <param name="msg">The string to write to the trace.</param>
        void TraceMsg(string msg);

        /// <summary>TraceMsg represents a formattable string to the trace.</summary>
        /// <param name="msg">The string to write to the trace, containing optional format specifier replacements.</param>
        /// <param name="args">An array of string representations to be inserted into the msg string.</param>
        void TraceMsg(string msg, params object[] args);
    }
}
