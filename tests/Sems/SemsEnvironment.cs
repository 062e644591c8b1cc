using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Service;
using Obrotro.Euem.Sems.Service.ComHosting;
using Obrotro.Euem.Sems.Service.Smc;
using Obrotro.Euem.Sems.Service.SystemIntegrationClasses;
using Obrotro.Euem.Sems.Service.Wts;

namespace Tests.Sems
{
    /// <summary>
    /// The SEMS library wired as SemsService.OnStart wires it, past the plug-in licence check: the
    /// object factory and the COM instance that the ICA stack calls. The SMC stand-in reads its
    /// session records from a folder of this environment.
    /// </summary>
    sealed class SemsEnvironment : IDisposable
    {
        /// <summary>One folder for the whole test run, since the stand-in reads it from the process environment.</summary>
        static readonly string SmcFolder = Path.Combine(Path.GetTempPath(), "sems-smc-" + Guid.NewGuid().ToString("N"));
        readonly List<string> smcFiles = new List<string>();
        public readonly SemsObjectFactory Factory;
        public readonly ISemsService Service;

        public SemsEnvironment()
        {
            if (!Directory.Exists(SmcFolder))
            {
                Directory.CreateDirectory(SmcFolder);
                Environment.SetEnvironmentVariable("CTXSMC_DATA_DIR", SmcFolder);
            }
            var trace = SEMSTracer.CDFTrace;
            Factory = new SemsObjectFactory(new SemsExternalTraceForCdf(trace), new Win32EventLog(Obrotro.Euem.Sems.Service.SemsService.SemsEventLogName, Obrotro.Euem.Sems.Service.SemsService.SemsEventLogIdOffset),
                new ComClassFactory(), new Win32RegistryAccess(), new SmcServer(trace), new TimestampSource(),
                new ExternalDeviceSupport(trace), new DriveQuery(trace), new ExternalWtsSupport(trace));
            Service = (ISemsService)Factory.CreateSemsComInstance();
        }

        /// <summary>The SMC driver's records of one session (format: stubs/native/ctxsmcapi.c).</summary>
        public void WriteSmcSession(uint sessionId, string records)
        {
            string file = Path.Combine(SmcFolder, sessionId.ToString());
            File.WriteAllText(file, records);
            smcFiles.Add(file);
        }

        /// <summary>Waits until the processing queue has run every queued call.</summary>
        public void WaitForQueue()
        {
            Assert.True(Factory.SingletonIMethodCallProcessingQueue.EmptyQueueWaitHandle.WaitOne(10000), "queue did not drain");
        }

        public void Dispose()
        {
            Factory.Dispose();
            smcFiles.ForEach(File.Delete);
        }
    }

    class PerformanceCallback : ISemsPerformanceCallback
    {
        public uint? RoundtripPeriod;
        public void SetIcaRoundtripPeriod(uint period) { RoundtripPeriod = period; }
        public void SetUnresponsiveApplicationCheckPeriod(uint period) { }
        public void SetIcaRoundtripMeasureWhenIdle(bool enabled) { }
    }

    class StartupCallback : ISemsServerStartupCallback
    {
        public uint? TimeLimit;
        public void ProcessStarted(uint cookie, uint processId) { }
        public void SetApplicationLaunchTimeLimit(uint timeLimit) { TimeLimit = timeLimit; }
    }
}
