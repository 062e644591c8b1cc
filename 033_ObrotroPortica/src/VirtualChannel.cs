/*
 * Wraps one ICA channel opened on a connection, with an optional overlapped read loop and a device
 * control path. A channel is chosen either by class or as a named VIRTUAL channel. The expected
 * order is construct, Open, then QueueRead to start an asynchronous read. When Event is signaled,
 * the owner calls OnReadComplete, which hands the received bytes to the read delegate and queues
 * the next read unless the delegate returns false. Disposal releases the channel, then the
 * overlapped structure and the buffer.
 */
using System;
using System.Threading;
using System.Reflection;

using Obrotro.Utils;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.ICA;
using static Obrotro.Portica.ICA.Ioctl;

namespace Obrotro.Portica
{
    internal class VirtualChannel : SafeDispose
    {
        //=========================================================================
        // Disposable Object State
        //=========================================================================
        IcaChannel                  m_channel;
        SafeOverlapped              m_overlapped;
        UnmanagedBuffer             m_buffer;
        CHANNELCLASS                m_channelClass;
        string                      m_channelName;
        // Called when channel IO is received
        public delegate bool IODelegate(UnmanagedBuffer data);
        IODelegate                  m_readDelegate;

        public VirtualChannel(CHANNELCLASS channelClass, IODelegate readDelegate, UInt32 bufferSize)
        {
            m_channelClass = channelClass;
            m_channelName = "";
            m_readDelegate = readDelegate;
            // With a bufferSize of 0, no overlapped structure or buffer is made, so Event,
            // QueueRead and OnReadComplete must not be used, and the channel serves only
            // DeviceIoControl.
            if (bufferSize > 0)
            {
                m_overlapped = new SafeOverlapped();
                m_buffer = new UnmanagedBuffer(bufferSize, MethodInfo.GetCurrentMethod());
            }
        }

        public VirtualChannel(string channelName, IODelegate readDelegate, UInt32 bufferSize)
        {
            // Named channels are always opened with the VIRTUAL class.
            m_channelClass = CHANNELCLASS.VIRTUAL;
            m_channelName = channelName;
            m_readDelegate = readDelegate;
            if (bufferSize > 0)
            {
                m_overlapped = new SafeOverlapped();
                m_buffer = new UnmanagedBuffer(bufferSize, MethodInfo.GetCurrentMethod());
            }
        }

        public EventWaitHandle Event => m_overlapped.Event;

        public bool Open(IcaConnection connection)
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            funct.Log("Class:{0} Name:{1}", m_channelClass, m_channelName);
            m_channel = connection.OpenChannel(m_channelClass, m_channelName);

            funct.Exit();
            // Success means OpenChannel returned a channel. On failure m_channel stays null and
            // DeviceIoControl returns false.
            return (null != m_channel);
        }

        public void QueueRead()
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            UInt32 actual = 0;
            if (! Kernel32.ReadPtr(m_channel.Handle, m_buffer.Address, m_buffer.Size, ref actual, m_overlapped.Native))
            {
                Error error = Error.Last;
                // ERROR_IO_PENDING means the read was queued and will complete through the
                // overlapped event, so only other errors are traced.
                if (Error.ERROR_IO_PENDING != error.Code)
                {
                    funct.Log("Channel:{0} {1} Error:{2} {3}", m_channelClass, m_channelName, error.Code, error.Text);
                }
            }

            funct.Exit();
        }

        public void OnReadComplete()
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            UInt32 actual = 0;
            // When the result fails, no new read is queued, so the read loop stops until QueueRead
            // is called again.
            if (! m_overlapped.GetResult(m_channel.Handle, false, ref actual))
            {
                Error error = Error.Last;
                funct.Log("Error:{0} {1}", error.Code, error.Text);
            }
            else
            {
                funct.Log("bytes:{0}", actual);
                // Length is set to the bytes received so the delegate sees only this read: a
                // 4096-byte buffer that receives 100 bytes is passed with Length 100.
                m_buffer.Length = actual;
                bool queue = true;
                if (null != m_readDelegate)
                {
                    // The next QueueRead reads into this same buffer, so the delegate must finish
                    // with the data before it returns true.
                    queue = m_readDelegate(m_buffer);
                }
                if (queue)
                {
                    QueueRead();
                }
            }

            funct.Exit();
        }

        public bool DeviceIoControl(IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bReturn = false;
            if (null != m_channel)
            {
                bReturn = m_channel.DeviceIoControl(code, ibuff, obuff);
            }

            funct.Exit("IOCTL:{0} Return:{1}", code, bReturn);
            return bReturn;
        }

        //----------------------------------------------------------
        // Dispose
        //----------------------------------------------------------
        protected override void SafeDisposeObj(bool disposing)
        {
            FunctionTrace funct = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (disposing)
            {
                funct.Log(FunctionTraceLevel.Summary, "VirtualChannel.Dispose {0}{1}", m_channelClass, m_channelName);

                m_channelName = null;
                m_readDelegate = null;
            }

            // These members are released whether or not disposing is true. The channel goes first,
            // so it is gone before the overlapped structure and buffer used by its reads are
            // freed.
            if (null != m_channel)
            {
                m_channel.Dispose();
                m_channel = null;
            }

            // Release the overlapped structure
            if (null != m_overlapped)
            {
                m_overlapped.Dispose();
            }

            // Release the read buffer
            if (null != m_buffer)
            {
                m_buffer.Dispose();
            }

            funct.Exit();
        }
    }
}
