using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    /// <summary>
    /// Only Bind and Unbind do any work; each sends one command to the audio service's named pipe.
    /// </summary>
    class AudioRedirector : SafeDispose, IVirtualChannelControl
    {
        const String AudioServiceName = "CtxAudioSrv";
        const String AudioPipeName = "CtxAudioServerPipe";
        /// <summary>
        /// Used as the timeout for both opening the pipe and writing to it.
        /// </summary>
        const int PipeTimeout = 1000; //ms

        // Audio Command ID
        enum AudioCommandId : uint
        {
            /// <summary>
            /// These values travel in the pipe message, so renumbering them changes what the audio
            /// service receives.
            /// </summary>
            LogonConnect = 1,
            LogoffDisconnect
        };

        // Audio Connect Info
        [StructLayout( LayoutKind.Sequential )]
        struct AudioConnectInfo
        {
            public uint sessionId;
            public uint logon;
        };

        // Audio Disconnect Info
        [StructLayout( LayoutKind.Sequential )]
        struct AudioDisconnectInfo
        {
            public uint sessionId;
            public uint logoff;
        };

        // Audio Command 
        [StructLayout( LayoutKind.Explicit )]
        struct AudioCommand
        {
            /// <summary>
            /// The command id takes 4 bytes at offset 0. The connect and disconnect payloads
            /// overlay each other at offset 4 and have the same shape of two uints, so every
            /// message is 4 + 8 = 12 bytes.
            /// </summary>
            [FieldOffset( 0 )]
            public AudioCommandId commandId;
            [FieldOffset( 4 )]
            public AudioConnectInfo connect;
            [FieldOffset( 4 )]
            public AudioDisconnectInfo disconnect;
        };

        /// <summary>
        /// IsAvailable: Return a bool indicating if the Audio Redirector is installed and available for this operating system.
        /// </summary>
        /// <returns>bool indicating if the Audio Redirector is installed and available.</returns>
        static public bool IsAvailable()
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodInfo.GetCurrentMethod() );
            bool available = false;

            try
            {
                ServiceController ctrl = new ServiceController( AudioServiceName );
                if (ctrl != null)
                {
                    // The value is unused. Reading Status queries the service control manager and
                    // throws when the service does not exist, and that throw is the test.
                    ServiceControllerStatus status = ctrl.Status;   // May throw exception 

                    available = true; // As long as we get here the service exists and is available.
                }
            }
            catch (ArgumentException e)
            {
                trace.Log(FunctionTraceLevel.Summary, "Exception:{0}", e.ToString());
                // The service isn't available.
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                trace.Log(FunctionTraceLevel.Summary, "Exception:{0}", e.ToString());
                // The service isn't available.
            }
            catch (InvalidOperationException)
            {
                // The service control manager throws InvalidOperationException for an unknown
                // service name.
                trace.Log(FunctionTraceLevel.Full, "AudioRedirector not installed");
            }
            catch (NotImplementedException)
            {
                // Mono has no service control manager to ask (ServiceController.Status): no such service.
                trace.Log(FunctionTraceLevel.Full, "AudioRedirector not installed");
            }

            trace.Exit("Result:{0}", available);
            return available;
        }

        public AudioRedirector()
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodInfo.GetCurrentMethod() );
            trace.Exit();
        }

        /// <summary>
        /// Start: This function does nothing as the audio redirector doesn't require start.
        /// </summary>
        /// <returns>true</returns>
        public bool Start()
        {
            return true;
        }

        /// <summary>
        /// Stop: This function does nothing as the audio redirector doesn't require stop.
        /// </summary>
        /// <returns>true</returns>
        public bool Stop()
        {
            return true;
        }

        /// <summary>
        /// Bind: Notify the Audio Service that a User has logged on.
        /// </summary>
        /// <param name="bindInfo">Structure containing the Id of the session that has been bound.</param>
        /// <returns>true if the host accepted the bind, false if it failed.</returns>
        public bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo)
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodInfo.GetCurrentMethod() );

            // Inform the audio service that a connect has occured
            AudioCommand cmd = new AudioCommand();
            cmd.commandId = AudioCommandId.LogonConnect;
            cmd.connect.sessionId = bindInfo.LogonId;
            // The payload carries session id and flag 1, read together with the command id.
            cmd.connect.logon = 1;
            bool retVal = SendAudioCommand(ref cmd);

            trace.Exit( "Result:{0}", retVal );
            return retVal;
        }

        /// <summary>
        /// Unbind: Notify the Audio Service that a User has left a session.
        /// </summary>
        /// <param name="unbindInfo">Structure containing the Id of the session that has been unbound.</param>
        /// <returns>true if the host accepted the unbind, false on error.</returns>
        public bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo)
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodInfo.GetCurrentMethod() );

            // Inform the audio service that a disconnect has occurred
            AudioCommand cmd = new AudioCommand();
            cmd.commandId = AudioCommandId.LogoffDisconnect;
            cmd.disconnect.sessionId = unbindInfo.LogonId;
            cmd.disconnect.logoff = 1;
            bool retVal = SendAudioCommand(ref cmd);

            trace.Exit( "Result:{0}", retVal );
            return retVal;
        }

        /// <summary>
        /// SetConfiguration: This function does nothing as the audio redirector doesn't require configuration.
        /// </summary>
        /// <returns>true</returns>
        public bool SetConfiguration()
        {
            return true;
        }

        /// <summary>
        /// SendAudioCommand: Write an audio command that has been structured to the atomic pipe.
        /// </summary>
        /// <param name="audioCommand">The parameter to be written to the pipe.</param>
        /// <returns>true if the data was successfully written in its entirety, false if any part of the write failed.</returns>
        private bool SendAudioCommand(ref AudioCommand audioCommand)
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodInfo.GetCurrentMethod() );
            bool operationSucceeded = false;

            // Message mode delivers the whole command as a single message. A null client means the
            // pipe could not be opened and counts as failure.
            using (NamedPipeClient pipeClient = NamedPipeClient.Open(AudioPipeName, PIPE_MODE.PIPE_TYPE_MESSAGE | PIPE_MODE.PIPE_READMODE_MESSAGE | PIPE_MODE.PIPE_WAIT, FILE_FLAGS.FILE_FLAG_OVERLAPPED, PipeTimeout))
            {
                if (pipeClient != null)
                {
                    trace.Log("{0} Opened", AudioPipeName);
                    if (pipeClient.Write( audioCommand, PipeTimeout ))
                        operationSucceeded = true;
                    else
                        trace.Log(FunctionTraceLevel.Summary, "Send AudioCommand failed");
                }
            }
            trace.Exit( "Result:{0}", operationSucceeded );
			return operationSucceeded;
        }

        /// <summary>
        /// Nothing to release, because each command opens and disposes its own pipe client.
        /// </summary>
        protected override void SafeDisposeObj(bool disposing)
        {
        }
    }
}
