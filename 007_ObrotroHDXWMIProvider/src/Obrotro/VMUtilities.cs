/*
 * Defines the value sets a WMI provider reports for virtual channel activity, virtual channel
 * priority and smart-card state. Negative members stand for unknown, invalid or missing cases.
 */
using System.Management.Instrumentation;

namespace Obrotro
{
    namespace HDX
    {
        namespace WMI
        {
            namespace Provider
            {
                namespace VC
                {
                    /// <summary>
                    /// Channel data activity information
                    /// </summary>
                    enum VirtualChannelActivity
                    {
                        /// <summary>
                        /// Unknown is -1, separate from Inactive (0), so a missing reading isn't
                        /// taken for a quiet channel.
                        /// </summary>
                        Unknown = -1,
                        Inactive = 0,
                        Active = 1
                    }

                    /// <summary>
                    /// Channel priority information
                    /// </summary>
                    enum VirtualChannelPriority
                    {
                        /// <summary>
                        /// The two negative values are sentinels outside the real range. From
                        /// RealTime (0) to Low (3), a smaller number means a higher priority.
                        /// </summary>
                        Invalid = -2,
                        Default = -1,
                        RealTime = 0,
                        High = 1,
                        Medium = 2,
                        Low = 3
                    }

                    /// <summary>
                    /// State values for SmartCard
                    /// </summary>
                    internal enum SmartCardState
                    {
                        /// <summary>
                        /// NOT_FOUND is -1 with every bit set, so compare it by equality before
                        /// testing flag bits. Any bitwise test against it would match every state.
                        /// </summary>
                        SCARD_NOT_FOUND = -1,
                        SCARD_STATE_IGNORE = 0x00000001,
                        SCARD_STATE_CHANGED = 0x00000002,
                        SCARD_STATE_UNKNOWN = 0x00000004,
                        SCARD_STATE_UNAVAILABLE = 0x00000008,
                        SCARD_STATE_EMPTY = 0x00000010,
                        SCARD_STATE_PRESENT = 0x00000020,
                        SCARD_STATE_ATRMATCH = 0x00000040,
                        SCARD_STATE_EXCLUSIVE = 0x00000080,
                        SCARD_STATE_INUSE = 0x00000100,
                        SCARD_STATE_MUTE = 0x00000200
                    }

                }// namespace VC
            } // namespace Provider
        } // namespace WMI
    } // namespace HDX
} // namespace Obrotro
