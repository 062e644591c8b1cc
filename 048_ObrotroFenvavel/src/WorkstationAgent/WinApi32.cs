/*
 * Exposes the kernel32 GetPrivateProfileString import as a static method; the private constructor
 * keeps the class from being instantiated.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    internal class WinApi32
    {
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        public static extern int GetPrivateProfileString(string section, string keyName, string defaultValue, StringBuilder retVal, int size, string filePath);

        private WinApi32() { }
    }
}
