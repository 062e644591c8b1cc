/*
 * Runs PicaSvc.exe as a separate mono-service process whose registry, event log and lock file live
 * in a fresh temporary directory. The test watches the process's redirected standard output and
 * the kernel's TCP listen table, then stops the process with SIGTERM. The start check and the stop
 * check both read the same collected output lines.
 */
extern alias portica;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using portica::Obrotro.Portica;
using Xunit;

namespace Tests.PorticaSdk
{
    /// <summary>
    /// PicaSvc as the README starts it: under mono-service, with its own registry seeded from
    /// stubs/portica/registry, then stopped with SIGTERM.
    /// </summary>
    public class PicaSvcServiceTests
    {
        [Fact]
        public void StartsBuildsTheConsoleStateMachineAndStops()
        {
            string bin = Path.GetDirectoryName(typeof(PorticaService).Assembly.Location);
            string run = Path.Combine(Path.GetTempPath(), "picasvc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(run);
            // --no-daemon keeps the service in the foreground, so the started Process is the
            // service itself and its Id can receive SIGTERM. The lock file is per run directory,
            // so separate runs do not collide.
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(run, "lock") + " PicaSvc.exe")
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Registry and event log go under the run directory, so the machine's own Mono
            // registry is not touched. Trace output is routed to standard output, where the state
            // machine lines are read.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(run, "reg");
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(run, "eventlog");
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            info.EnvironmentVariables["WTS_CONSOLE_SESSION"] = "0";
            string output = string.Empty;
            using (Process service = Process.Start(info))
            {
                // Standard error is drained and discarded, so a full error pipe cannot stall the
                // service.
                service.ErrorDataReceived += (sender, e) => { };
                service.BeginErrorReadLine();
                var lines = new System.Collections.Concurrent.BlockingCollection<string>();
                service.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
                service.BeginOutputReadLine();
                try
                {
                    // Started: the console session's state machine is built and the SDK is up.
                    Assert.True(PicaSvcInProcess.WaitFor(() => PicaSvcInProcess.IsListening(11167), 90), "the SDK did not open");
                    Assert.Contains(lines.ToArray(), line => line.Contains("XpMainFsm(0):State = ConLoggedOut added"));
                    Assert.False(service.HasExited);
                }
                finally
                {
                    // Sent in finally so that the process is stopped even when an assertion above
                    // fails.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                }
                Assert.True(service.WaitForExit(60000), "PicaSvc did not stop");
                output = string.Join("\n", lines.ToArray());
            }
            // Stopped: the console's machine, logged out, takes the service stop to its final state; the SDK closes.
            Assert.Contains(output.Split('\n'), line => line.Contains("XpMainFsm(0):Transition") && line.Contains("ConLoggedOut") && line.Contains("Final"));
            // The run directory is deleted only after every assertion has passed.
            Assert.False(PicaSvcInProcess.IsListening(11167));
            Directory.Delete(run, true);
        }
    }
}
