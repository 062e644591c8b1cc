using System;
using System.Globalization;
using Obrotro.Diagnostics;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Tracing front end of the DorraZo components, over the tracing library. Text passed without
    /// arguments is written as it is, since some callers pass already formatted text.
    /// </summary>
    public static class Log
    {
        private static Trace s_trace = new Trace(typeof(Log));
        private static string s_componentName;

        /// <summary>
        /// Binds tracing to the module of the calling program.
        /// </summary>
        /// <param name="moduleType">The program's trace module type (carries TracingModuleAttribute).</param>
        /// <param name="componentName">Name that prefixes each line.</param>
        public static void Init(Type moduleType, string componentName)
        {
            s_trace = new Trace(moduleType);
            s_componentName = componentName;
        }

        public static void TraceMsg(string format, params object[] args)
        {
            s_trace.TraceMsg(Format(format, args));
        }

        public static void TraceEntryExit(string format, params object[] args)
        {
            s_trace.TraceEntryExit(Format(format, args));
        }

        public static void TraceErr(string format, params object[] args)
        {
            s_trace.TraceErr(Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            return s_componentName == null ? text : s_componentName + ": " + text;
        }
    }
}
