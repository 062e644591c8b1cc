using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Security.Cryptography;

using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol.Controller;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Threading;
using Obrotro.FENVAVEL.EventLog;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Provides the connection between a worker and the XDCF/Workstation Agent deployment
    /// </summary>
    public class ServerConnection : IServerConnection, IDisposable
    {
        private readonly string m_registrarLocation;
        private readonly string m_controllerName;
        private readonly IRegistrar m_channel;
        private readonly ITimerFactory m_timerFactory;
        private string m_connectionId;
        private ITimer m_timer;
        private int m_SavedHeartbeatPeriod;

        /// <summary>
        /// Handler that is called to inform listeners that the connection has a permanent problem.
        /// Implemented as an event to avoid concurrency issues with multiple threads.
        /// </summary>
        public event EventHandler HeartbeatFailure;

        // true if object has been disposed 
        private IWorkerStateCache m_workerStateCache;
        private bool m_disposed;

        /// <summary>
        /// Constructor. Use this to create a server interface object that will support catalog registration and other functions.
        /// </summary>
        /// <param name="cache">Cache object for this worker process</param>
        /// <param name="registrarLocation">Location of the registrar</param>
        /// <param name="controllerName">Name for displaying a controller in event log messages</param>
        /// <param name="channel">Channel to use</param>
        public ServerConnection( IWorkerStateCache cache, string registrarLocation, string controllerName, IRegistrar channel )
            : this( cache, registrarLocation, controllerName, channel, new Win32TimerFactory() )
        {
        }

        /// <summary>
        /// Constructor VisibleForTesting
        /// </summary>
        internal ServerConnection( IWorkerStateCache cache, string registrarLocation, string controllerName, IRegistrar channel, ITimerFactory timerFactory )
        {
            if ( cache == null )
            {
                throw new ArgumentNullException( "cache" );
            }
            if ( registrarLocation == null )
            {
                throw new ArgumentNullException( "registrarLocation" );
            }
            if ( timerFactory == null )
            {
                throw new ArgumentNullException( "timerFactory" );
            }

            m_registrarLocation = registrarLocation;
            m_channel = channel;
            m_timerFactory = timerFactory;
            m_workerStateCache = cache;

            // A null or empty display name falls back to the registrar location, so event log
            // messages always name the controller somehow.
            if ( String.IsNullOrEmpty( controllerName ) )
            {
                m_controllerName = m_registrarLocation;
            }
            else
            {
                m_controllerName = controllerName;
            }

            // we need to come up with unique id to give to controller and valid for the duration of the 'connection'
            // XDCF didn't need this because each connection normally appears in brokering as a different thread
            // in WA the worker is also the connection so we create both a secure random 8 byte string and the 
            // worker SID as a string, then catenate them with a time of creation to make the controllerId we use 
            RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider();
            byte[] randomBytes = new byte[8];
            rngProvider.GetBytes( randomBytes );

            // Format is "<computer SID>:<16 uppercase hex digits>:<ticks>". Each of the 8 random
            // bytes becomes two hex digits.
            StringBuilder connectionIdString = new StringBuilder();
            connectionIdString.Append( cache.ADProvider.FindThisComputerSid() );
            connectionIdString.Append( ":" );
            foreach ( byte b in randomBytes )
            {
                connectionIdString.Append( b.ToString( "X2", CultureInfo.InvariantCulture ) );
            }
            connectionIdString.Append( ":" );
            // uniqify with time of creation
            connectionIdString.Append( timerFactory.Now.Ticks );
            m_connectionId = connectionIdString.ToString();
        }

        /// <summary>
        /// Connection ID for All Communications with a specific controller
        /// </summary>
        public string ConnectionId
        {
            get
            {
                return m_connectionId;
            }
        }

        /// <summary>
        /// Provides access to the registrar location string
        /// </summary>
        public string RegistrarLocation
        {
            get
            {
                return m_registrarLocation;
            }
        }

        /// <summary>
        /// Accessor
        /// </summary>
        public IRegistrar Channel
        {
            get
            {
                return m_channel;
            }
        }

        /// <summary>
        /// Begin the heartbeat process.
        /// </summary>
        /// <param name="intervalMillis">how often the AgentService should send a Heartbeat.</param>
        /// <param name="id">id to include in the Hearbeat</param>
        [SuppressMessage( "Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId = "System.InvalidOperationException.#ctor(System.String)" )]
        public void StartHeartbeat( int intervalMillis, string id )
        {
            lock ( this )
            {
                // Only one timer may exist at a time, so call StopHeartbeat before starting again.
                if ( m_timer != null )
                {
                    throw new InvalidOperationException( "Heartbeat is already operational" );
                }
                // The saved interval lets SendHeartbeat restart the timer only when the server
                // asks for a different period.
                m_SavedHeartbeatPeriod = intervalMillis;
                m_timer = m_timerFactory.CreateTimer( SendHeartbeat, id, intervalMillis, intervalMillis );
            }
        }

        /// <summary>
        /// Stop any heartbeats.
        /// </summary>
        public void StopHeartbeat()
        {
            // Shares the lock with StartHeartbeat so a restart from the timer callback and a
            // concurrent stop do not interleave on m_timer. With no timer running, this only
            // clears the field.
            lock ( this )
            {
                if ( m_timer != null )
                    m_timer.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Send a Ping Message
        /// </summary>
        /// <param name="state">message to send.</param>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to stop all IO type exceptions propagating" )]
        private void SendHeartbeat( object state )
        {
            // Stays false on rejection and on any exception, so the finally block raises
            // HeartbeatFailure in both cases.
            bool pingSuccess = false;
            try
            {
                Reply response = m_channel.Ping((string)state );
                // Once a reply is accepted, a later failure such as a timer restart throwing is
                // logged but raises no HeartbeatFailure.
                pingSuccess = response.Result;
                if ( !response.Result )
                {
                    Log.TraceErr( "Heartbeat to {0} rejected", m_registrarLocation );
                    m_workerStateCache.EventLogManager.DetectedWarning( EventLogGroup.PerControllerRegistration( m_registrarLocation ),
                        MessageEnum.SentHeartbeatReceivedRejection, m_controllerName );
                    try
                    {
                        // Blow away existing state values as the cached state does not match the controller
                        m_workerStateCache.DeleteData( "Workstation.StateValues" );
                    }
                    catch ( KeyNotFoundException )
                    {
                        // Cached state does not exist which is expected as nothing has written state for a while, 
                        // i.e. the computer has not registered. Ignore it as it is not the result of the delete failing.
                    }
                    // Skips the period check. The finally block still runs and notifies listeners.
                    return;
                }
                // The timer runs at half the server's period, so a server period of 60000 ms gives
                // a 30000 ms interval. Integer division turns 60001 into 30000 as well.
                int newPeriod = response.HeartbeatPeriod / 2;
                if ( newPeriod != m_SavedHeartbeatPeriod )
                {
                    // setting the period has no effect, so need to destroy and create the timer
                    StopHeartbeat();
                    // StartHeartbeat throws while a timer exists, so StopHeartbeat must run first.
                    // The pings keep the id the heartbeat was started with.
                    StartHeartbeat( newPeriod, (string)state );
                    Log.TraceMsg( "SendHeartbeat: Heartbeat interval changed to {0}", newPeriod );
                }
            }
            catch ( Exception ex )
            {
                // Any exception, including a null reply, is logged and reported as a warning
                // rather than leaving the timer callback.
                Log.TraceErr( "Heartbeat to {0} failed: {1}", m_registrarLocation, ex );
                m_workerStateCache.EventLogManager.DetectedWarning( EventLogGroup.PerControllerRegistration( m_registrarLocation ),
                    MessageEnum.SendHeartbeatFailure, m_controllerName, ex.Message, ex.GetType() );
            }
            finally
            {
                if ( !pingSuccess && HeartbeatFailure != null )
                {
                    HeartbeatFailure( this, new EventArgs() );
                }
            }
        }

        /// <summary>
        /// Dispose pattern method
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Dispose pattern protected method
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            Log.TraceEntryExit( "disposing server connection {0}", m_registrarLocation );
            // m_disposed makes repeated Dispose calls do nothing beyond tracing.
            if ( disposing && !m_disposed )
            {
                // The timer is stopped before the channel is closed so no further ticks are set up
                // against a closing channel.
                StopHeartbeat();
                // The channel may not be a WCF client channel. In that case nothing is closed
                // here.
                IClientChannel cc = m_channel as IClientChannel;
                if ( cc != null )
                {
                    try
                    {
                        cc.Close();
                    }
                    catch ( CommunicationException cex )
                    {
                        Log.TraceErr( "Dispose of {0} failed: {1}", m_registrarLocation, cex );
                        // Close fails on a faulted channel or when it times out. Abort then tears
                        // the channel down without the graceful close exchange.
                        cc.Abort();
                    }
                    catch ( TimeoutException tex )
                    {
                        Log.TraceErr( "Dispose of {0} failed: {1}", m_registrarLocation, tex );
                        cc.Abort();
                    }
                }
                m_disposed = true;
            }
            Log.TraceEntryExit( "server connection {0} disposed", m_registrarLocation );
        }
    }
}
