using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Description;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.COMServer;
using Obrotro.Portica.UnmanagedUtils;

namespace Obrotro.Portica
{
    /// <summary>
    /// Entry point and process-wide setup for the service host. With no switch the process runs as
    /// the Windows service; with a switch it performs one install action and exits.
    /// </summary>
    internal class Service
    {
        private static ExitHandlers exhs;
        /// <summary>
        /// Exit code is 0 on success and 1 on failure. Tracing is configured first so that every
        /// later step, including a failed COM server start, is logged.
        /// </summary>
        private static int Main(string[] args)
        {
            FunctionTrace.MaxLevel = FunctionTraceLevel.Full;
            FunctionTrace.InitCDF(typeof(PorticaCDFModule), 9u);
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //Instantiate the COM server
            Guid classIID = Guid.Empty;
            // If the COM server cannot be initialized, the process exits with 1 before any switch
            // is handled, so install and uninstall also need a working COM server.
            if (!Server.instance.Initialize(classIID))
            {
                ft.Exit();
                return 1;
            }
			
            // Instantiate the exit handler, which is given any unhandled exception
            // before the process terminates
            exhs = Single<ExitHandlers>.instance;
            // The unhandled-exception handler is attached only after exhs is assigned, because the
            // handler calls exhs.Handle.
            AppDomain ad = AppDomain.CurrentDomain;
            ad.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            // Continue on as per normal.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\PortICA\\Install");

            // If the key or the Location value is missing, the current directory is left as the
            // process received it.
            if (regKey != null)
            {   // Set current directory to the installation directory.  This will normally equal  
                // %ProgramFiles%/Obrotro/Portica but it's possible that the Portica installation 
                // bits have been copied to a random location.  This allows that to happen successfully.
                string installLocation = (string)regKey.GetValue("Location");

                if (installLocation != null)
                {
                    ft.Log("Current directory:{0}", installLocation);
                    // Relative paths used later resolve against this folder, so this must happen
                    // before the service or installer runs.
                    Environment.CurrentDirectory = installLocation;
                }
            }

            // Keep TRACE output visible, since the dll's use it for error logging
            Trace.AutoFlush = true; 

            int exitCode = 0;
            PorticaService service = new PorticaService();
            int iServiceUserIndex = 0;
            // Switches are checked in this order, and only the first match is acted on. For
            // example, "-uninstall -install" installs.
            if (Array.IndexOf(args, "-install") >= 0)
            {
                if (!Install())
                    exitCode = 1;
            }
                
            else if (Array.IndexOf(args, "-uninstall") >= 0)
            {
                if (!Uninstall())
                    exitCode = 1;
            }

            else if ((iServiceUserIndex = Array.IndexOf(args, "-addservice")) >= 0)
            {
                // Nothing to do on pre Windows Vista OS
                if (Environment.OSVersion.Version.Major < 6)
                    return 0;

                // The service name must follow "-addservice". If it is the last argument,
                // args[iServiceUserIndex + 1] throws IndexOutOfRangeException, which is not caught
                // here.
                ft.Log(String.Format("adding service {0}", args[iServiceUserIndex + 1]));
                try
                {
                    // Give the service an unrestricted service SID
                    ServiceControl.AddServiceSid(args[iServiceUserIndex + 1],
                        ServiceControl.SERVICE_SID_TYPE.SERVICE_SID_TYPE_UNRESTRICTED);
                }
                catch (PorticaInstallException pe)
                {
                    ft.Except(pe);
                    exitCode = 1;
                }
            }
            else
            {
                ft.Log("Start service");
                // ServiceBase.Run blocks until the service stops. That is why the code after this
                // branch runs only after shutdown.
                ServiceBase[] ServicesToRun = { (ServiceBase)service };
                ServiceBase.Run(ServicesToRun); // Fires OnStart
            }
            // Still here : Service has been stopped, since OnStop has returned
            ft.Exit();
            return exitCode;
        }

        /// <summary>
        /// Runs the assembly's installers. Commit happens only if Install succeeds, and any
        /// exception rolls back using the same savedState.
        /// </summary>
        private static bool Install()
          {

              FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
              bool status = false;

              // Must be non-null
              string[] args = new string[0];

              // Install, Commit and Rollback must share this dictionary, because the installers
              // record their state in it.
              IDictionary savedState = new Hashtable();
              AssemblyInstaller ai = 
                  new AssemblyInstaller(Assembly.GetExecutingAssembly(), args);

              try
              {
                  // A new install context is used for each run.
                  ai.UseNewContext = true;
                  ai.Install(savedState);
                  ai.Commit(savedState);
                  status = true;
              }
              catch (Exception e)
              {
                  if (ai != null)
                  {
                      ai.Context.LogMessage(Properties.Resources.Install_UnexpectedException);
                      ai.Context.LogMessage(String.Format("{0}: {1}", e.GetType(), e.Message));
                      ai.Rollback(savedState);
                  }
                  ft.Except(e);
              }
              ft.Exit();
              return status;
          }

        // Returns whether or not everything worked.  Errors/warnings are left
        // in the Windows event log
        //
        static bool Uninstall()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool status = false;

            string [] args = new string [0];
            IDictionary savedState = new Hashtable();

            AssemblyInstaller ai = new AssemblyInstaller(Assembly.GetExecutingAssembly(), args);

            try
            {
                ai.UseNewContext = true;
                ai.Uninstall(savedState);
                status = true;
            }
            catch (Exception e)
            {
                ai.Context.LogMessage(Properties.Resources.Uninstall_UnexpectedException);
                ai.Context.LogMessage(String.Format("{0}: {1}", e.GetType(), e.Message));
                ft.Except(e);
            }
            ft.Exit();
            return status;
        }

        /// <summary>
        /// Always terminates the process with exit code 1 after tracing and running the exit
        /// handlers. Trace.AutoFlush, set in Main, lets these lines reach their listeners before
        /// the exit.
        /// </summary>
        static void UnhandledExceptionHandler(
            object sender, UnhandledExceptionEventArgs args)
        {
            Exception ex = (Exception)args.ExceptionObject;
            Trace.WriteLine(String.Format("UnhandledException: {0}, message={1}, Source={2} Sender={3}",
            ex.GetType(), ex.Message, ex.Source, sender.ToString()), "Error");
            Trace.WriteLine(String.Format("Stacktrace {0}", ex.StackTrace), "Error");

            Trace.WriteLine(String.Format(
                "UnhandledException is fatal!!! Exiting the service process with exitcode of 1."),
                "Error");
            // Let the exit handler clean up before we exit the service
            exhs.Handle(ex);
            // Force process to terminate immediately
            Environment.Exit(1);
        }
    }
}
