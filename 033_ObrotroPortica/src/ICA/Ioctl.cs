using System;

namespace Obrotro.Portica.ICA
{
    class Ioctl
    {
        /// <summary>IOCCOMMAND code when the IoControlCode field contains an ICA IOCTL_PRIVATE_BASE command code.</summary>
        private const uint FILE_DEVICE_ICA = 0x00008000;

        /// <summary>IOCCOMMAND code when the IoControlCode field contains an ICA IOCTL_PRIVATE_BASE command code.</summary>
        private const uint IOCTL_ICA_BASE = (FILE_DEVICE_ICA << 16);

        /// <summary>Base value for device commands.</summary>
        private const uint ICA_PRIVATE_BASE = 0x00008001;

        /// <summary>Base value for private device commands.</summary>
        private const uint IOCTL_PRIVATE_BASE = 0x80010000;

        /// <summary>
        /// ICA IOCTL commands.
        /// definition from icadd.h and ica_ioctl.h
        /// </summary>
        public enum IOCTL : uint
        {
            /// <summary>
            /// ICA Stack IOCTLs
            /// </summary>
            ICA_STACK_PUSH                         = 0x8000002B,
            /// <summary>
            /// These are fixed command codes for the remote-session driver and must match the
            /// values the driver expects; they are grouped by function.
            /// </summary>
            ICA_STACK_CANCEL_IO                    = 0x8000007F,
            ICA_STACK_QUERY_TIME_SINCE_LAST_INPUT  = 0x8000008B,
            ICA_STACK_QUERY_CLIENT                 = 0x8000009B, // in ica_ioctl.h
            ICA_STACK_QUERY_MODULE_DATA            = 0x8000009F, // in ica_ioctl.h
                                                                                                                                         
            /// <summary>                                                                                                                
            /// ICA Video IOCTLs                                                                                                         
            /// </summary>                                                                                                               
            ICA_VIDEO_ICA_ENABLE_GRAPHICS          = 0x80001004,
            ICA_VIDEO_ICA_DISABLE_GRAPHICS         = 0x80001008,
                                                                                                                                         
            /// <summary>                                                                                                                
            /// ICA Cookie IOCTLs                                                                                                        
            /// </summary>                                                                                                               
            ICA_QUERY_COOKIE_CAPABILITY            = 0x80010047,
            /// <summary>
            /// The cookie codes are spaced 4 apart, consistent with a function number in bits 2 and
            /// up and the transfer method in the low two bits.
            /// </summary>
            ICA_QUERY_COOKIE                       = 0x8001004B,
            ICA_SET_COOKIE                         = 0x8001004F,

            // new for portability - CDM policy
            ICA_SET_CDM_POLICY                     = 0x800100AF,
            
            /// <summary>                                                                                                                
            /// ICA Winstation Config                                                                                                    
            /// </summary>                                                                                                               
            ICA_SET_SESSION_LOGONID                = 0x80010053,
            ICA_STACK_DISABLE_IO                   = 0x800000AB,
            ICA_STACK_SEND_KEEPALIVE_PDU           = 0x80001817,
            ICA_SET_EXTENDED_TERMINATE_REASON      = 0x80010113,
            ICA_STACK_MSI_USER_POLICY_ENABLE       = 0x800000EF,
            ICA_STACK_CONNECTION_SEND              = 0x80000053,
                                                                                                                                         
            /// <summary>                                                                                                                
            /// ICA Keyboard IOCTLs                                                                                                      
            /// </summary>                                                                                                               
            ICA_KEYBOARD_TYPEINFO                  = 0x8001015B,
   																																	 
            /// <summary>																											     
            /// ICA Virtual Channel IOCTLs																							     
            /// </summary>															
            ICA_UNBIND_VIRTUAL_CHANNEL             = 0x80000013,
                                                                                                                                         
            /// <summary>                                                                                                                
            /// Driver IOCTLs                                                                                                            
            /// </summary>                                                                                                               
            ICA_STACK_DISABLE_DRIVER               = 0x8000010F,
            /// <summary>
            /// All values have the high bit set, which puts them in the device range defined above;
            /// changing any one changes which driver command is sent.
            /// </summary>
            ICA_VIRTUAL_BOUND                      = 0x8000017B,
            ICA_VIRTUAL_QUERY_MODULE_DATA          = 0x80000187,

            /// <summary>
            /// ICA Thinwire
            /// </summary>
            ICA_SET_THINWIRE_SETTINGS = 0x8001002F,
            /// <summary>
            /// The query code is the set code plus 4, so the two commands use adjacent function
            /// numbers.
            /// </summary>
            ICA_QUERY_THINWIRE_SETTINGS = 0x80010033,

            // New for Portability - Thinwire
            ICA_SET_MAX_COLOR_DEPTH = 0x8001006B,
            ICA_SET_SESSION_RESOLUTION_INFO = 0x80010037,

            /// <summary>
            /// This code is assigned separately from the other session-layout codes above.
            /// </summary>
            ICA_SET_MONITOR_LAYOUT_INFO = 0x8001013B,

            // HDX MediaStream Windows Client - Local Windows Multimedia redirection
            ICA_QUERY_WANSCALER_OPTIMIZED_CONNECTION = 0x80010140,

        }

        /// <summary>
        /// Type of IOCTL access
        /// </summary>
        public enum ACCESS : uint
        {
            /// <summary>Allow any ioctl call</summary>
            ANY = (uint)0x0,

            /// <summary>Allow read ioctl call</summary>
            READ = (uint)0x1,

            /// <summary>Allow write ioctl call</summary>
            WRITE = (uint)0x2

        }

        /// <summary>
        /// Describes how the data is to passed between the driver and itself.
        /// </summary>
        public enum METHOD : uint
        {
            /// <summary>
            /// The data is copied into intermediate buffer.
            /// Input: copy directly into output buffer
            /// Output: copy data from an intermediate buffer.
            /// </summary>
            BUFFERED = 0,

            /// <summary>
            /// User buffer is NOT copied to an intermediate buffer.
            /// Owner is responsible for page-locking the buffers, which are described by an MDL, while the IRP is in-progress.
            /// Both the input buffer and command code are passed as buffers to owner.
            /// </summary>
            IN_DIRECT = 1,

            /// <summary>
            /// Same as in_direct: User buffer is NOT copied to an intermediate buffer.
            /// Owner is responsible for page-locking the buffers, which are described by an MDL, while the IRP is in-progress.
            /// Difference between METHOD_IN_DIRECT and METHOD_OUT_DIRECT is the right of r/w.
            /// Either of these modes effect the right of read/write
            /// METHOD_IN_DIRECT is Read and METHOD_OUT_DIRECT is Write.
            /// </summary>
            OUT_DIRECT = 2,

            /// <summary>
            /// The owner is responsible for doing its own buffering and direct memory accesses in any way it sees fit.
            /// To perform these operation, owner calls with IoGetCurrentProcess to make sure a process context is valid.
            /// When a buffer is accessed, owner calls ExRaiseAccessViolation if both the access is invalid and the process
            /// was user-mode when the request was made.
            /// Input buffer and output buffer are passed into the owner as the user buffer itself.
            /// Method should be used when the other methods are inadequate.
            /// </summary>
            NEITHER = 3,
        }
    }
}
