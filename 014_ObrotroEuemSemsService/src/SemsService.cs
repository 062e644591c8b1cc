using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Service.ComHosting;
using Obrotro.Euem.Sems.Service.Smc;
using Obrotro.Euem.Sems.Service.SystemIntegrationClasses;
using Obrotro.Euem.Sems.Service.Wts;
using Win32Event = Obrotro.Euem.Sems.Service.SystemIntegrationClasses.Win32EventSupport;

namespace Obrotro.Euem.Sems.Service
{
    /// <summary>
    /// The EUEM server service executable. Handles the starting and stopping of the
    /// EUEM infrastructure.
    /// </summary>
    public class SemsService : ServiceBase
    {
        /// <summary>
        /// The name of the event log used to report EUEM server errors. We 
        /// initially use the MetaFrame event log, as EUEM errors are likely to
        /// only occur in MetaFrame environments. Also, the Uniserver will have
        /// been compiled past the point where new servers can deploy new event
        /// log categories, so this is required for NT4 EUEM environments too.
        /// </summary>
        internal const string SemsEventLogName = "MetaFrameEvents";

        /// <summary>
        /// The amount to offset the event ids written to the replacement event log so that
        /// they don't mix too much with Windows events in MetaFrameEvent log. This
        /// is only used till NT4-based environments go away. The offset has been chosen
        /// as an arbitarily high number and falls under the category of 'data error' in
        /// MetaFrameEvents compatibility dll. This data error category has the least
        /// level of user impact when messages with ids falling in this category gets logged.
        /// </summary>
        internal const long SemsEventLogIdOffset = 1320;

        /// <summary>
        /// These two fields are assigned only in OnStart, and stay null if the service never
        /// started.
        /// </summary>
        SemsController semsController;
        SemsObjectFactory objectFactory;

        /// <summary>
        /// Constructs a new instance of the service, takes no backing service
        /// name as the installer sets that up for us.
        /// </summary>
        public SemsService()
        {
	        // This call is required by the Windows.Forms Designer.
	        InitializeComponent();
        }
        
        protected override void OnStart(string[] args)
        {
            SEMSTracer.Trace("Service OnStart entry");

            // These two are created outside the try, so a failure here is not traced by the catch
            // below.
            INamedEventSupport namedEventSupport = new Win32Event();
            ISemsExternalTrace externalTrace = new SemsExternalTraceForCdf(SEMSTracer.CDFTrace);

            try
            {
                ISemsExternalEventLog externalEventLog = new Win32EventLog(SemsEventLogName, SemsEventLogIdOffset);

                ComClassFactory externalComRegistration = new ComClassFactory();
                
                ISemsExternalRegistryAccess externalRegAccess = new Win32RegistryAccess();

                ISemsExternalSmcProvider externalSmcProvider = new SmcServer(SEMSTracer.CDFTrace);
                
                ITimestampSource externalClockSource = new TimestampSource();
                IDeviceExternalSupport externalDeviceSupport = new ExternalDeviceSupport(SEMSTracer.CDFTrace);

                IExternalPathMapping externalPathMapping = new DriveQuery(SEMSTracer.CDFTrace);

                IExternalWtsSupport externalWtsSupport = new ExternalWtsSupport(SEMSTracer.CDFTrace);

                // This must run before ProductInformation.Product is read on the next line. It
                // reads through the registry access created just above.
                ProductInformation.Initialize(externalRegAccess);

                SEMSTracer.Trace("SEMS is running on product: {0}", ProductInformation.Product);

                objectFactory = new SemsObjectFactory(
                    externalTrace, 
                    externalEventLog, 
                    externalComRegistration, 
                    externalRegAccess, 
                    externalSmcProvider,
                    externalClockSource,
                    externalDeviceSupport,
                    externalPathMapping,
                    externalWtsSupport);

                semsController = new SemsController(objectFactory, namedEventSupport);
                // Start runs under the same lock that AcceptStartResult takes. A result reported
                // on another thread waits until Start returns. A result reported on this thread
                // re-enters the lock, since Monitor locks are reentrant.
                lock (semsController)
                {
                    semsController.Start(AcceptStartResult);
                }
            }
            catch (Exception e)
            {
                SEMSTracer.Trace("Service OnStart failed with exc: {0}", e);
                // Rethrowing makes the service control manager see the start as failed.
                throw;
            }
            SEMSTracer.Trace("Service OnStart exit");
        }

        /// <summary>
        /// Called by the controller with the outcome of Start. On false, Stop() makes the service
        /// control manager run OnStop.
        /// </summary>
        private void AcceptStartResult(bool startResult)
        {
            // This relies on semsController being assigned before Start is called.
            lock (semsController)
            {
                // If the start was not successful, stop the service.
                if (!startResult)
                {
                    Stop();
                }
            }
        }

        protected override void OnStop()
        {
            SEMSTracer.Trace("Service OnStop entry");
            // The controller is stopped and disposed before the factory it was built from.
            semsController.Stop();
            semsController.Dispose();
            objectFactory.Dispose();
            SEMSTracer.Trace("Service OnStop exit");
        }

        /// <summary>
        /// Dispose the service object
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose( bool disposing )
        {
            try
            {
                if (disposing)
                {
                    if(components != null)
                    {
                        components.Dispose();
                    }
                    // OnStop may already have disposed both objects, so their Dispose is reached a
                    // second time here. The null checks cover a service disposed without ever
                    // having started.
                    if (semsController != null)
                    {
                        semsController.Dispose();
                    }
                    if (objectFactory != null)
                    {
                        objectFactory.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
				
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// SEMSService
			// 
			this.AutoLog = false;
			this.ServiceName = "Obrotro Euem";
            this.components = null;
		}
		#endregion
    }
}
