/*
 * Checks that EventLogManager writes or drops events in each group according to that group's
 * suppression behaviour, by reading the entries back from the Application log. The test writes
 * events to each group in turn and builds the list of entries that should appear, while Written
 * rebuilds the actual list for the test's own source. The lists are compared twice: once while the
 * burst group is throttled, and again after disposal, once its resume notice and one more error
 * have been written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Obrotro.Fenvavel.DorraZo.EventLogManagement;
using Xunit;

namespace Tests.DorraZo
{
    public class EventLogManagerTests
    {
        /// <summary>
        /// The values are the event ids written, and Written shows them as the middle field.
        /// </summary>
        private enum Msg { Started = 1, Failed = 2, Notice = 3, Throttled = 4, Resumed = 5 }

        /// <summary>
        /// Runs before any test in the class, so the variable is set before the first EventLog is
        /// opened.
        /// </summary>
        static EventLogManagerTests()
        {
            // Mono keeps no event log unless told where; a run that sets none gets a folder here.
            if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "dorrazo-tests-eventlog"));
        }

        /// <summary>The entries the source wrote, as "Type:Id:arg,arg".</summary>
        private static List<string> Written(string source)
        {
            using (var log = new EventLog("Application"))
            {
                // InstanceId carries more than the event id, so only its low 16 bits are kept, and
                // ordering by Index keeps the write order. A warning with id 2 and the arguments 5
                // and boom reads "Warning:2:5,boom".
                return log.Entries.Cast<EventLogEntry>()
                          .Where(e => e.Source == source)
                          .OrderBy(e => e.Index)
                          .Select(e => e.EntryType + ":" + (e.InstanceId & 0xFFFF) + ":" + string.Join(",", e.ReplacementStrings))
                          .ToList();
            }
        }

        [Fact]
        public void EachSuppressionBehaviourThrottlesItsGroup()
        {
            // A fresh source on each run keeps entries from earlier runs out of Written.
            string source = "DorraZoTests" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var expected = new List<string>();
            using (var manager = new EventLogManager(source))
            {
                manager.AddEventGroup("Plain");
                manager.AddEventGroup("All", new SuppressAllMessages());
                manager.AddEventGroup("FirstN", new SuppressFirstNEvents(2));
                manager.AddEventGroup("Repeated", new SuppressRepeatedMessage());
                manager.AddEventGroup("Startup", new SuppressRepeatedMessage(EventComparisonCriteria.Message | EventComparisonCriteria.EventId, Msg.Notice, SuppressEventArg.FirstArgument));
                manager.AddEventGroup("RepeatedInfo", new SuppressRepeatedInfoMessages());
                manager.AddEventGroup("UntilProblems", new SuppressInfoMessagesUntilProblemsOccurs(), new SuppressRepeatedMessage());
                manager.AddEventGroup("Burst", new SuppressEventGroupAfterNOccurrence(2, TimeSpan.FromMinutes(1), Msg.Throttled, TimeSpan.FromSeconds(2), Msg.Resumed));
                // Groups whose names start with Ctl are created on first use through this
                // callback, each with its own repeat suppression.
                manager.AddDynamicEventGroup("Ctl", (prefix, name, m) => m.AddEventGroup(prefix + name, new SuppressRepeatedMessage()));

                manager.DetectedInfo("Plain", Msg.Started, "x");
                expected.Add("Information:1:x");

                // SuppressAllMessages drops this error, so nothing is expected.
                manager.DetectedError("All", Msg.Failed);

                // Three warnings give one entry: the first two are suppressed and the third is
                // written.
                for (int i = 0; i < 3; i++) manager.DetectedWarning("FirstN", Msg.Failed, "n");
                expected.Add("Warning:2:n");

                // The second "a" repeats the first and is dropped, while "b" differs and is
                // written.
                manager.DetectedInfo("Repeated", Msg.Started, "a");
                manager.DetectedInfo("Repeated", Msg.Started, "a");
                manager.DetectedInfo("Repeated", Msg.Started, "b");
                expected.Add("Information:1:a");
                expected.Add("Information:1:b");

                // A repeat of the same message is replaced by one notice carrying its first argument.
                for (int i = 0; i < 3; i++) manager.DetectedWarning("Startup", Msg.Failed, 5, "boom", typeof(IOException));
                // A different second argument breaks the repeat, so this warning is written in
                // full after the notice.
                manager.DetectedWarning("Startup", Msg.Failed, 5, "bang", typeof(IOException));
                expected.Add("Warning:2:5,boom,System.IO.IOException");
                expected.Add("Warning:3:5");
                expected.Add("Warning:2:5,bang,System.IO.IOException");

                // Only the repeated information is dropped; both repeated warnings appear.
                manager.DetectedInfo("RepeatedInfo", Msg.Started);
                manager.DetectedInfo("RepeatedInfo", Msg.Started);
                manager.DetectedWarning("RepeatedInfo", Msg.Failed);
                manager.DetectedWarning("RepeatedInfo", Msg.Failed);
                expected.Add("Information:1:");
                expected.Add("Warning:2:");
                expected.Add("Warning:2:");

                // Information waits for a problem; then the first one after it is let through.
                manager.DetectedInfo("UntilProblems", Msg.Started, "i");
                manager.DetectedError("UntilProblems", Msg.Failed, "e");
                // The first information after the error passes, and its repeat falls to the
                // group's second behaviour, SuppressRepeatedMessage.
                manager.DetectedInfo("UntilProblems", Msg.Started, "i");
                manager.DetectedInfo("UntilProblems", Msg.Started, "i");
                expected.Add("Error:2:e");
                expected.Add("Information:1:i");

                // An event of a group never added is written as it is.
                manager.DetectedInfo("Nobody", Msg.Started, "u");
                expected.Add("Information:1:u");

                // A group under a dynamic prefix is made on first use.
                manager.DetectedWarning("Ctl7", Msg.Failed, "c");
                manager.DetectedWarning("Ctl7", Msg.Failed, "c");
                // Two identical warnings give one entry, because the group's repeat suppression
                // drops the second.
                Assert.True(manager.HasEventGroup("Ctl7"));
                expected.Add("Warning:2:c");

                // Two in the window pass; the third throttles the group until it has been quiet
                // for the idle period, which is then reported.
                for (int i = 1; i <= 4; i++) manager.DetectedError("Burst", Msg.Failed, "b" + i);
                expected.Add("Error:2:b1");
                expected.Add("Error:2:b2");
                // b3 produces the throttle warning with no arguments, and b4 is dropped.
                expected.Add("Warning:4:");
                Assert.Equal(expected, Written(source));

                // After two quiet seconds the group reports its resume notice, and the wait ends
                // once that entry is written.
                expected.Add("Information:5:");
                Assert.True(Wait.Until(() => Written(source).Count == expected.Count));
                // With the group resumed, an error passes again.
                manager.DetectedError("Burst", Msg.Failed, "b5");
                expected.Add("Error:2:b5");
            }
            // Compared after the manager is disposed, against the full list that now includes the
            // resume notice and b5.
            Assert.Equal(expected, Written(source));
        }
    }
}
