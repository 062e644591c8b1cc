#region using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Obrotro.Diagnostics;

#endregion using

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Signature shared by every per-category trace call, so the listener can dispatch on the
    /// category string alone.
    /// </summary>
    internal delegate void TraceDelegate(string message);

    /// <summary>
    /// CDFTraceListener class, extends Trace Listener to deliver all traces
    /// through CDF.
    /// </summary>
    public class CDFTraceListener : TraceListener
    {
        /// <summary>
        /// Used when the caller gives no category; its trailing digit puts it at level 5.
        /// </summary>
        private const string DefaultCategory = "Trace5";
        /// <summary>
        /// Maps a category such as "Trace3", "Entry7" or "Private" to the matching trace call; keys
        /// are matched case-sensitively.
        /// </summary>
        private Dictionary<string, TraceDelegate> m_traceDelegates;
        private Obrotro.Diagnostics.Trace m_trace;
        /// <summary>
        /// Messages whose category ends in a digit above this value are dropped.
        /// </summary>
        private uint m_maxLevel = 9;

        /// <summary>
        /// Set only by the finalizer; once true, Write returns before touching the cleared
        /// dictionary.
        /// </summary>
        private bool m_disposed = false;

        /// <summary>
        /// A public constructor of the CDFTraceListener class.
        /// </summary>
        /// <param name="moduleType">The type of the module that has the
        /// instance of the CDFTraceListener.</param>
        /// <param name="level">The maximum level of trace to write.</param>
        public CDFTraceListener(Type moduleType, uint level)
        {
            // All delegates below are bound to this one instance, so the dictionary must be built
            // after it.
            m_trace = new Obrotro.Diagnostics.Trace(moduleType);
            m_maxLevel = level;

            // TraceMsg.
            m_traceDelegates = new Dictionary<string, TraceDelegate>();
            m_traceDelegates.Add("Trace", new TraceDelegate(m_trace.TraceMsg));
            m_traceDelegates.Add("Trace1", new TraceDelegate(m_trace.TraceMsg1));
            m_traceDelegates.Add("Trace2", new TraceDelegate(m_trace.TraceMsg2));
            m_traceDelegates.Add("Trace3", new TraceDelegate(m_trace.TraceMsg3));
            m_traceDelegates.Add("Trace4", new TraceDelegate(m_trace.TraceMsg4));
            m_traceDelegates.Add("Trace5", new TraceDelegate(m_trace.TraceMsg5));
            m_traceDelegates.Add("Trace6", new TraceDelegate(m_trace.TraceMsg6));
            m_traceDelegates.Add("Trace7", new TraceDelegate(m_trace.TraceMsg7));
            m_traceDelegates.Add("Trace8", new TraceDelegate(m_trace.TraceMsg8));
            m_traceDelegates.Add("Trace9", new TraceDelegate(m_trace.TraceMsg9));

            // TraceEntryExit.
            m_traceDelegates.Add("Entry", new TraceDelegate(m_trace.TraceEntryExit));
            // Entry levels start at 5, so "Entry1" to "Entry4" are absent and fall through to the
            // level 9 fallback in Write.
            m_traceDelegates.Add("Entry5", new TraceDelegate(m_trace.TraceEntryExit5));
            m_traceDelegates.Add("Entry6", new TraceDelegate(m_trace.TraceEntryExit6));
            m_traceDelegates.Add("Entry7", new TraceDelegate(m_trace.TraceEntryExit7));
            m_traceDelegates.Add("Entry8", new TraceDelegate(m_trace.TraceEntryExit8));
            m_traceDelegates.Add("Entry9", new TraceDelegate(m_trace.TraceEntryExit9));

            // Exit categories reuse the entry delegates, so entry and exit reach the same trace
            // call at the same level.
            m_traceDelegates.Add("Exit", new TraceDelegate(m_trace.TraceEntryExit));
            m_traceDelegates.Add("Exit5", new TraceDelegate(m_trace.TraceEntryExit5));
            m_traceDelegates.Add("Exit6", new TraceDelegate(m_trace.TraceEntryExit6));
            m_traceDelegates.Add("Exit7", new TraceDelegate(m_trace.TraceEntryExit7));
            m_traceDelegates.Add("Exit8", new TraceDelegate(m_trace.TraceEntryExit8));
            m_traceDelegates.Add("Exit9", new TraceDelegate(m_trace.TraceEntryExit9));

            // TracePrivate.
            m_traceDelegates.Add("Private", new TraceDelegate(m_trace.TracePrivate));
            m_traceDelegates.Add("Private1", new TraceDelegate(m_trace.TracePrivate1));
            m_traceDelegates.Add("Private2", new TraceDelegate(m_trace.TracePrivate2));
            m_traceDelegates.Add("Private3", new TraceDelegate(m_trace.TracePrivate3));
            m_traceDelegates.Add("Private4", new TraceDelegate(m_trace.TracePrivate4));
            m_traceDelegates.Add("Private5", new TraceDelegate(m_trace.TracePrivate5));
            m_traceDelegates.Add("Private6", new TraceDelegate(m_trace.TracePrivate6));
            m_traceDelegates.Add("Private7", new TraceDelegate(m_trace.TracePrivate7));
            m_traceDelegates.Add("Private8", new TraceDelegate(m_trace.TracePrivate8));
            m_traceDelegates.Add("Private9", new TraceDelegate(m_trace.TracePrivate9));

            // TraceMsg and TraceErr.
            m_traceDelegates.Add("Info", new TraceDelegate(m_trace.TraceMsg));
            // "Info" and "Warn" both go to the plain message trace; only "Error" gets its own
            // call.
            m_traceDelegates.Add("Warn", new TraceDelegate(m_trace.TraceMsg));
            m_traceDelegates.Add("Error", new TraceDelegate(m_trace.TraceErr));
        }

        /// <summary>
        /// A destructor of the CDFTraceListener class, to release
        /// the trace delegates.
        /// </summary>
        ~CDFTraceListener()
        {
            // Clearing here stops any later Write from calling delegates bound to this instance.
            m_traceDelegates.Clear();
            m_disposed = true;
        }

        /// <summary>
        /// Writes a message to the log file.
        /// </summary>
        /// <param name="message">A message to write.</param>
        public override void Write(string message)
        {
            // Uncategorised writes go out at level 5, so a maximum level below 5 suppresses them.
            Write(message, DefaultCategory);
        }

        /// <summary>
        /// Write a classified message to the log file.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <param name="category">A category of the message.</param>
        public override void Write(string message, string category)
        {
            if (m_disposed)
            {
                return;
            }

            // An empty or null category becomes the default, which also keeps the last-character
            // read below from indexing an empty string.
            if (category == null || category.Length == 0)
            {
                category = DefaultCategory;
            }

            // Categories without a trailing digit, such as "Info", "Entry" or "Error", count as
            // level 0 and always pass the filter.
            uint level = 0;
            // Only the final character is read, so "Trace12" is level 2, not 12.
            char digit = category[category.Length - 1];
            if (char.IsDigit(digit))
            {
                level = Convert.ToUInt32(digit.ToString());
            }

            // Filtering happens before lookup, so an unknown category above the maximum is
            // dropped, not written at level 9.
            if (level <= m_maxLevel)
            {
                TraceDelegate traceDelegate;
                if (m_traceDelegates.TryGetValue(category, out traceDelegate))
                {
                    traceDelegate(message);
                }
                else
                {
                    // Unknown categories are prefixed onto the message and sent to level 9, except
                    // "Debug..." ones, which are discarded. The match is ordinal and
                    // case-sensitive.
                    if (!category.StartsWith("Debug", StringComparison.Ordinal))
                    {
                        // write to level 9 anyway.
                        m_trace.TraceMsg9(category + " " + message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a message to the log file.
        /// </summary>
        /// <param name="message">A message to write.</param>
        public override void WriteLine(string message)
        {
            // Same as Write; this listener adds no line break of its own.
            Write(message, DefaultCategory);
        }

        /// <summary>
        /// Write a classified message to the log file.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <param name="category">A category of the message.</param>
        public override void WriteLine(string message, string category)
        {
            Write(message, category);
        }
    }
}
