using System;
using System.Text;
using System.Runtime.InteropServices;
using Obrotro.Utils.Diagnostics;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.Configuration
{
    #region Description
    /// <summary>
    /// Operations on whole registry paths - actually on the 32 bit keys in the wow64 node
    /// The 32 bit key under the wow64 node isn't easily addressable - it doesn't show in .Net registry key parsing.
    /// </summary>
    #endregion
    static class NativeRegistryMethods
    {
        #region constants and imports
        
        /// <summary>
        /// Deletes a subkey and all its descendants
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static public extern int SHDeleteKey(RegistryHandle hKey, string subKey);		

        /// <summary>
        /// The marshaler fills the out handle with a RegistryHandle built by the parameterless
        /// constructor, so that handle owns the key and closes it when released.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static public extern int RegOpenKeyEx(RegistryHandle hKey, string subKey, int options, RegistryAccess sam, out RegistryHandle hkResult);

        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError = true)]
        static public extern int RegEnumKeyEx(RegistryHandle hkey, UInt32 index, StringBuilder lpName, ref UInt32 bufferSize, IntPtr reserved, IntPtr dummylpClass, IntPtr dummylpcClass, UInt32 dummylpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError = true)]
        static public extern int RegCreateKeyEx(RegistryHandle hKey, string subKey, Int32 reserved, string lpClass,  Int32 option, RegistryAccess samDesired, IntPtr lpSecurityAttributes, out RegistryHandle hkResult, out Int32 disposition);

        /// <summary>
        /// RegDeleteKeyEx
        /// </summary>
        /// <param name="hkey"></param>
        /// <param name="subKey"></param>
        /// <param name="samDesired"></param>
        /// <param name="reserved"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError = true)]
        static public extern int RegDeleteKeyEx(RegistryHandle hkey, string subKey, RegistryAccess samDesired, int reserved);

        /// <summary>
        /// RegDeleteKey
        /// </summary>
        /// <param name="hkey"></param>
        /// <param name="subKey"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static public extern int RegDeleteKey(RegistryHandle hkey, string subKey);

        /// <summary>
        /// Query info about key
        /// </summary>
        /// <param name="hkey"></param>
        /// <param name="lpClass"></param>
        /// <param name="lpcbClass"></param>
        /// <param name="reserved"></param>
        /// <param name="lpcSubKeys"></param>
        /// <param name="lpcbMaxSubKeyLen"></param>
        /// <param name="lpcbMaxClassLen"></param>
        /// <param name="lpcValues"></param>
        /// <param name="lpcbMaxValueNameLen"></param>
        /// <param name="lpcbMaxValueLen"></param>
        /// <param name="lpcbSecurityDescriptor"></param>
        /// <param name="lpftLastWriteTime"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static public extern int RegQueryInfoKey(RegistryHandle hkey, out StringBuilder lpClass, ref UInt32 lpcbClass, IntPtr reserved, out UInt32 lpcSubKeys, out UInt32 lpcbMaxSubKeyLen, out UInt32 lpcbMaxClassLen, out UInt32 lpcValues, out UInt32 lpcbMaxValueNameLen, out UInt32 lpcbMaxValueLen, out UInt32 lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);
		
		/// <summary>
		/// Query the value of a registry entry
		/// </summary>
		/// <param name="hKey">Registry hKey to open</param>
		/// <param name="valueName">Value to query</param>
		/// <param name="reserved">This parameter is reserved and must be NULL. </param>
		/// <param name="lpType">Type of data. One of the following: REG_SZ, REG_BINARY, REG_DWORD</param>
		/// <param name="data">Pointer to a buffer that receives the value’s data.</param>
		/// <param name="lpcbData">Pointer to a variable that specifies the size of the buffer pointed to by the lpData </param>
		/// <returns></returns>
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static public extern int RegQueryValueEx(RegistryHandle hKey, string valueName, IntPtr reserved, out RegistryValueKind lpType, byte[] data, ref UInt32 lpcbData);

		/// <summary>
		/// Set the value of a registry entry
		/// </summary>
		/// <param name="hKey">Registry Key</param>
		/// <param name="valueName">Value to set</param>
		/// <param name="reserved">This parameter is reserved and must be NULL. </param>
		/// <param name="type">Type of data. One of the following: REG_SZ, REG_BINARY, REG_DWORD</param>
		/// <param name="data">Buffer containing the value’s data.</param>
		/// <param name="cbData">Size of the data in lpData. </param>
		/// <returns></returns>
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static public extern int RegSetValueEx(RegistryHandle hKey, string valueName, Int32 reserved, RegistryValueKind type, byte[] data,  Int32 cbData); 

		/// <summary>
		/// Remove the specified value from the specified key
		/// </summary>
		/// <param name="hKey">Registry Key</param>
		/// <param name="valueName">Value to remove</param>
		/// <returns></returns>
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static public extern int RegDeleteValue(RegistryHandle hKey, string valueName);

		/// <summary>
		/// Close Key
		/// </summary>
		/// <param name="hKey">Close Registry Key</param>
		/// <returns></returns>
		[DllImport("advapi32.dll", SetLastError=true)]
		static public extern int RegCloseKey(IntPtr hKey);

        #endregion

        /// <summary>
        /// Removes a registry key along with all its subkeys.
        /// Will remove a 64-bit or 32-bit reg key based on the OS this is running on
        /// </summary>
        /// <param name="path"></param>
        public static int RemoveRegKeyPath(string path)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            // following is true if this process is running on 64 bit
            bool is64bit = false;

            // IsWow64Process reports true only for a 32-bit process on 64-bit Windows. A 64-bit
            // process, a 32-bit OS or a failed call all take the RemoveRegKeyPath32 branch.
            bool b = Kernel32.IsWow64Process(Process.GetCurrentProcess().Handle, out is64bit);
            trace.Log("IsWow64Process returned {0}, wow64Process = {1}", b, is64bit);

            // following is true if the OS is 64bit
            if (b && is64bit)
            {
                return RecursivelyDeleteKey64(path);
            }
            else
                return RemoveRegKeyPath32(path);
        }

        /// <summary>
		/// Removes a registry key along with all its subkeys.
		/// This will remove a 32 bit reg key under 64bit Windows
		/// </summary>
		/// <param name="path">Registry key to remove</param>
		public static int RemoveRegKeyPath32(string path)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);
			trace.Log("Removing key path: {0}", path);

			RegistryAccess ra = RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey | RegistryAccess.Wow64_64Key;

			// Open key
			RegistryHandle hKey;
			// The path is relative to HKEY_LOCAL_MACHINE. On failure the Win32 error code goes
			// back unchanged and no handle was opened.
			int result = NativeRegistryMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, ra, out hKey);
            if (result != 0)
            {
                trace.Log("RegOpenKeyEx failed! result={0}; path={1}", result, path);
                return result;
            }
			
			// Remove reg key
			result = NativeRegistryMethods.SHDeleteKey(hKey, null);
            // A failure is only logged; the handle is still closed and the code is returned.
            if (result != 0)
            {
                trace.Log("SHDeleteKey failed! result={0}", result);
            }

            // Closing here releases the key right away instead of waiting for finalization.
            if (!hKey.IsInvalid && !hKey.IsClosed)
            {
                hKey.Close();
            }

			// 0 on success, otherwise the SHDeleteKey error code.
			return result;
        }

        /// <summary>
        /// Recursively trim path
        /// </summary>
        /// <param name="path"></param>
        public static int RecursivelyDeleteKey64(string path)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);
            trace.Log("path = {0}", path);

            //  Open Key x64
            RegistryAccess ra = RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey | RegistryAccess.Wow64_64Key;
            RegistryHandle hKey;

            // Same view and rights as the delete further down, so enumeration and deletion address
            // the same key.
            int result = RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, ra, out hKey);
            if (result != 0)
            {
                trace.Log("Reg Open Key Ex failed.  result={0}", result);
                // A key that cannot be opened counts as success here, so a subkey that is missing
                // or already gone does not fail the parent's delete.
                return 0;
            }

            try
            {
                // get key subkeys
                UInt32 keyNameLength = 0;
                StringBuilder sbClass;
                UInt32 numSubkeys, maxSubkeyLength, maxClassLength, numValues, maxValueNameLength, maxValueDataLength, securityDescriptorSize;

                // Only the counts are used, so no class buffer is passed (length 0).
                result = RegQueryInfoKey(hKey, out sbClass, ref keyNameLength, IntPtr.Zero, out numSubkeys, out maxSubkeyLength, out maxClassLength, out numValues, out maxValueNameLength, out maxValueDataLength, out securityDescriptorSize, IntPtr.Zero);

                // A failure is only logged and the subkey count is still used afterwards.
                if (result != 0)
                {
                    trace.Log("RegQueryInfoKey error: " + result);
                }

                trace.Log("RegQueryInfoKey returned {0} subkeys", numSubkeys);
                if (numSubkeys > 0)
                {
                    //some key names are longer than max size reported
                    //  so I add up to 256 bytes to be safe
                    maxSubkeyLength += 2;
                    UInt32 nameSize = maxSubkeyLength + 255;
                    trace.Log("max sub key size = {0}", nameSize);

                    // call RegEnumKey for each subkey
                    for (int i = (int)numSubkeys; i >= 0; i--)
                    {
                        // Runs from numSubkeys down to 0, so removing a subkey never shifts the
                        // indexes still to be visited. The first index is one past the end. For
                        // example, with 3 subkeys, i = 3, 2, 1, 0, and the call at i = 3 fails and
                        // is skipped.
                        trace.Log("i={0}", i);

                        //  enumerate first subkey name
                        StringBuilder sbName = new StringBuilder(255);
                        // RegEnumKeyEx overwrites this in/out length with the length of the
                        // returned name, so it is reset before every call.
                        nameSize = maxSubkeyLength;

                        // The trailing 0 passes a null last-write-time pointer.
                        result = RegEnumKeyEx(hKey, (uint)i, sbName, ref nameSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);

                        if (result != Errors.SUCCESS)
                        {
                            trace.Log("RegEnumKeyEx returned {0}", result);

                            // A subkey that cannot be enumerated is skipped and the rest are still
                            // visited.
                            continue;
                        }

                        trace.Log("Performing recursive delete on ={0}", path + "\\" + sbName);

                        // delete the first subkey
                        RecursivelyDeleteKey64(path + "\\" + sbName);
                    }
                }
				
                // The key is closed before it is deleted. The check in finally stops a second
                // close.
                if (!hKey.IsInvalid && !hKey.IsClosed)
                {
                    hKey.Close();
                }

                // done with enumeration, now delete the actual key
                result = RegDeleteKeyEx(RegistryHandle.LocalMachine, path, ra, 0);

                if (result != 0)
                {
                    trace.Log("RegDeleteKeyEx failed on current key.  Result={0}", result);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, and result keeps the last Win32 status.
                trace.Except(ex);
            }
            finally
            {
                if (!hKey.IsInvalid && !hKey.IsClosed)
                {
                    hKey.Close();
                }
                trace.Exit();
            }
            // Returns the status of the final delete, or the status reached before an exception.
            return result;
        }
	}
}
