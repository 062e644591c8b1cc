/*
 * Checks the agent's WorkerStateCache and the shared DataStore. Values that are set and deleted
 * reach data-changed listeners as Add, Update and Delete events, and a worker's removal callback
 * runs ahead of events already queued for it. Missing keys throw, and state persisted in the
 * registry is loaded with policy values taking precedence. Listener delegates hand events to
 * BlockingCollections, so the test thread can take them in order with a timeout. The Collection
 * attribute puts these tests in xUnit's "Agent" collection, whose tests do not run in parallel
 * with each other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.Protocol;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.WorkstationAgent;
using Xunit;

namespace Tests.Agent
{
    /// <summary>
    /// The agent's state cache over the data store: what the stack controller and the monitors
    /// write reaches the data-changed listeners, and the rules the agent relies on.
    /// </summary>
    [Collection("Agent")]
    public class WorkerStateCacheTests
    {
        /// <summary>
        /// Registry path under HKLM that the last test builds and deletes; its Agent and Policy
        /// subkeys stand for the agent's own key and its policy key.
        /// </summary>
        private const string TestKey = @"Software\Obrotro\Tests\AgentStateCache";

        /// <summary>
        /// Blocks for up to ten seconds for the next event and fails the test with a message if
        /// none arrives, so a lost event shows as a failure rather than a hang.
        /// </summary>
        private static DataStoreEventArgs Next(BlockingCollection<DataStoreEventArgs> events)
        {
            DataStoreEventArgs args;
            Assert.True(events.TryTake(out args, TimeSpan.FromSeconds(10)), "no data-changed event");
            return args;
        }

        [Fact]
        public void SessionAndStackStateReachTheirListeners()
        {
            using (var cache = new WorkerStateCache(null, null))
            {
                var sessionEvents = new BlockingCollection<DataStoreEventArgs>();
                var stackEvents = new BlockingCollection<DataStoreEventArgs>();
                // Listeners run on whatever thread delivers the event; adding to the blocking
                // collections lets the test thread assert on the events in the order they arrived.
                DataStoreEventHandler onSession = e => sessionEvents.Add(e);
                DataStoreEventHandler onStack = e => stackEvents.Add(e);
                // A session-state key with * in place of the session id, so one listener hears the
                // state of every session.
                string sessionStates = KeyName.SessionProperty("*", KeyName.SessionState);
                // The same extra arguments (1, null) are passed again on removal in the finally
                // block, so registration and removal match.
                cache.AddDataChangedListener(sessionStates, onSession, 1, null);
                cache.AddDataChangedListener(KeyName.WorkstationState, onStack);
                try
                {
                    // All four writes go in before any event is awaited, so the assertions rely
                    // only on per-listener order: Add for the first set of session 7, Update for
                    // the second, and Delete when the session's key is removed.
                    cache.SetData(KeyName.SessionProperty("7", KeyName.SessionState), WorkerSessionState.Connected);
                    cache.SetData(KeyName.SessionProperty("7", KeyName.SessionState), WorkerSessionState.Active);
                    cache.SetData(KeyName.WorkstationState, "ICA:Listening");
                    cache.DeleteData("Session.7");

                    DataStoreEventArgs added = Next(sessionEvents);
                    Assert.Equal(ChangeType.Add, added.Type);
                    // The test expects the event to carry the part matched by the wildcard, here
                    // the session id 7.
                    Assert.Equal("7", added.EventKeyElement);
                    Assert.Equal(ChangeType.Update, Next(sessionEvents).Type);
                    DataStoreEventArgs deleted = Next(sessionEvents);
                    Assert.Equal(ChangeType.Delete, deleted.Type);
                    Assert.Equal("7", deleted.EventKeyElement);
                    Assert.Equal(ChangeType.Add, Next(stackEvents).Type);
                    Assert.Equal("ICA:Listening", cache.GetData(KeyName.WorkstationState));
                }
                finally
                {
                    // Removed in finally, so a failed assertion does not leave listeners attached
                    // when the cache is disposed.
                    cache.RemoveDataChangedListener(sessionStates, onSession, 1, null);
                    cache.RemoveDataChangedListener(KeyName.WorkstationState, onStack);
                }
            }
        }

        [Fact]
        public void AQueryWithAnUnpublishedPropertyIsReplacedAndRemoved()
        {
            using (var cache = new WorkerStateCache(null, null))
            using (var monitor = new WorkerMonitor(cache))
            {
                // A request whose property list holds a null next to a real key. The test has no
                // assertions and passes as long as adding it twice under one QueryId, and then
                // removing it by that id, throws nothing.
                var request = new GetRequest
                {
                    QueryId = "q",
                    SinkServices = new List<ServiceReference> { new ServiceReference { Endpoints = new List<EndpointReference> { new EndpointReference() } } },
                    Query = new QueryExpression { Properties = new List<string> { null, KeyName.WorkstationState } },
                };
                monitor.AddDataToBeMonitored(request);
                monitor.AddDataToBeMonitored(request);
                monitor.RemoveDataToBeMonitored("q");
            }
        }

        [Fact]
        public void AWorkersCompletionEventRunsBeforeItsPendingEvents()
        {
            // The process-wide DataStore instance is shared with other tests, so the listener is
            // removed in finally.
            DataStore store = DataStore.Instance;
            var order = new BlockingCollection<string>();
            var delivering = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            // The handler signals that delivery has begun and then blocks until release, holding
            // the first event so that later events queue behind it.
            DataStoreEventHandler onOrder = e =>
            {
                delivering.Set();
                release.WaitOne();
                order.Add(e.Type.ToString());
            };
            store.AddWorkerEventListener("CompletionOrder", onOrder, -1, null);
            try
            {
                store.AddWorkerRegistration("completion-worker", null, 0);
                store.UpdateWorkerData("completion-worker", "CompletionOrder", 1);
                // Waits until the Add for value 1 is inside the handler before queuing the second
                // update and the removal.
                Assert.True(delivering.WaitOne(TimeSpan.FromSeconds(10)));
                store.UpdateWorkerData("completion-worker", "CompletionOrder", 2);
                // The removal's completion callback writes straight into order rather than going
                // through the listener, so its place in the expected list shows when it ran
                // relative to the queued events.
                store.RemoveWorkerRegistration("completion-worker", e => order.Add("Completion"));
                release.Set();

                // Add comes first because it was already being delivered; the completion then
                // comes before the Update for value 2 and the Delete from the removal, both queued
                // behind it.
                string[] expected = { "Add", "Completion", "Update", "Delete" };
                foreach (string type in expected)
                {
                    string next;
                    Assert.True(order.TryTake(out next, TimeSpan.FromSeconds(10)));
                    Assert.Equal(type, next);
                }
            }
            finally
            {
                // Set again here so that a failure after the handler has blocked cannot leave the
                // handler waiting forever.
                release.Set();
                store.RemoveWorkerEventListener("CompletionOrder", onOrder, -1, null);
            }
        }

        [Fact]
        public void MissingKeysThrowKeyNotFoundAndSessionIdsListTheSessions()
        {
            using (var cache = new WorkerStateCache(null, null))
            {
                // With null registry keys nothing is preloaded, so reading DesktopId and deleting
                // the state values key both throw KeyNotFoundException.
                Assert.Throws<KeyNotFoundException>(() => cache.GetData(KeyName.DesktopId));
                Assert.Throws<KeyNotFoundException>(() => cache.DeleteData(KeyName.WorkstationStateValues));

                // Sessions 2 and 5 get different properties; SessionIds is expected to list both,
                // in the order they were written, whichever property created them.
                cache.SetData(KeyName.SessionProperty("2", KeyName.SessionState), WorkerSessionState.Active);
                cache.SetData(KeyName.SessionProperty("5", KeyName.SessionClientName), "client");
                Assert.Equal(new[] { "2", "5" }, new List<string>(cache.SessionIds).ToArray());
            }
        }

        [Fact]
        public void PersistedStateValuesAreLoadedAndPolicyValuesWin()
        {
            // Writes real HKLM keys; the finally block deletes the whole tree even if an assertion
            // fails.
            IRegistryKey localMachine = new Win32Registry().LocalMachine;
            try
            {
                using (IRegistryKey agentKey = localMachine.CreateSubkey(TestKey + @"\Agent"))
                using (IRegistryKey policyKey = localMachine.CreateSubkey(TestKey + @"\Policy"))
                using (IRegistryKey stateKey = agentKey.CreateSubkey("State"))
                {
                    stateKey.SetValue("DesktopId", "desktop-1");
                    // Stored as the integer 1 and expected back as the boolean true.
                    stateKey.SetValue("HasValidLicense", 1);
                    // The agent key says 30 and the policy key says 5; StartupRetryDelayInSeconds
                    // is expected to be 5, the policy value.
                    agentKey.SetValue("StartUpRetryDelaySec", 30);
                    policyKey.SetValue("StartUpRetryDelaySec", 5);
                    // Space-separated lists that the cache is expected to split into arrays.
                    agentKey.SetValue("ListOfDDCs", "ddc1 ddc2");
                    agentKey.SetValue("ListOfSIDs", "S-1-5-32-544");

                    using (var cache = new WorkerStateCache(localMachine.OpenSubkey(TestKey + @"\Agent"), localMachine.OpenSubkey(TestKey + @"\Policy")))
                    {
                        // Without DesktopId, Launcher.Validate denies every logon.
                        Assert.Equal("desktop-1", cache.GetData(KeyName.DesktopId));
                        Assert.Equal(true, cache.GetData(KeyName.HasValidLicense));
                        Assert.Equal(5, cache.StartupRetryDelayInSeconds);
                        // No value for this is written in either key, so 60 is the value the cache
                        // uses when none is set.
                        Assert.Equal(60, cache.MaxStartupRetryDelayDeltaInSeconds);
                        Assert.Equal(new[] { "ddc1", "ddc2" }, cache.HardCodedControllers);
                        Assert.Equal(new[] { "S-1-5-32-544" }, cache.HardCodedSids);
                    }
                }
            }
            finally
            {
                localMachine.DeleteSubkeyTree(TestKey);
            }
        }
    }
}
