#region using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Reflection;

#endregion using

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Indicate the trace level of the log.
    /// </summary>
    public enum FunctionTraceLevel
    {
        /// <summary>
        /// Trace only error log.
        /// </summary>
        Error = 0,
        /// <summary>
        /// Trace error and summary log.
        /// </summary>
        Summary = 1,
        /// <summary>
        /// Trace error, summary and short description log.
        /// </summary>
        Short = 5,
        /// <summary>
        /// Trace all the logs.
        /// </summary>
        Full = 9
    };

    /// <summary>
    /// FunctionTrace class, used to generate the trace when
    /// function is entered and exited. The state transition of
    /// the function will appear in the middle.
    /// 
    /// Usage: 
    /// 
    /// public void SomeFunction()
    /// {
    ///     FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
    ///     //Code for the function.
    ///     trace.Exit();
    /// }
    /// 
    /// </summary>
    public class FunctionTrace
    {
        // DefaultEntryExitLevel is the default trace level for
        // Entry() and Exit() functions, we choose Short here.
        private const FunctionTraceLevel DefaultEntryExitLevel = FunctionTraceLevel.Short;

        // The current function to trace.
        private string m_function;

        // The level of the log your code would like to print.
        private FunctionTraceLevel m_level;
        
        // Avoid building string multiple times.
        private StringBuilder m_builder;

        /// <summary>
        /// Raw tracers write the bare formatted text with no function name or category.
        /// </summary>
        private bool m_bRaw = false;

        /// <summary>
        /// Each thread keeps its own pool of reusable tracers, so no locking is needed. The field
        /// is null on a thread until the first GetTracer call there.
        /// </summary>
        [ThreadStaticAttribute]
        private static List<FunctionTrace> m_tracers = null;

        // Maximum level to output the the console.
        private static FunctionTraceLevel m_MaxLevel = FunctionTraceLevel.Full;
        /// <summary>
        /// Shared across threads. When null, output goes only to System.Diagnostics.Trace.
        /// </summary>
        private static CDFTraceListener m_CdfTrace = null;

        private FunctionTrace()
            : this(false)
        {
        }

        private FunctionTrace(bool bRaw)
        {
            m_function = "";
            m_level = FunctionTraceLevel.Error;
            m_builder = new StringBuilder();
            m_bRaw = bRaw;
        }

        /// <summary>
        /// To initialize CDF trace listener. While CDF trace listener is constructed,
        /// it will write to CDF and ODS trace listeners at the same time. After
        /// the call, if the DefaultLevel of CDFTraceListener is not 0, CDF trace
        /// will be signaled to Steel.
        /// </summary>
        /// <param name="moduleType">Type of the calling module.</param>
        /// <param name="level">The maximum level of trace to write.</param>
        public static void InitCDF(Type moduleType, uint level)
        {
            // Replaces any earlier listener. Calls to the CDF listener bypass MaxLevel and use
            // only this level.
            m_CdfTrace = new CDFTraceListener(moduleType, level);
        }

        /// <summary>
        /// The max level to write to the console, based on the enum FunctionTraceLevel.
        /// </summary>
        public static FunctionTraceLevel MaxLevel
        {
            get
            {
                return m_MaxLevel;
            }
            set
            {
                // Values above Full are clamped to 9. Values 2 to 4 and 6 to 8 are allowed even
                // though they have no enum name.
                m_MaxLevel = (FunctionTraceLevel)(Math.Min((uint)value, (uint)FunctionTraceLevel.Full));
            }
        }

        /// <summary>
        /// Static function to construct an instance of FunctionTrace.
        /// Trace level 5.
        /// </summary>
        /// <param name="method">A method in the calling function.</param>
        /// <returns>A newly created instance.</returns>
        public static FunctionTrace Enter(MethodBase method)
        {
            FunctionTrace trace = GetTracer();
            // This is always Short, whatever DefaultEntryExitLevel is set to.
            trace.m_level = FunctionTraceLevel.Short;
            trace.TraceEntry(method, null);
            return trace;
        }

        /// <summary>
        /// Static function to construct an instance of FunctionTrace.
        /// </summary>
        /// <param name="method">A method in the calling function.</param>
        /// <param name="level">Trace level for the function.</param>
        /// <returns>A newly created instance.</returns>
        public static FunctionTrace Enter(MethodBase method, FunctionTraceLevel level)
        {
            FunctionTrace trace = GetTracer();
            trace.m_level = level;
            trace.TraceEntry(method, null);
            return trace;
        }

        /// <summary>
        /// Static function to construct an instance of FunctionTrace.
        /// </summary>
        /// <param name="method">A method in the calling function.</param>
        /// <param name="level">Trace level for the function.</param>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        /// <returns>A newly created instance.</returns>
        public static FunctionTrace Enter(
            MethodBase method, 
            FunctionTraceLevel level, 
            string format,
            params object[] args)
        {
            FunctionTrace trace = GetTracer();
            trace.m_level = level;
            trace.TraceEntry(method, format, args);
            return trace;
        }

        /// <summary>
        /// Static function to construct an instance of FunctionTrace.
        /// Trace level 0.
        /// </summary>
        /// <param name="method">A method in the calling function.</param>
        /// <returns>A newly created instance.</returns>
        public static FunctionTrace FsmEnter(MethodBase method)
        {
            // No entry is logged. The level is 0, so Log without a level always passes the
            // MaxLevel filter.
            FunctionTrace trace = GetTracer(true);
            trace.m_level = FunctionTraceLevel.Error;
            return trace;
        }

        /// <summary>
        /// Builds "Namespace.Type.Method". For example, level Short with format "Path{0}:" produces
        /// category "Entry5" and message "X.Y.CreateLog Path...".
        /// </summary>
        private void TraceEntry(MethodBase method, string format, params object[] args)
        {
            // Build the calling log.
            m_builder.Remove(0, m_builder.Length);
            // ReflectedType is null for a global module method, and this line would then throw.
            m_builder.Append(method.ReflectedType.FullName);
            // Constructor names start with '.', as in ".ctor", so no extra dot is added, giving
            // "Type.ctor".
            if (method.Name[0] != '.')
            {
                m_builder.Append('.');
            }
            m_builder.Append(method.Name);

            // Save the calling function for log.
            m_function = m_builder.ToString();

            // Build the entry log, trim the space in the front of the string.
            string level = ((uint)m_level).ToString("Entry#").Trim();

            // Do the real logging.
            if (format == null)
            {
                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(m_function, level);
                }
                // The CDF listener gets the entry regardless of MaxLevel; only the standard Trace
                // output is gated.
                if (m_level <= m_MaxLevel)
                {
                    Trace.WriteLine(m_function, level);
                }
            }
            else
            {
                m_builder.Remove(0, m_builder.Length);
                m_builder.Append(m_function);
                m_builder.Append(" ");
                // The format and args are used only here; a bad format throws out of Enter.
                m_builder.AppendFormat(format, args);

                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(m_builder.ToString(), level);
                }
                if (m_level <= m_MaxLevel)
                {
                    Trace.WriteLine(m_builder.ToString(), level);
                }
            }
        }

        /// <summary>
        /// Logs the exit statement. This function should be called explicitly
        /// before every return of the code.
        /// </summary>
        public void Exit()
        {
            // Build the exit log, trim the space in the front of the string.
            string level = ((uint)m_level).ToString("Exit#").Trim();

            if (m_CdfTrace != null)
            {
                m_CdfTrace.WriteLine(m_function, level);
            }
            if (m_level <= m_MaxLevel)
            {
                Trace.WriteLine(m_function, level);
            }

            // After this call the instance goes back to the thread's pool and must not be used
            // again. Calling Exit twice adds it to the pool twice.
            SaveTracer(this);
        }

        /// <summary>
        /// Logs the exit statement with details. This function should be called
        /// explicitly before every return of the code.
        /// </summary>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        public void Exit(string format, params object[] args)
        {
            // Build the exit log, trim the space in the front of the string.
            string level = ((uint)m_level).ToString("Exit#").Trim();
            // m_function is null once Exit has run; concatenating null gives an empty prefix
            // rather than an error.
            string message = m_function + " " + String.Format(format, args);

            if (m_CdfTrace != null)
            {
                m_CdfTrace.WriteLine(message, level);
            }
            if (m_level <= m_MaxLevel)
            {
                Trace.WriteLine(message, level);
            }

            SaveTracer(this);
        }

        /// <summary>
        /// Trace message when level met the global steel value.
        /// </summary>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        public void Log(string format, params object[] args)
        {
            if (!m_bRaw)
            {
                // Uses the level set at Enter, for example Short becomes "Trace5".
                string level = ((uint)m_level).ToString("Trace#").Trim();
                string message = m_function + " " + String.Format(format, args);

                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(message, level);
                }
                if (m_level <= m_MaxLevel)
                {
                    Trace.WriteLine(message, level);
                }
            }
            else
            {
                // Raw output has no category, so it reaches the CDF listener as level 5 and
                // standard Trace listeners with no category.
                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(String.Format(format, args));
                }
                if (m_level <= m_MaxLevel)
                {
                    Trace.WriteLine(String.Format(format, args));
                }
            }
        }

        /// <summary>
        /// Trace message when level met the global steel value.
        /// </summary>
        /// <param name="level">The level for the log.</param>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        public void Log(FunctionTraceLevel level, string format, params object[] args)
        {
            if (!m_bRaw)
            {
                // The level passed in applies to this one message and overrides the tracer's own
                // level.
                string traceLevel = ((uint)level).ToString("Trace#").Trim();
                string message = m_function + " " + String.Format(format, args);

                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(message, traceLevel);
                }
                if (level <= m_MaxLevel)
                {
                    Trace.WriteLine(message, traceLevel);
                }
            }
            else
            {
                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(String.Format(format, args));
                }
                if (level <= m_MaxLevel)
                {
                    Trace.WriteLine(String.Format(format, args));
                }
            }
        }

        /// <summary>
        /// Trace message as private data when level met the global steel value.
        /// </summary>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        public void Private(string format, params object[] args)
        {
            if (!m_bRaw)
            {
                // With Short this gives "Private5", which the CDF listener routes to its
                // private-data trace.
                string level = ((uint)m_level).ToString("Private#").Trim();

                m_builder.Remove(0, m_builder.Length);
                m_builder.Append(m_function);
                m_builder.Append(" ");
                m_builder.AppendFormat(format, args);

                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(m_builder.ToString(), level);
                }
                if (m_level <= m_MaxLevel)
                {
                    Trace.WriteLine(m_builder.ToString(), level);
                }
            }
            else
            {
                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(String.Format(format, args));
                }
                if (m_level <= m_MaxLevel)
                {
                    Trace.WriteLine(String.Format(format, args));
                }
            }
        }

        /// <summary>
        /// Trace message as private data when level met the global steel value.
        /// </summary>
        /// <param name="level">The level for the log.</param>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        public void Private(FunctionTraceLevel level, string format, params object[] args)
        {
            if (!m_bRaw)
            {
                string traceLevel = ((uint)level).ToString("Private#").Trim();

                m_builder.Remove(0, m_builder.Length);
                m_builder.Append(m_function);
                m_builder.Append(" ");
                m_builder.AppendFormat(format, args);

                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(m_builder.ToString(), traceLevel);
                }
                if (level <= m_MaxLevel)
                {
                    Trace.WriteLine(m_builder.ToString(), traceLevel);
                }
            }
            else
            {
                if (m_CdfTrace != null)
                {
                    m_CdfTrace.WriteLine(String.Format(format, args));
                }
                if (level <= m_MaxLevel)
                {
                    Trace.WriteLine(String.Format(format, args));
                }
            }
        }

        /// <summary>
        /// No trace in release mode.
        /// </summary>
        /// <param name="level">The level for the log.</param>
        /// <param name="format">The format of the log.</param>
        /// <param name="args">The arguments for the log.</param>
        [ConditionalAttribute("DEBUG")]
        public void Debug(FunctionTraceLevel level, string format, params object[] args)
        {
        }

        /// <summary>
        /// Trace any exception for this listener.
        /// </summary>
        /// <param name="exception">Current exception.</param>
        public void Except(Exception exception)
        {
            // Sent at level 0, so it is output whenever tracing is active, whatever MaxLevel is.
            Log(FunctionTraceLevel.Error, "Exception:{0}", exception.GetType());

            if (m_CdfTrace != null)
            {
                m_CdfTrace.WriteLine(exception.ToString());
            }

            // The full exception text goes to standard Trace with no level check.
            Trace.WriteLine(exception.ToString());
        }

        /// <summary>
        /// Static function to get an instance of FunctionTrace.
        /// </summary>
        /// <returns>Instance retrieved.</returns>
        private static FunctionTrace GetTracer()
        {
            return GetTracer(false);
        }

        /// <summary>
        /// Static function to get an instance of FunctionTrace.
        /// </summary>
        /// <returns>Instance retrieved.</returns>
        private static FunctionTrace GetTracer(bool bRaw)
        {
            // Lazily creates this thread's pool on first use.
            FunctionTrace trace = null;
            if (m_tracers == null)
            {
                m_tracers = new List<FunctionTrace>();
            }

            if (m_tracers.Count > 0)
            {
                // Reset fields, because a pooled tracer still holds the state of its last use.
                trace = m_tracers[0];
                m_tracers.RemoveAt(0);
                trace.m_function = "";
                trace.m_level = FunctionTraceLevel.Error;
                trace.m_bRaw = bRaw;
            }
            else
            {
                trace = new FunctionTrace(bRaw);
            }

            return trace;
        }

        /// <summary>
        /// Runs on the thread calling Exit. An instance moved to another thread joins that thread's
        /// pool, which is created there if it does not exist yet.
        /// </summary>
        private static void SaveTracer(FunctionTrace trace)
        {
            // Release current callling function.
            trace.m_function = null;
            // The pool is never trimmed, so it grows to the deepest number of nested tracers seen
            // on the thread.
            if (m_tracers == null)
            {
                m_tracers = new List<FunctionTrace>();
            }
            m_tracers.Add(trace);
        }
    }
}
