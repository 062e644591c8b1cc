using System.Globalization;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>SemsTrace provides tracing facility for SEMS.</summary>
    internal class SemsTrace : ISemsTrace
    {
        /// <summary>The external trace facility that receives the formatted trace output.</summary>
        readonly ISemsExternalTrace externalTrace = null;

        internal SemsTrace(ISemsExternalTrace externalTrace)
        {
            if (null == externalTrace)
            {
                throw new System.ArgumentNullException("externalTrace", "The externalTrace parameter may not be null.");
            }
            this.externalTrace = externalTrace;
        }

        /// <summary>
        /// Component and metric names are appended after the caller's args so the caller's own {0},
        /// {1} placeholders keep their positions.
        /// </summary>
        void InternalWriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg, object[] args)
        {
            object[] newArgs;
            int argsLength;
            if (null != args)
            {
                argsLength = args.Length;
                newArgs = new object[argsLength + 2];
                args.CopyTo(newArgs, 0);
            }
            else
            {
                argsLength = 0;
                newArgs = new object[2];
            }

            // With two caller args, these land at index 2 and 3, giving the prefix "[{2},{3}] "
            // before the message.
            newArgs[argsLength] = component.ToString();
            newArgs[argsLength + 1] = metric.ToString();

            string formatString;
            if (null != msg && 0 < msg.Length)
            {
                // The doubled braces emit literal braces, so the result is a format string with
                // placeholders at the appended indexes.
                formatString = string.Format(CultureInfo.InvariantCulture, "[{{{0}}},{{{1}}}] {2}",
                    argsLength, argsLength + 1, msg);
            }
            else
            {
                // A null or empty message still yields the component and metric prefix.
                formatString = string.Format(CultureInfo.InvariantCulture, "[{{{0}}},{{{1}}}]",
                    argsLength, argsLength + 1);
            }

            externalTrace.TraceMsg(formatString, newArgs);
        }

        /// <summary>WriteLine writes the specified string to the trace with tab padding.</summary>
        /// <param name="component">The tracing component generating the trace output.</param>
        /// <param name="metric">The metric related to the trace output.</param>
        /// <param name="msg">The message to be written.</param>
        public void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg)
        {
            // Passing null args places component and metric at indexes 0 and 1.
            InternalWriteLine(component, metric, null == msg ? null : msg.Replace("{", "{{").Replace("}", "}}"), null);
        }

        /// <summary>WriteLine writes the specified string to the trace with tab padding.</summary>
        /// <param name="component">The tracing component generating the trace output.</param>
        /// <param name="metric">The metric related to the trace output.</param>
        /// <param name="msg">The message to be written.</param>
        public void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg, params object[] args)
        {
            InternalWriteLine(component, metric, msg, args);
        }

        public ISemsExternalTrace SemsExternalTrace
        {
            get
            {
                return externalTrace;
            }
        }
    }
}
