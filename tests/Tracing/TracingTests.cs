/*
 * Checks that diagnostic events and function traces reach System.Diagnostics.Trace in the expected
 * form. CapturedTrace adds itself to the global listener list for the length of a using block and
 * records every message, which the CDE event test then searches. FunctionTraceTests writes through
 * a FileTraceListener in the temp folder instead, saving and restoring the static
 * FunctionTrace.MaxLevel around its calls. Both classes sit in one xUnit collection, so their
 * tests do not run in parallel while they change the shared listener list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CDE;
using Obrotro.Utils.Diagnostics;
using Xunit;

namespace Tests.Tracing
{
    /// <summary>Collects the lines that reach System.Diagnostics.Trace while a test runs.</summary>
    internal sealed class CapturedTrace : TraceListener
    {
        /// <summary>
        /// Messages can arrive from whatever thread traces, hence the lock in Write and WriteLine.
        /// Each call adds its own entry, so a message split across Write calls spans several
        /// entries.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        public CapturedTrace() { System.Diagnostics.Trace.Listeners.Add(this); }

        public override void Write(string message) { lock (Lines) Lines.Add(message); }
        public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }

        protected override void Dispose(bool disposing)
        {
            // Removing itself before disposal keeps later traces from reaching a disposed
            // listener.
            System.Diagnostics.Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    [Collection("Trace listeners")]
    public class CdeEventTests
    {
        [Fact]
        public void StressEventReachesTheTraceAsCdeXml()
        {
            using (var trace = new CapturedTrace())
            {
                // uint.MaxValue checks that the session id keeps its full unsigned value and its
                // System.UInt32 type in the XML.
                IcaStressEvent.RdpConnect(4294967295);

                // Single also fails if the event was traced more than once.
                string line = trace.Lines.Single(l => l.Contains("IIcaStressEvent.RdpConnect"));
                Assert.StartsWith("ICA_CDE_StressEvents [CpcCde] {cde107c4-5480-4b2f-86b7-159879465bf3}<e><v>1.1.0.0</v><i>", line);
                Assert.Contains("<a><n>iSessionId</n><t>System.UInt32</t><d>4294967295</d></a>", line);
                // The high resolution stamp comes from the performance counter, so it is not 0.
                Assert.DoesNotContain("<h>0</h>", line);
            }
        }

        [Fact]
        public void EventValuesAreEscapedButLongBlobsAreChunked()
        {
            // The value of 9003 characters starts with markup characters that must come out as
            // entities.
            var xml = Obrotro.Diagnostics.Events.Library.Tracing.ToXml("1", null, null, null, "M", new[] { "s" }, new[] { "System.String" }, new[] { "<&>" + new string('x', 9000) });
            Assert.Contains("<d>&lt;&amp;&gt;x", xml.ToString());

            var chunks = new List<string>();
            Obrotro.Diagnostics.Events.Library.Tracing.TraceXmlBlob(chunks.Add, xml);
            Assert.Equal(2, chunks.Count);
            // Each chunk starts with a prefix ending in its first --. Cutting that prefix off and
            // joining the two chunks must give back the whole XML unchanged.
            Assert.Equal(xml.ToString(), string.Concat(chunks.Select(c => c.Substring(c.IndexOf("--", StringComparison.Ordinal) + 2))));
        }
    }

    [Collection("Trace listeners")]
    public class FunctionTraceTests
    {
        [Fact]
        public void FileTraceListenerWritesEntryAndExitLinesUpToItsLevel()
        {
            // A fresh name for each run means the Directory.GetFiles pattern below finds exactly
            // this run's file.
            string name = "tracetest" + Guid.NewGuid().ToString("N");
            var listener = new FileTraceListener(name + ".txt", 5);
            Trace.Listeners.Add(listener);
            FunctionTraceLevel maxLevel = FunctionTrace.MaxLevel;
            FunctionTrace.MaxLevel = FunctionTraceLevel.Full;
            try
            {
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "arg {0}", 42);
                // MaxLevel is Full, yet only three lines are expected. This Full message is
                // dropped and the Summary one is kept, so Log is bounded by the Short level given
                // to Enter.
                trace.Log(FunctionTraceLevel.Full, "too detailed");
                trace.Log(FunctionTraceLevel.Summary, "summary {0}", "line");
                trace.Exit();
            }
            finally
            {
                FunctionTrace.MaxLevel = maxLevel;
                Trace.Listeners.Remove(listener);
                // Closing flushes and releases the file before it is read below.
                listener.Close();
            }

            string file = Directory.GetFiles(Path.GetTempPath(), name + "_*.txt").Single();
            string method = typeof(FunctionTraceTests).FullName + ".FileTraceListenerWritesEntryAndExitLinesUpToItsLevel";
            // Threads that earlier tests left running may trace too; only this method's lines count.
            string[] lines = File.ReadAllLines(file).Where(line => line.Contains(method)).ToArray();
            // The file is deleted before the asserts, so it is gone even when one of them fails.
            File.Delete(file);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("  Entry5: " + method + " arg 42", lines[0]);
            Assert.EndsWith("  Trace1: " + method + " summary line", lines[1]);
            Assert.EndsWith("   Exit5: " + method, lines[2]);
        }

        [Fact]
        public void ExitOnAThreadThatEnteredNothing()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Exception error = null;
            // Exit runs on a thread with no Enter of its own. The catch keeps an exception from
            // escaping that thread, and Join makes sure error is set before the assert.
            var thread = new System.Threading.Thread(() => { try { trace.Exit(); } catch (Exception e) { error = e; } });
            thread.Start();
            thread.Join();
            Assert.Null(error);
        }
    }
}
