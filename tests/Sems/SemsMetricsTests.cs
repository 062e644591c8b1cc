/*
 * Drives the metrics entry points of a freshly wired SEMS instance and checks what they publish.
 * Each metrics test builds a SemsEnvironment, may write SMC session records for a session id,
 * subscribes to one or two event types, and calls an interface obtained from env.Service. It then
 * waits for the processing queue to drain before asserting, since publishing goes through that
 * queue. Most tests also check that each handler ran on the queue's named thread. The plug-in test
 * checks that a missing licence stops both initialisation and data registration.
 */
using System.Collections.Generic;
using System.Threading;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.MethodCallProcessing;
using Xunit;

namespace Tests.Sems
{
    /// <summary>The COM entry points of the SEMS instance publish their metrics through the queue.</summary>
    public class SemsMetricsTests
    {
        /// <summary>
        /// Registers a handler for one event type that keeps each published argument and the name
        /// of the thread that ran it. The thread list is passed in so that several listeners in one
        /// test can share it.
        /// </summary>
        static List<T> Listen<T>(SemsEnvironment env, List<string> threads) where T : SemsMetricsPublishingEventArgs
        {
            var published = new List<T>();
            env.Factory.EventPublisher.Register<T>((sender, e) => { published.Add(e); threads.Add(Thread.CurrentThread.Name); });
            return published;
        }

        [Fact]
        public void RoundtripResultIsPublishedWithTheSmcSampleOfItsMeasurement()
        {
            using (var env = new SemsEnvironment())
            {
                env.WriteSmcSession(41, "connect 1000\nconn 1 1 40 35 3 64000 32000 128000 16000\n");
                var threads = new List<string>();
                var published = Listen<SemsRoundtripEventArgs>(env, threads);
                var callback = new PerformanceCallback();

                IPerformanceMetrics metrics = env.Service.PerformanceMetrics(41, callback);
                metrics.NotifyIcaRoundtripMeasurement(41, 7);
                // The result carries the same measurement id as the notification above, which
                // pairs it with the SMC sample taken for that measurement.
                metrics.RecordIcaRoundtripResult(41, 120, 7, null);
                // Publishing goes through the queue, so the asserts below must wait for it to
                // drain.
                env.WaitForQueue();

                Assert.NotNull(callback.RoundtripPeriod);
                var e = Assert.Single(published);
                Assert.Equal(41u, e.SessionId);
                Assert.Equal(120, e.RoundtripTimeInMS);
                // The expected latency and bandwidth values come from the columns of the conn
                // record written above.
                Assert.Equal(40, e.NetworkLatencyInMS);
                Assert.Equal(64000u, e.OutputBandwidthUsed);
                Assert.Equal(32000u, e.InputBandwidthUsed);
                Assert.Equal(128000u, e.OutputBandwidthAvailable);
                Assert.Equal(16000u, e.InputBandwidthAvailable);
                Assert.Equal(new[] { MethodCallProcessingQueue.ThreadName }, threads);
            }
        }

        [Fact]
        public void SamplesOvertakenByALaterResultArePublishedWithoutRoundtrip()
        {
            using (var env = new SemsEnvironment())
            {
                env.WriteSmcSession(45, "connect 1000\nconn 1 1 40 35 3 64000 32000 128000 16000\n");
                var published = Listen<SemsRoundtripEventArgs>(env, new List<string>());

                IPerformanceMetrics metrics = env.Service.PerformanceMetrics(45, new PerformanceCallback());
                // Two measurements are pending at once, and their results arrive in reverse order:
                // 6 first, then 5.
                metrics.NotifyIcaRoundtripMeasurement(45, 5);
                metrics.NotifyIcaRoundtripMeasurement(45, 6);
                metrics.RecordIcaRoundtripResult(45, 90, 6, null);
                metrics.RecordIcaRoundtripResult(45, 80, 5, null);
                env.WaitForQueue();

                // Sample 5 goes out once, without a roundtrip, when the result of 6 arrives; its own
                // late result then finds no sample and publishes nothing.
                Assert.Equal(new[] { -1, 90 }, published.ConvertAll(e => e.RoundtripTimeInMS));
            }
        }

        [Fact]
        public void ClientStartupTimesArePublishedByMilestone()
        {
            using (var env = new SemsEnvironment())
            {
                var threads = new List<string>();
                var published = Listen<SemsClientStartupTimesEventArgs>(env, threads);

                // The test expects 1500 to be published under the parameter scd and 300 under
                // cocd.
                env.Service.ClientStartupMetrics(43).RecordClientStartupTimes(43, 0, "Desktop", false, "notepad", new[] { 0, 1500, 2, 300 });
                env.WaitForQueue();

                var e = Assert.Single(published);
                Assert.Equal("notepad", e.ApplicationName);
                Assert.Equal("Desktop", e.LaunchType);
                Assert.Equal(1500, e.GetParameter("scd"));
                Assert.Equal(300, e.GetParameter("cocd"));
                Assert.Equal(new[] { MethodCallProcessingQueue.ThreadName }, threads);
            }
        }

        [Fact]
        public void ServerStartupTimesAreMeasuredFromTheSmcConnectTime()
        {
            using (var env = new SemsEnvironment())
            {
                // The connect time of 1000 is the base from which the server startup times are
                // taken.
                env.WriteSmcSession(44, "connect 1000\nconn 1 1 40 35 3 64000 32000 128000 16000\n");
                var threads = new List<string>();
                var published = Listen<SemsServerStartupTimesEventArgs>(env, threads);
                var callback = new StartupCallback();

                IServerStartupMetrics metrics = env.Service.ServerStartupMetrics(44, "ICA-TCP#44");
                metrics.RegisterStartupCallback(callback);
                // Worked through: 3000 minus the connect time of 1000 gives the expected Scsd of
                // 2000, and 21000 minus 1000 gives the expected Sssd of 20000.
                metrics.RecordStartupMetric(0, 3000);    // END_SCSD
                metrics.RecordStartupMetric(9, 21000);   // INIT_COMPLETE
                env.WaitForQueue();

                // The callback must be registered before the metrics are recorded, or this time
                // limit would never reach it.
                Assert.Equal(600u, callback.TimeLimit);
                var e = Assert.Single(published);
                Assert.Equal(2000u, e.Scsd);
                Assert.Equal(20000u, e.Sssd);
                Assert.Equal(new[] { MethodCallProcessingQueue.ThreadName }, threads);
            }
        }

        [Fact]
        public void SessionConnectionAndTerminationArePublished()
        {
            using (var env = new SemsEnvironment())
            {
                var threads = new List<string>();
                var connections = Listen<SemsClientConnectionEventArgs>(env, threads);
                var terminations = Listen<SemsSessionTerminationEventArgs>(env, threads);

                ISessionStatus status = env.Service.SessionStatus(1);
                // No user name is passed here, and the test only checks that the published event
                // has one filled in.
                status.RecordClientConnection(1, "ICA-TCP#1", 3, "client-pc", "192.0.2.10", 0, 0);
                status.RecordSessionTermination(1);
                env.WaitForQueue();

                var connection = Assert.Single(connections);
                Assert.Equal("ICA-TCP#1", connection.WinstationName);
                Assert.Equal("client-pc", connection.ClientMachineName);
                Assert.False(string.IsNullOrEmpty(connection.UserName));
                Assert.Equal(1u, Assert.Single(terminations).SessionId);
                // Both listeners write to one thread list, so it gets one entry per event: the
                // connection first, then the termination.
                Assert.Equal(new[] { MethodCallProcessingQueue.ThreadName, MethodCallProcessingQueue.ThreadName }, threads);
            }
        }
    }
}

namespace Tests.Sems
{
    public class SemsPluginTests
    {
        [Fact]
        public void ComPluginRefusesToStartWithoutItsLicence()
        {
            // The plug-in is initialised with the environment's own publisher and registry access,
            // just as the service would pass them.
            using (var env = new SemsEnvironment())
            using (var plugin = new Obrotro.Euem.Sems.Plugins.ComPlugin())
            {
                // The licence server stand-in answers every query with "not licensed".
                var e = Assert.Throws<System.NotSupportedException>(() => plugin.Initialize(env.Factory.EventPublisher, env.Factory.RegistryAccess));
                Assert.Equal("Not Licensed", e.Message);
                // A failed Initialize leaves the plug-in unusable, so registering a sink
                // afterwards throws instead of being accepted.
                Assert.Throws<System.InvalidOperationException>(() => plugin.RegisterForSemsData(new NoSink()));
            }
        }

        /// <summary>
        /// An empty sink that exists only so RegisterForSemsData can be called and reach the state
        /// check.
        /// </summary>
        class NoSink : Obrotro.Euem.Sems.SemsComPluginTypes.ISemsDataSink
        {
            public void SemsDataPublished(Obrotro.Euem.Sems.SemsComPluginTypes.SemsPublishedDataType dataType, Obrotro.Euem.Sems.SemsComPluginTypes.SemsPublishedDataParameter[] parameters) { }
            public void SemsKeepAlive() { }
            public void SemsTerminationNotification() { }
        }
    }
}
