using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

using Obrotro.Portica.UnmanagedUtils;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Unmanaged buffer guard exception is used if the guard around unmanaged memory should ever get overwritten.
    /// </summary>
    public class UnmanagedBufferGuardException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public UnmanagedBufferGuardException() : base() {}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">message to use for exception</param>
        public UnmanagedBufferGuardException(string message) : base(message) {}
    }

    /// <summary>
    /// Class to help manage unmanaged buffers and structures built from the buffers.
    /// </summary>
    public class UnmanagedBuffer : SafeDispose
    {
        /// <summary>
        /// Creates a default Unmanaged buffer for the given struct type but does not copy the structure data.
        /// </summary>
        /// <typeparam name="T">the struct type to determine size of buffer</typeparam>
        /// <param name="obj">the type of object to use to create buffer</param>
        /// <param name="source">the class that is creating the salloc</param>
        public static UnmanagedBuffer Alloc<T>(T obj, MethodBase source)
            where T : struct
        {
            // The length stays zero, so ToStructure fails until data is written through ToPtr or
            // Length is set.
            return new UnmanagedBuffer((uint)Marshal.SizeOf(obj), source);
        }

        /// <summary>
        /// Creates a default Unmanaged buffer for the given struct type and copies the given structure data.
        /// </summary>
        /// <typeparam name="T">the struct type to determine size of buffer</typeparam>
        /// <param name="obj">the type of object to use to create buffer</param>
        /// <param name="source">the class that is creating the salloc</param>
        public static UnmanagedBuffer AllocCopy<T>(T obj, MethodBase source)
            where T : struct
        {
            uint nSize = (uint)Marshal.SizeOf(obj);
            UnmanagedBuffer buffer = new UnmanagedBuffer(nSize, source);
            // The buffer is set as fully defined so the copied structure can be read back at once.
            if (buffer != null)
            {
                Marshal.StructureToPtr(obj, buffer.m_ptr, false);
                buffer.m_length = nSize;

                buffer.ValidateGuards();
            }

            return buffer;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="size">number of bytes to allocate</param>
        /// <param name="source">the class that is creating this allocation</param>
        public UnmanagedBuffer(uint size, MethodBase source)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full,
                "Size={0}, threadID={1}",
                size,
                Thread.CurrentThread.ManagedThreadId);

            // Kept only for guard and size error messages so a failure can be traced back to the
            // allocating method.
            m_source = string.Format("{0}.{1}", source.ReflectedType.FullName, source.Name);

            m_guard = 0xccccccccL;
            trace.Log("Using guard of: {0:X}", m_guard);

            m_size = size;
            // A zero size allocates nothing, leaves Address zero and disables guard checking.
            if (m_size > 0)
            {
                try
                {
                    // Narrowing to int means sizes above int.MaxValue wrap here before the
                    // allocation.
                    int nSize = (int)m_size;
                    if (m_guard != 0x00)
                    {
                        // Room for one 8-byte guard before and one after the caller's region, so a
                        // 16-byte request allocates 32 bytes.
                        nSize += 2 * Marshal.SizeOf(typeof(Int64));
                    }

                    m_frontGuardPtr = Marshal.AllocHGlobal(nSize);

                    if (m_guard != 0x00)
                    {
                        Marshal.WriteInt64(m_frontGuardPtr, m_guard);

                        // The rear guard sits right after the user region: front guard (8 bytes)
                        // plus m_size bytes. For a 16-byte buffer the block is 32 bytes and the
                        // rear guard starts at offset 24.
                        m_rearGuardPtr = (IntPtr)((Int64)m_frontGuardPtr + (Int64)(m_size + Marshal.SizeOf(typeof(Int64))));

                        Marshal.WriteInt64(m_rearGuardPtr, m_guard);
                    }

                    // Callers only ever see the address past the front guard; the front guard
                    // pointer is the one that owns the allocation and is passed to FreeHGlobal.
                    m_ptr = (IntPtr)((Int64)m_frontGuardPtr + Marshal.SizeOf(typeof(Int64)));
                }
                catch (OutOfMemoryException e)
                {
                    trace.Except(e);
                    throw;
                }
            }
            trace.Exit("Pointer={0:X}, threadID={1}", m_ptr.ToString(), Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// The address of the base of the buffer
        /// </summary>
        public IntPtr Address { get { return m_ptr; } }

        /// <summary>
        /// Size of the allocated buffer
        /// </summary>
        public uint Size { get { return m_size; } }

        /// <summary>
        /// Length of the defined length of the buffer. Can only grow smaller.
        /// </summary>
        public uint Length
        {
            get { return m_length; }
            // Clamped to the allocated size so ToStructure can never read into the rear guard.
            set { m_length = Math.Min(value, m_size); }
        }

        /// <summary>
        /// Checks the guards first, so reading this property throws if either guard has been
        /// overwritten rather than returning false.
        /// </summary>
        public bool Valid { get { ValidateGuards(); return (m_size > 0 && m_ptr != IntPtr.Zero); } }

        /// <summary>
        /// Property to say the contents shoudl be cleared before disposed.
        /// </summary>
        public bool SecureZeroMem
        {
            get { return m_bSecureZeroMem; }
            set { m_bSecureZeroMem = value; }
        }

        /// <summary>
        /// Method to get a structure of a particular type from the Unamanged buffer.
        /// </summary>
        /// <typeparam name="T">the structure type to get from the buffer</typeparam>
        /// <param name="index">the index of the bytes within the buffer to when looking for the structure</param>
        /// <param name="msg">the structure that was retrieved from the buffer</param>
        /// <returns>true if a structure could be pulled from the buffer</returns>
        public bool ToStructure<T>(uint index, ref T msg)
            where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            bool bResult = false;
            msg = new T();
            uint nSize = (uint)Marshal.SizeOf(msg);

            // Reads are bounded by the defined length, not the allocated size, so bytes never
            // written through ToPtr or AllocCopy cannot be read back. An index at or past the
            // length gives zero space.
            uint nSpace = index < m_length ? m_length - index : 0;
            if (nSize > nSpace)
            {
                trace.Log(FunctionTraceLevel.Summary, "Error, Allocate buffer too small - size={0}, space={1}, source={2}",
                    nSize,
                    nSpace,
                    m_source);
            }
            else
            {
                Int64 nPtr = m_ptr.ToInt64() + (Int64)index;
                object objData = Marshal.PtrToStructure((IntPtr)nPtr, typeof(T));
                if (objData != null)
                {
                    msg = (T)objData;
                    bResult = true;
                }
            }

            ValidateGuards();
            trace.Exit();

            return bResult;
        }

        /// <summary>
        /// Method to place a structure at the given offset into Unmanaged buffer.
        /// </summary>
        /// <typeparam name="T">the structure type to place into the buffer</typeparam>
        /// <param name="msg">the structure to copy into the buffer</param>
        /// <param name="index">the index of the bytes within the buffer to where to insert the structure</param>
        /// <returns>true if a structure could be placed within the buffer</returns>
        public bool ToPtr<T>(T msg, uint index)
            where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            bool bResult = false;
            uint nSize = (uint)Marshal.SizeOf(msg);

            // Writes are bounded by the allocated size, so a structure can extend the defined
            // length up to m_size but never reach the rear guard.
            uint nSpace = index < m_size ? m_size - index : 0;
            if (nSize > nSpace)
            {
                trace.Log("Error Buffer too small - size={0}, space={1}, source={2}",
                    nSize,
                    nSpace,
                    m_source);
            }
            else
            {
                Int64 nPtr = m_ptr.ToInt64() + (Int64)index;
                Marshal.StructureToPtr(msg, (IntPtr)nPtr, false);
                // The length grows to the end of this write but never shrinks, so a write at a
                // lower offset keeps the readable range of earlier writes.
                m_length = Math.Max(m_length, index + nSize);

                bResult = true;
            }

            ValidateGuards();
            trace.Exit();

            return bResult;
        }

        /// <summary>
        /// Method to verify the allocated space is safe
        /// </summary>
        private void ValidateGuards()
        {
            // Only 8-byte values are compared, so an overrun that rewrites a guard with its own
            // value goes unnoticed.
            if (m_guard != 0x00 && m_size > 0)
            {
                if (m_guard != Marshal.ReadInt64(m_frontGuardPtr))
                {
                    string szError = string.Format("Invalid front guard of {0:X} @ memory location {1:X}. Expected {2:X}. Source={3}",
                        Marshal.ReadInt64(m_frontGuardPtr),
                        m_frontGuardPtr.ToInt64(),
                        m_guard,
                        m_source);

                    // Thrown from every read, write and dispose path once a guard differs, so
                    // corruption surfaces at the next access.
                    throw new UnmanagedBufferGuardException(szError);
                }

                if (m_guard != Marshal.ReadInt64(m_rearGuardPtr))
                {
                    string szError =
                        string.Format("Invalid rear guard of {0:X} @ memory location {1:X}. Expected {2:X}. Source={3}",
                        Marshal.ReadInt64(m_rearGuardPtr),
                        m_rearGuardPtr.ToInt64(),
                        m_guard,
                        m_source);

                    throw new UnmanagedBufferGuardException(szError);
                }

            }
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full,
                "ThreadID={0}, disposing={1}, pointer={2:X}, size={3}",
                Thread.CurrentThread.ManagedThreadId, disposing, m_frontGuardPtr.ToInt64(), m_size);

            if (m_frontGuardPtr != IntPtr.Zero)
            {
                // Checked before freeing so an overrun is reported while the block is still
                // readable; a failed check throws and the block is not freed.
                ValidateGuards();
                // we don't do anything with the M_rearGuardPtr because everything is controlled by the front guard allocation

                try
                {
                    if (m_bSecureZeroMem)
                    {
                        // Wipes only the caller's region between the guards, before the block is
                        // freed.
                        Memory.SecureZeroMem(m_ptr, m_size);
                    }
                    Marshal.FreeHGlobal(m_frontGuardPtr);
                }
                catch (COMException expCOM)
                {
                    trace.Log(FunctionTraceLevel.Short, "COMException: ThreadID={0}, zero mem={1}, pointer={2:X}, size={3}, source={4}, message={5}",
                        Thread.CurrentThread.ManagedThreadId, m_bSecureZeroMem, m_frontGuardPtr.ToInt64(), m_size, m_source, expCOM.Message);
                    // Logged with the source and rethrown so the caller still sees the failure.
                    throw;
                }
                catch (Exception e)
                {
                    trace.Except(e);
                    trace.Log(FunctionTraceLevel.Short, "ThreadID={0}, zero mem={1}, pointer={2:X}, size={3}, message={4}",
                        Thread.CurrentThread.ManagedThreadId, m_bSecureZeroMem, m_frontGuardPtr.ToInt64(), m_size, e.Message);
                    throw;
                }

            }

            // Reset so no later read can succeed through this instance.
            m_length = 0;
            trace.Exit();
        }


        private readonly UInt32 m_size;
        private UInt32 m_length;
        private bool m_bSecureZeroMem;
        private readonly Int64 m_guard;
        private readonly string m_source;
        private readonly IntPtr m_ptr = IntPtr.Zero;
        private readonly IntPtr m_frontGuardPtr = IntPtr.Zero;
        private readonly IntPtr m_rearGuardPtr = IntPtr.Zero;
    }
}
