/*
 * Sends this library's trace messages through one CdfTraceHelper bound to AccessorsTraceModule,
 * reached only through the Accessors property since the constructor is private. Each public method
 * picks a category and severity and forwards to Log or LogEntryExit, which both drop the message
 * unless that category and severity are enabled. Entry and exit messages get a per-thread indent
 * that grows on each entry and shrinks on each exit, so nested calls line up as a tree.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics;
using TraceCategory = Obrotro.Diagnostics.Trace.Category;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Writes the trace messages of this library through the diagnostic facility.
    /// </summary>
    internal sealed class Tracer
    {
        private static Tracer _accessors;
        private CdfTraceHelper m_trace;

        /// <summary>
        /// The tracer for this library.
        /// </summary>
        public static Tracer Accessors
        {
            get
            {
                // The tracer is created on the first read and kept in the static field for later
                // reads.
                if (_accessors == null)
                    _accessors = new Tracer(typeof(AccessorsTraceModule));
                return _accessors;
            }
        }

        private Tracer(Type traceModuleType)
        {
            m_trace = new CdfTraceHelper(traceModuleType);
        }

        public void Assert(bool condition, string format, params object[] args)
        {
            Trace.Assert(condition, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Trace.Log(TraceCategory.Error, Severity.Critical, format, args);
        }

        public void Error(Severity severity, string format, params object[] args)
        {
            Trace.Log(TraceCategory.Error, severity, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Trace.Log(TraceCategory.Warning, Severity.Significant, format, args);
        }

        public void Warning(Severity severity, string format, params object[] args)
        {
            Trace.Log(TraceCategory.Warning, severity, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Trace.Log(TraceCategory.Warning, Severity.Critical, format, args);
        }

        public void Info(Severity severity, string format, params object[] args)
        {
            Trace.Log(TraceCategory.Warning, severity, format, args);
        }

        /// <summary>
        /// Accessibility values are defined as Severity values, so the cast maps Public to
        /// Informational (5), Internal to Notable (7) and Private to Insignificant (9).
        /// </summary>
        public void Entry(Accessibility type, string className, string methodName)
        {
            Trace.LogEntryExit(true, (Severity)type, className, methodName);
        }

        public void Entry(Accessibility type, string className, string methodName, string format, params object[] args)
        {
            Trace.LogEntryExit(true, (Severity)type, className, methodName, format, args);
        }

        public void Exit(Accessibility type, string className, string methodName)
        {
            Trace.LogEntryExit(false, (Severity)type, className, methodName);
        }

        public void Exit(Accessibility type, string className, string methodName, string format, params object[] args)
        {
            Trace.LogEntryExit(false, (Severity)type, className, methodName, format, args);
        }

        private CdfTraceHelper Trace
        {
            get { return m_trace; }
        }

        private class CdfTraceHelper : Obrotro.Diagnostics.Trace
        {
            private const int INDENT_SIZE = 2;

            /// <summary>
            /// Each thread keeps its own nesting depth, starting at 0, so traces from different
            /// threads do not shift each other's indent.
            /// </summary>
            [ThreadStatic]
            private static int s_indentLevel;

            private StringBuilder m_sb = new StringBuilder(128);

            public CdfTraceHelper(Type traceModuleType) : base(traceModuleType)
            {
            }

            public void Log(Category category, Severity severity, string format, params object[] args)
            {
                // The enabled check runs before RecordTrace, so a disabled category or severity
                // costs no formatting.
                if (!IsEnabled(category, severity))
                    return;

                RecordTrace(category, severity, format, args);
            }

            public void LogEntryExit(bool entry, Severity severity, string className, string methodName)
            {
                // An empty format leaves the argument parentheses empty, giving a line such as
                // "(7) Cls.M()".
                LogEntryExit(entry, severity, className, methodName, string.Empty, new object[0]);
            }

            public void LogEntryExit(bool entry, Severity severity, string className, string methodName, string format, params object[] args)
            {
                // The check runs before the shared buffer is filled, so disabled entry/exit traces
                // build no string.
                if (!IsEnabled(Category.EntryExit, severity))
                    return;

                // The buffer is reused for every message, so it is cleared first.
                m_sb.Length = 0;
                m_sb.Append(Indent(entry));
                m_sb.Append("(");
                // The thread's name is shown when it has one, otherwise its managed thread id.
                if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
                    m_sb.Append(Thread.CurrentThread.Name);
                else
                    m_sb.Append(Thread.CurrentThread.ManagedThreadId);
                m_sb.Append(") ");
                m_sb.Append(className);
                m_sb.Append(".");
                m_sb.Append(methodName);
                m_sb.Append("(");
                // The arguments are formatted only when a format is given; with an empty format
                // they are ignored.
                if (!string.IsNullOrEmpty(format))
                    m_sb.AppendFormat(CultureInfo.CurrentCulture, format, args);
                m_sb.Append(")");

                RecordTrace(Category.EntryExit, severity, m_sb.ToString());
            }

            private static string Indent(bool indent)
            {
                // The padding comes from the level before it changes: an entry at level 0 gets no
                // spaces and raises it to 1, a nested entry gets 2 spaces (level 2), and its exit
                // gets 4 spaces and lowers it to 1.
                StringBuilder sb = new StringBuilder(s_indentLevel * INDENT_SIZE);
                sb.Append(' ', s_indentLevel * INDENT_SIZE);
                s_indentLevel += indent ? 1 : -1;
                // An exit with no matching entry would push the level below zero, so it is held at
                // zero.
                if (s_indentLevel < 0)
                    s_indentLevel = 0;
                return sb.ToString();
            }
        }
    }
}
