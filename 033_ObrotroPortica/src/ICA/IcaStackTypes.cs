using System;
using System.Net;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// IOCTL control-code parts of the ICA stack device.
    /// </summary>
    enum CTL_CODES : uint
    {
        ICA_STACK_METHOD_NONE = 0x00000003,
        ICA_STACK_CANCEL_IO = 0x8000007C,
    }

    /// <summary>
    /// Status codes returned by the Pica calls.
    /// </summary>
    enum STATUS : uint
    {
        SUCCESS = 0,
    }

    static class VirtualChannelConstants
    {
        /// <summary>Characters of a core driver name in the channel IOCTL structures.</summary>
        public const int IOCTLCORE_DRIVERNAME_LENGTH = 32;
    }

    /// <summary>
    /// A network address as the transport driver reports it: family (2 bytes), port (2 bytes,
    /// network order) and the address bytes (IPv4 in the first four, IPv6 in sixteen).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ICA_STACK_ADDRESS
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ICA_CONST.STACK_ADDRESS_LENGTH)]
        public byte[] Address;
    }

    /// <summary>
    /// The endpoint of an incoming connection (ICA_ENDPOINT_LENGTH = 140 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ICA_ENDPOINT
    {
        public UInt32 TransportHandle;
        public UInt32 SdClass;
        public UInt32 EndpointFlags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] LocalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] RemoteAddressBytes;

        /// <summary>
        /// The remote address: a 16-bit family (AF_INET 2, AF_INET6 23), a 16-bit port, then the
        /// IPv4 address, or for IPv6 the flow info and the 16 address bytes.
        /// </summary>
        public ICA_STACK_ADDRESS RemoteAddress
        {
            get
            {
                ICA_STACK_ADDRESS address = new ICA_STACK_ADDRESS();
                address.Address = new byte[ICA_CONST.STACK_ADDRESS_LENGTH];
                if (RemoteAddressBytes != null)
                {
                    Array.Copy(RemoteAddressBytes, address.Address, RemoteAddressBytes.Length);
                }
                return address;
            }
            set
            {
                RemoteAddressBytes = new byte[64];
                if (value.Address != null)
                {
                    Array.Copy(value.Address, RemoteAddressBytes, Math.Min(64, value.Address.Length));
                }
            }
        }

        /// <summary>
        /// Parses the remote address; false when the family is neither IPv4 nor IPv6.
        /// </summary>
        public bool ToIPAddress(out IPAddress address)
        {
            address = null;
            if (RemoteAddressBytes == null)
            {
                return false;
            }
            ushort family = BitConverter.ToUInt16(RemoteAddressBytes, 0);
            if (family == 2)
            {
                byte[] v4 = new byte[4];
                Array.Copy(RemoteAddressBytes, 4, v4, 0, 4);
                address = new IPAddress(v4);
            }
            else if (family == 23)
            {
                byte[] v6 = new byte[16];
                Array.Copy(RemoteAddressBytes, 8, v6, 0, 16);
                address = new IPAddress(v6);
            }
            return address != null;
        }
    }

    /// <summary>
    /// Header of the stack state that PICAStackQueryState returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ICA_STACK_STATE_HEADER
    {
        public UInt32 Version;
        public UInt32 Length;
    }

    /// <summary>
    /// Auto client reconnect cookie; two cookies match when all bytes are equal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ACRCOOKIE : IEquatable<ACRCOOKIE>
    {
        public UInt32 Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ICA_CONST.ACR_KEY_LENGTH)]
        public byte[] Key;

        public bool Equals(ACRCOOKIE other)
        {
            byte[] mine = Key ?? new byte[ICA_CONST.ACR_KEY_LENGTH];
            byte[] theirs = other.Key ?? new byte[ICA_CONST.ACR_KEY_LENGTH];
            if (Length != other.Length || mine.Length != theirs.Length)
            {
                return false;
            }
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i] != theirs[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is ACRCOOKIE && Equals((ACRCOOKIE)obj);
        }

        public override int GetHashCode()
        {
            return (int)Length;
        }
    }

    /// <summary>
    /// The client's monitor layout, as the stack hands it over (raw bytes).
    /// </summary>
    struct ICA_TW_MONITOR_LAYOUT_INFO
    {
        public byte[] Data;

        public uint Size { get { return Data == null ? 0u : (uint)Data.Length; } }

        /// <summary>
        /// Writes the size (uint) at offset 0 and the layout bytes at prefix; leaves the buffer
        /// length 0 when there is no layout.
        /// </summary>
        public void ToUnmanagedBuffer(UnmanagedBuffer buffer, uint prefix)
        {
            if (Size > 0)
            {
                Marshal.WriteInt32(buffer.Address, (int)Size);
                Marshal.Copy(Data, 0, buffer.Address + (int)prefix, Data.Length);
                buffer.Length = prefix + Size;
            }
        }
    }

    /// <summary>
    /// Redraw command for the display manager: a fixed header followed by the monitor layout.
    /// </summary>
    struct ICA_REDRAW_SCREEN
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Header
        {
            public UInt32 Length;
            public ICA_CHANNEL_COMMAND Cmd;
            public UInt32 HorizontalResolution;
            public UInt32 VerticalResolution;
            public UInt32 BitsPerPixel;
            public Byte Tw2CachePower;
            public Byte Tw2CacheHandlePower;
            public UInt32 Tw2MaxCacheObjSize;
            public UInt32 Tw2MinDiskCacheObjSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.CLIENTNAME_LENGTH + 1)]
            public string ClientName;
            public UInt32 MonitorLayoutSize;
        }

        public ICA_CHANNEL_COMMAND Cmd;
        public UInt32 HorizontalResolution;
        public UInt32 VerticalResolution;
        public UInt32 BitsPerPixel;
        public Byte Tw2CachePower;
        public Byte Tw2CacheHandlePower;
        public UInt32 Tw2MaxCacheObjSize;
        public UInt32 Tw2MinDiskCacheObjSize;
        public string ClientName;
        public ICA_TW_MONITOR_LAYOUT_INFO MonitorLayout;

        /// <summary>Bytes of the whole message.</summary>
        public uint Size { get { return (uint)Marshal.SizeOf(typeof(Header)) + MonitorLayout.Size; } }

        /// <summary>
        /// Writes the message into buffer (at least Size bytes) and sets its Length.
        /// </summary>
        public void ToUnmanagedBuffer(UnmanagedBuffer buffer)
        {
            Header header = new Header();
            header.Length = Size;
            header.Cmd = Cmd;
            header.HorizontalResolution = HorizontalResolution;
            header.VerticalResolution = VerticalResolution;
            header.BitsPerPixel = BitsPerPixel;
            header.Tw2CachePower = Tw2CachePower;
            header.Tw2CacheHandlePower = Tw2CacheHandlePower;
            header.Tw2MaxCacheObjSize = Tw2MaxCacheObjSize;
            header.Tw2MinDiskCacheObjSize = Tw2MinDiskCacheObjSize;
            header.ClientName = ClientName;
            header.MonitorLayoutSize = MonitorLayout.Size;
            buffer.ToPtr(header, 0);
            if (MonitorLayout.Size > 0)
            {
                Marshal.Copy(MonitorLayout.Data, 0, buffer.Address + Marshal.SizeOf(typeof(Header)), MonitorLayout.Data.Length);
                buffer.Length = Size;
            }
        }
    }
}
