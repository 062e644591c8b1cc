/*
 * Declares the native stack driver API as static extern methods that return a uint status and pass
 * handles as opaque IntPtr values. OpenConnection yields the connection handle that OpenStack and
 * OpenChannel take, and OpenStack yields the stack handle used by the wait, accept, query,
 * client-data and terminate calls. Each Open has a matching Close. The three IOCTL methods take
 * raw buffer pointers with byte sizes, so callers allocate that memory and read BytesReturned for
 * the amount written.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using Obrotro.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    ///  Pica Device Driver API interface
    /// </summary>
    static class Pica
    {
        /// <summary>
        /// The new handle arrives through the out parameter and is the one later given to
        /// CloseConnection.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAOpenConnection")]
        public static extern uint OpenConnection(
            out IntPtr hConnection,
            ConnectionType connectType
            );

        /// <summary>
        /// Closes a connection to a Transport Driver Stack.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICACloseConnection")]
        public static extern uint CloseConnection(
            IntPtr hConnection
            );

        /// <summary>
        /// InBuffer and OutBuffer are bare addresses; the marshaler copies nothing behind them, so
        /// the sizes must describe memory the caller owns.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAIOCTLConnection")]
        public static extern uint IOCTLConnection(
            IntPtr hConnection,
            uint IoControlCode,
            IntPtr InBuffer,
            uint InBufferSize,
            IntPtr OutBuffer,
            uint OutBufferSize,
            out uint BytesReturned
            );

        /// <summary>
        /// STACKCLASS is an int-backed enum, so it crosses as a 32-bit value: PRIMARY 0, SHADOW 1,
        /// PASSTHRU 2.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAOpenStack")]
        public static extern uint OpenStack(
            IntPtr hConnection,
            STACKCLASS Class,
            out IntPtr hStack
            );
        [DllImport("Picaddapi.dll", EntryPoint = "PICACloseStack")]
        public static extern uint CloseStack(
            IntPtr hStack
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackTerminate")]
        public static extern uint StackTerminate(
            IntPtr hStack
            );

        /// <summary>
        /// Each ref structure is passed as a pointer the native side can read and update;
        /// EndpointLength gives the endpoint buffer size and BufferLength comes back as output.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionWait")]
        public static extern uint StackConnectionWait(
            IntPtr hStack,
            ref WSCONFIGW WSConfig,
            ref ICA_STACK_ADDRESS Address,
            ref ICA_ENDPOINT Endpoint,
            uint EndpointLength,
            out uint BufferLength
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionWait1")]
        public static extern uint StackConnectionWait1(
            IntPtr hStack,
            ref WSCONFIGW WSConfig,
            ref ICA_STACK_ADDRESS Address,
            ref ICA_ENDPOINT Endpoint,
            uint EndpointLength,
            out uint BufferLength
            );

        /// <summary>
        /// Takes only the endpoint, without the configuration and address the other two wait
        /// variants carry.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionWait2")]
        public static extern uint StackConnectionWait2(
            IntPtr hStack,
            ref ICA_ENDPOINT Endpoint,
            uint EndpointLength,
            out uint BufferLength
            );

        /// <summary>
        /// Unlike the wait calls, BufferLength is an input here, describing the unmanaged
        /// StackState buffer.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionAccept")]
        public static extern uint StackConnectionAccept(
            IntPtr hStack,
            ref WSCONFIGW WSConfig,
            ref ICA_ENDPOINT Endpoint,
            uint EndpointLength,
            IntPtr StackState,
            uint BufferLength
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionAcceptComplete")]
        public static extern uint StackConnectionAcceptComplete(
            IntPtr hStack
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionClose")]
        public static extern uint StackConnectionClose(
            IntPtr hStack
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAIOCTLStack")]
        public static extern uint IOCTLStack(
            IntPtr hStack,
            uint IoControlCode,
            IntPtr InBuffer,
            uint InBufferSize,
            IntPtr OutBuffer,
            uint OutBufferSize,
            out uint BytesReturned
            );

        /// <summary>
        /// BufferLength is the caller's stated buffer size and StateLength returns the length
        /// written.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackQueryState")]
        public static extern uint StackQueryState(
            IntPtr hStack,
            ref ICA_STACK_STATE_HEADER StackState,
            uint BufferLength,
            out uint StateLength
            );

        /// <summary>
        /// The import needs no CharSet because the structure's own Unicode setting governs how its
        /// strings marshal.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackSetClientData")]
        public static extern uint StackSetClientData(
            IntPtr hStack,
            ref PICADDAPI_CLIENT_DATA clientData
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetClientData")]
        public static extern uint StackGetClientData(
            IntPtr hStack,
            ref PICADDAPI_CONFIG config
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetWanScalerConfig")]
        public static extern uint StackGetWanScalerConfig(
            IntPtr hStack,
            ref WANSCALER_QUERY_OPTIMIZED_OUTBUF config
            );


        /// <summary>
        /// Fills both structures in one call; being non-blittable, each is copied to native memory
        /// and back.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetCredentials")]
        public static extern uint StackGetCredentials(
            IntPtr hStack,
            ref PICADDAPI_CREDENTIALS credentials,
            ref PICADDAPI_CONFIG config
            );

        /// <summary>
        /// The channel name crosses as an ANSI null-terminated string, unlike the Unicode strings
        /// inside the structures.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAOpenChannel")]
        public static extern uint OpenChannel(
            IntPtr hConnection,
            CHANNELCLASS channel,
            [MarshalAs(UnmanagedType.LPStr)] string name,
            out IntPtr hChannel
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICACloseChannel")]
        public static extern uint CloseChannel(
            IntPtr hChannel
            );

        [DllImport("Picaddapi.dll", EntryPoint = "PICAIOCTLChannel")]
        public static extern uint IOCTLChannel(
             IntPtr hChannel,
             uint IoControlCode,
             IntPtr InBuffer,
             uint InBufferSize,
             IntPtr OutBuffer,
             uint OutBufferSize,
             out uint BytesReturned
             );

        /// <summary>
        /// Unlike the other declarations, the managed name keeps the PICA prefix of its entry
        /// point.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAGenerateCookie")]
        public static extern uint PICAGenerateCookie(ref ACRCOOKIE cookie);

        /// <summary>
        /// layoutSize is passed by reference, so the native call can write a size back into it;
        /// clientMonLayout is a raw caller-provided buffer.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetClientMonitorLayout")]
        public static extern uint StackGetClientMonitorLayout(
            IntPtr hStack,
            IntPtr clientMonLayout,
            ref uint layoutSize
            );
    }
}
