using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.HDX.WMI.Provider.x64
{
   /// <summary>
   /// 64-bit binding to picaWsApi64.dll; its signatures must stay in step with the x32 class.
   /// </summary>
   class PicaWsAPI
   {
       
       //BOOL PICAIsPICASession(HANDLE serverHandle, DWORD sessionId, BOOL *pIsValid);
       [DllImport(@"picaWsApi64.dll")]
       public static extern UInt32 PICAIsPICASession(IntPtr handle, UInt32 sessionId, ref Boolean isValid);

       // DWORD PICAGetCurrentSessionId(DWORD *pCurrentSessionId);
       [DllImport(@"picaWsApi64.dll")]
       public static extern UInt32 PICAGetCurrentSessionId(ref UInt32 sessionId);

       // HANDLE PICAVirtualOpen(HANDLE serverHandle, DWORD sessionId, LPCSTR pVirtualName);	
       [DllImport(@"picaWsApi64.dll", CharSet = CharSet.Ansi, SetLastError = true)]
       public static extern IntPtr PICAVirtualOpen(IntPtr handle, UInt32 sessionId, string vcName);
       
        // boot32 PICAGetVersion (
       // OSVERSIONINFO	*pOSVersion
       [DllImport(@"picaWsApi64.dll")]
       public static extern IntPtr PICAGetVersion(ref OSVERSIONINFO version);

       //DWORD PICAGetVirtualChannelModuleData(
       //    HANDLE virtualHandle,
       //    BYTE *pModuleData,
       //    DWORD bufferSize,
       //    DWORD *pBytesReturned
       [DllImport(@"picaWsApi64.dll")]
       public static extern UInt32 PICAGetVirtualChannelModuleData(IntPtr handle, 
                                                                        Byte[] buffer, 
                                                                        UInt32 bufferSize, 
                                                                        ref UInt32 bytesReturned);
   }
}
