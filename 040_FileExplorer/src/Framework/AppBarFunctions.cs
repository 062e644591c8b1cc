using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FileExplorer.Framework
{
    /// <summary>
    /// Registers a window with the shell as an application desktop toolbar (app bar) docked on one
    /// edge of the primary screen, so that maximised windows leave its space free.
    /// </summary>
    static class AppBarFunctions
    {
        /// <summary>Windows currently registered as app bars.</summary>
        private static readonly HashSet<IntPtr> registered = new HashSet<IntPtr>();

        /// <summary>
        /// Docks the window on the given edge, across the whole primary screen and as thick as the
        /// window is now; ABEdge.None removes the app bar and leaves the window where it is. The
        /// window is moved at once, so the caller can check its rectangle right after.
        /// </summary>
        public static void SetAppBar(Window appbarWindow, Win32.ABEdge edge)
        {
            IntPtr hwnd = new WindowInteropHelper(appbarWindow).Handle;
            Win32.APPBARDATA abd = new Win32.APPBARDATA();
            abd.cbSize = Marshal.SizeOf(typeof(Win32.APPBARDATA));
            abd.hWnd = hwnd;

            if (edge == Win32.ABEdge.None)
            {
                if (registered.Remove(hwnd))
                    Win32.SHAppBarMessage((int)Win32.AppBarMessages.Remove, ref abd);
                return;
            }

            if (!registered.Contains(hwnd))
            {
                abd.uCallbackMessage = Win32.RegisterWindowMessage("AppBarMessage");
                Win32.SHAppBarMessage((int)Win32.AppBarMessages.New, ref abd);
                registered.Add(hwnd);
            }

            // The shell may shrink the proposed rectangle (other app bars); the bar's thickness is
            // then taken off the edge it docks on.
            System.Drawing.Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            int thickness = (int)((edge == Win32.ABEdge.Top || edge == Win32.ABEdge.Bottom) ? appbarWindow.ActualHeight : appbarWindow.ActualWidth);
            abd.uEdge = (int)edge;
            abd.rc.left = screen.Left;
            abd.rc.top = screen.Top;
            abd.rc.right = screen.Right;
            abd.rc.bottom = screen.Bottom;
            Win32.SHAppBarMessage((int)Win32.AppBarMessages.QueryPos, ref abd);

            switch (edge)
            {
                case Win32.ABEdge.Top: abd.rc.bottom = abd.rc.top + thickness; break;
                case Win32.ABEdge.Bottom: abd.rc.top = abd.rc.bottom - thickness; break;
                case Win32.ABEdge.Left: abd.rc.right = abd.rc.left + thickness; break;
                case Win32.ABEdge.Right: abd.rc.left = abd.rc.right - thickness; break;
            }
            Win32.SHAppBarMessage((int)Win32.AppBarMessages.SetPos, ref abd);

            Win32.MoveWindow(hwnd, abd.rc.left, abd.rc.top, abd.rc.right - abd.rc.left, abd.rc.bottom - abd.rc.top, true);
        }
    }
}
