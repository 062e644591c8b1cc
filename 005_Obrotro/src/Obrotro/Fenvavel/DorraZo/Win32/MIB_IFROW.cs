/*
 * Mirrors the native Win32 interface-row structure so that a row can be marshalled between
 * unmanaged memory and managed code. Field order, sizes and fixed buffer lengths define the byte
 * layout, so the struct must match the native definition exactly.
 */
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Fenvavel.DorraZo.Win32
{
	/// <summary>
	/// Sequential layout marshals the fields in declaration order, so adding, removing or
	/// reordering fields shifts every later offset and corrupts the data that is read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
    [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased")]
    [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
	internal struct MIB_IFROW
	{
		/// <summary>
		/// With a Unicode charset, ByValTStr reserves an inline buffer of 256 characters rather
		/// than a pointer to a string.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "wsz")]
        internal string wszName;
		internal uint dwIndex;
		internal uint dwType;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Mtu")]
		internal uint dwMtu;
		internal uint dwSpeed;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Addr")]
		internal uint dwPhysAddrLen;
		/// <summary>
		/// The array is always 8 bytes inline, but only the first dwPhysAddrLen bytes belong to the
		/// address.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Addr")]
		internal byte[] bPhysAddr;
		internal uint dwAdminStatus;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Oper")]
		internal uint dwOperStatus;
		internal uint dwLastChange;
		/// <summary>
		/// The counters are 32-bit uint values, so they wrap back to zero after 4294967295.
		/// </summary>
		internal uint dwInOctets;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
        internal uint dwInUcastPkts;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
		internal uint dwInNUcastPkts;
		internal uint dwInDiscards;
		internal uint dwInErrors;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Protos")]
		internal uint dwInUnknownProtos;
		internal uint dwOutOctets;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
        internal uint dwOutUcastPkts;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pkts")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ucast")]
        internal uint dwOutNUcastPkts;
		internal uint dwOutDiscards;
		internal uint dwOutErrors;
		internal uint dwOutQLen;
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Descr")]
		internal uint dwDescrLen;
		/// <summary>
		/// A fixed inline buffer of 256 bytes, of which only the first dwDescrLen bytes hold the
		/// description.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Descr")]
		internal byte[] bDescr;
	}
}
