using System;
using System.Collections;
using System.Text;
using FileExplorer.Framework;

namespace FileExplorer.Monitor
{
    /// <summary>
    /// A top-level window: its title and handle.
    /// </summary>
    class WindowInfo
    {
        public string name;
        public IntPtr handle;
    }

    static class ZOrder
    {
        /// <summary>
        /// Fills list with the visible top-level windows that have a title, from the top of the
        /// z-order to the bottom (the order EnumWindows reports them in).
        /// </summary>
        public static void GetWholeList(ref ArrayList list)
        {
            ArrayList windows = list;
            StringBuilder buffer = new StringBuilder(Win32.MAX_WINDOW_CAPTIONLENGTH);
            Win32.EnumWindows(delegate (IntPtr hwnd, int lParam)
            {
                if (Win32.IsWindowVisible(hwnd) && Win32.GetWindowTextW(hwnd, buffer, buffer.Capacity) > 0)
                    windows.Add(new WindowInfo { name = buffer.ToString(), handle = hwnd });
                return true;
            }, 0);
        }
    }
}
