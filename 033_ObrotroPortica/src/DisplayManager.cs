/*
 * Sends display commands and forwarded display data for one session to the display driver over a
 * named pipe. The pipe name is built from the session id. The pipe is opened lazily inside
 * UpdateDisplay and closed after any failed exchange, so the next call reconnects. Each message is
 * a size header followed by the payload. Control messages also wait for a one-word reply. Every
 * public entry point goes through UpdateDisplay, and all pipe state is guarded by m_displayLock,
 * which is reentrant, so nested locking from SwitchDisplayToLocal is allowed.
 */
using System;
using System.Threading;
using System.Reflection;

using Obrotro.Portica.ICA;
using Obrotro.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    /// <summary>
    /// This class encapsulates control/forwaring ioctl to the display driver
    /// </summary>
    internal class DisplayManager
    {
        #region Public Interface

        /// <summary>
        /// DisplayManager constructor
        /// </summary>
        public DisplayManager(uint sessionId)
        {
            // The timeouts are read fresh from the session parameters with locking and caching
            // turned off, replacing the field defaults of 5000, 5000 and 60000 ms.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Allocate for member variables

            m_sessionId = sessionId;
            // For example, session 3 gives the pipe name CTX_PORTICA_DISPLAY_3.
            m_displayPipeName = string.Format(c_DisplayPipeNameTemplate, m_sessionId); ;
            m_displayLock = new object();

            PicaSessionParametersAccessors psp = new PicaSessionParametersAccessors(GroupPolicy.Accessors.LockSetting.No, GroupPolicy.Accessors.CacheSetting.No);

            // The unchecked casts keep the bit pattern, so a negative setting becomes a large
            // unsigned value instead of throwing.
            m_connectTimeout = unchecked((uint)psp.PipeConnectTimeout);
            m_ioTimeout = unchecked((uint)psp.PipeIOTimeout);
            // The response timeout comes from the same PipeIOTimeout setting as the write timeout,
            // so the 60000 ms field default never applies once this constructor runs.
            m_ioResponseTimeout = unchecked((uint)psp.PipeIOTimeout);
            // When this service-wide switch is on, every timeout becomes uint.MaxValue and open
            // attempts are effectively unlimited. UpdateDisplay's unchecked int casts then turn
            // these timeouts into -1.
            if (PorticaService.DisablePicaSvcDisplayManagerTimeouts)
            {
                m_connectTimeout = uint.MaxValue;
                m_ioTimeout = uint.MaxValue;
                m_ioResponseTimeout = uint.MaxValue;
                m_pipeOpenRetries = int.MaxValue;
            }

            ft.Log("ConnectTimeout = {0}", m_connectTimeout);
            ft.Log("IOTimeout = {0}", m_ioTimeout);
            ft.Log("IOResponseTimeout = {0}", m_ioResponseTimeout);
            ft.Log("PipeOpenRetries = {0}", m_pipeOpenRetries);

            ft.Exit();
        }

        public bool Initialize()
        {
            return true;
        }

        public bool Close()
        {
            return true;
        }

        /// <summary>
        /// Use named pipes to talk to the display driver
        /// </summary>
        private void OpenPipe()
        {
            // Loops until the pipe opens or the retries run out, sleeping c_pipeOpenInterval after
            // each failure. With the default of 30 retries, `retry++ < 30` allows 30 attempts and
            // up to about 12 s of sleeping, plus each connect timeout. If every attempt fails,
            // m_display stays null and the caller must check it.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (m_displayLock)
            {
                if (m_display == null)
                {
                    int retry = 0;
                    while ((m_display == null) && (retry++ < m_pipeOpenRetries))
                    {
                        m_display = NamedPipeClient.Open(m_displayPipeName, PIPE_MODE.NONE, FILE_FLAGS.FILE_FLAG_OVERLAPPED, (int)m_connectTimeout);
                        if (m_display == null)
                        {
                            ft.Log("Named pipe open failed.  Sleeping...");
                            Thread.Sleep(c_pipeOpenInterval);
                        }
                    }
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Close the named pipe with the display driver
        /// </summary>
        private void ClosePipe()
        {
            // Setting m_display to null is what makes the next OpenPipe reconnect.
            lock (m_displayLock)
            {
                if (m_display != null)
                {
                    m_display.Dispose();
                    m_display = null;
                }
            }
        }

        /// <summary>
        /// switch display to local
        /// </summary>
        public bool SwitchDisplayToLocal()
        {
            return SwitchDisplayToLocal(true);
        }

        /// <summary>
        /// Sends the switch-to-local control message and waits for the driver's reply. It emits
        /// stress events before the send and after a success only. The pipe is closed afterwards
        /// whether or not the switch succeeded.
        /// </summary>
        public bool SwitchDisplayToLocal(bool restoreConsole) 
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool status = false;

            lock (m_displayLock)
            {
                // restoreConsole is sent as 1 or 0 in the native structure.
                using (UnmanagedBuffer msg = UnmanagedBuffer.AllocCopy(new ICA_DISPLAY_SET_TO_LOCAL { Cmd = ICA_CHANNEL_COMMAND.SWITCH_LOCAL, restoreConsole = restoreConsole ? (uint)1 : 0 }, MethodBase.GetCurrentMethod()))
                {
                    CDE.IcaStressEvent.SwitchDisplayToLocal(m_sessionId, restoreConsole ? 1 : 0);

                    status = UpdateDisplay(msg, true, true);

                    if (status == false)
                    {
                        ft.Log(FunctionTraceLevel.Error, "Error from UpdateDisplay to switch to Local");
                    }
                    else
                    {
                        CDE.IcaStressEvent.SwitchDisplayToLocalComplete(m_sessionId, restoreConsole ? 1 : 0);
                    }

                    ClosePipe();
                }
            }

            ft.Exit();

            return status;
        }

        /// <summary>
        /// This is used for reconnect
        /// The client will have to update its screen using this function
        /// </summary>
        /// <returns></returns>
        public bool RedrawScreen(ICA_REDRAW_SCREEN msg)
        {
            // Serializes the redraw message into an unmanaged buffer of msg.Size bytes and sends
            // it as a control message, waiting for a reply.
            bool status = false;

            using (UnmanagedBuffer data = new UnmanagedBuffer(msg.Size, MethodBase.GetCurrentMethod()))
            {
                msg.ToUnmanagedBuffer(data);
                status = UpdateDisplay(data, true, true);
            }

            return status;
        }

        /// <summary>
        /// This function redraws a section of a session's screen
        /// </summary>
        /// <returns></returns>
        public bool RedrawExtendedRectangle(UnmanagedBuffer data)
        {
            // Sent as data, so it is dropped when the session container is empty, and no reply is
            // awaited.
            return UpdateDisplay(data, false, false);
        }

        /// <summary>
        /// This function forwards a display IOCTL to the display driver.
        /// </summary>
        public bool FowardDisplayIoctl(UnmanagedBuffer data) 
        {
            return UpdateDisplay(data, false, false);
        }

        /// <summary>
        /// Private method to forward IOCTLs to NT. The caller should pre-allocate
        /// the data structure for the lpInBuffer and the size of the passed in data
        /// structures
        ///
        /// control   is a flag indicating control versus data
        /// </summary>
        private bool UpdateDisplay(UnmanagedBuffer data, bool control, bool blockForReply)
        {
            // Returns true when the exchange succeeds, and also when a data message is dropped. It
            // returns false when the pipe cannot be opened or any write, read or reply fails.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            bool status = true;

            lock (m_displayLock)
            {
                // Control messages are always sent. Data messages are sent only when the shared
                // session container holds something; otherwise they are discarded and status stays
                // true.
                if (!Single<LockedContainer<IcaSession>>.instance.IsEmpty() || control)
                {
                    OpenPipe();  // impl to manage disconnections

                    // default status to failure
                    status = false;
                    if (m_display == null)
                    {
                        ft.Log(FunctionTraceLevel.Error, "DisplayManager unavailable");
                    }
                    else
                    {
                        // Form Message
                        MsgSize size = new MsgSize(data.Length);
                        // The length header goes out first so the reader knows how many payload
                        // bytes follow. The payload is skipped if the header write fails.
                        using (UnmanagedBuffer length = UnmanagedBuffer.AllocCopy(size, MethodBase.GetCurrentMethod()))
                        {
                            status = m_display.Write(length, unchecked((int)m_ioTimeout));
                        }

                        if (status)
                        {
                            status = m_display.Write(data, unchecked((int)m_ioTimeout));
                        }

                        // Only callers passing blockForReply read back a uint reply, where 0
                        // (Success) means the driver accepted the message.
                        if (blockForReply)
                        {
                            if (status)
                            {
                                uint Reply = 0;   // 0 - success, 1 - failure

                                status = m_display.Read(ref Reply, unchecked((int)m_ioResponseTimeout));
                                if (status)
                                {
                                    ft.Log("Display manager reply={0}", (DisplayManagerResult)Reply);
                                    status = (Reply == (uint)DisplayManagerResult.Success);
                                }
                            }
                        }

                        // Done with ioctl.
                        if (!status)
                        {
                            // Any failure drops the pipe so that the next call opens a fresh
                            // connection instead of reusing a broken one.
                            ClosePipe();
                        }
                    }
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Summary, "SessionManager dumping IOCTL.");
                }
            }

            ft.Exit();
            return status;
        }

        #endregion Public Interface

        #region Private Members
        /// <summary>
        /// Values of the uint reply read from the driver in UpdateDisplay.
        /// </summary>
        private enum DisplayManagerResult
        {
            Success = 0,
            Error = 1,
        };

        /// <summary>
        /// Delay between failed pipe open attempts in OpenPipe.
        /// </summary>
        private const int c_pipeOpenInterval = 400; // milliseconds

        private const string c_DisplayPipeNameTemplate = @"CTX_PORTICA_DISPLAY_{0}";

        // Synchronization 
        private object m_displayLock;

        // Endpoints
        private NamedPipeClient m_display = null;

        /// <summary>
        /// Session this manager serves; it fills the pipe name and the stress events.
        /// </summary>
        private uint m_sessionId;

        /// <summary>
        /// Field defaults are replaced in the constructor by the session parameters, or by the max
        /// values when timeouts are disabled.
        /// </summary>
        private uint m_connectTimeout = 5000;
        private uint m_ioTimeout = 5000;
        private uint m_ioResponseTimeout = 60000;
        /// <summary>
        /// Only the constructor's disable-timeouts path changes this retry count.
        /// </summary>
        private int m_pipeOpenRetries = 30;

        private readonly string m_displayPipeName;

        #endregion Private Members
    }
}
