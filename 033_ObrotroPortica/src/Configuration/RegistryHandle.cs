using System;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.Portica.Configuration
{
	/// <summary>
	/// SafeRegistryHandle
	/// </summary>
	class RegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		#region Constructor & Destructor
			
		/// <summary>
		/// Default constructor
		/// </summary>
		internal RegistryHandle() : base(true)
		{
		}		

		/// <summary>
		/// Create a handle based off of an existing one
		/// DOESN't own the input handle
		/// </summary>
		private RegistryHandle( IntPtr handle ) : base(false)
		{
			// Wraps a predefined key without owning it, so ReleaseHandle never runs and the shared
			// LocalMachine handle is never closed.
			this.SetHandle(handle);
		}

		#endregion
	
		#region Operations

		/// <summary>
		/// Locally implemented ReleasedHandle
		/// </summary>
		/// <returns></returns>
		protected override bool ReleaseHandle()
		{            
            // RegCloseKey returns 0 on success; any other code makes the SafeHandle report a
            // failed release.
            return (NativeRegistryMethods.RegCloseKey(handle) == 0) ? true : false;
        }

		#endregion

		/// <summary>
		/// SafeRegistryHandle representing HKEY_LOCAL_MACHINE
		/// </summary>
		internal static readonly RegistryHandle LocalMachine = new RegistryHandle(new IntPtr(unchecked((int)0x80000002)));
	}
}
