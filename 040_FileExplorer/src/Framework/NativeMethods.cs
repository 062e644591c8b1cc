/*
 * Wraps Win32 calls used by the taskbar. It enumerates top-level windows into RunningApp entries,
 * reads window state, switches the system taskbar between autohide and always-on-top, and checks
 * whether the taskbar is docked. It also turns native icon handles into frozen WPF BitmapSources.
 * DoEnumWindows filters each window by module path, style and size, tries several icon sources in
 * turn, and falls back to the executable's icon via DoIconLoad. Every icon path ends in
 * GetBitmapSource, which destroys the handle it is given. Most methods catch all exceptions, log
 * through Trace, and return a neutral value.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Threading;
using System.Windows;   //for points
using FileExplorer.ViewModel;
using System.Security;
using System.Windows.Forms;

namespace FileExplorer.Framework
{
    static class NativeMethods
    {
        /// <summary>
        /// GetBitmapSource holds this lock around every conversion.
        /// </summary>
        private static object IconLockObject = new object(); //used to sync icon generation
        private static object LNKIconLockObject = new object(); //used to sync icon generation
        /// <summary>
        /// DoIconLoad holds this lock while calling GetBitmapSource, so the lock order is always
        /// this one, then IconLockObject.
        /// </summary>
        private static object IconLoadIconLockObject = new object(); //used to sync icon generation
        internal const int ERROR_CANCELLED = 1223; // the user cancelled the operation (e.g. a UAC prompt)
        

        /// <summary>
        /// Top and left must match exactly, while width and height are taken as differences of
        /// absolute edge values. Example: a 1920×1080 primary screen at 0,0 matches a rect with
        /// left 0, top 0, right 1920 and bottom 1080.
        /// </summary>
        internal static bool RectangleCheck(int expectedTop, int expectedLeft, int expectedWidth, int expectedHeight, Win32.RECT rect)
        {
            if (expectedTop != rect.top)
                return false;

            if (expectedLeft != rect.left)
                return false;

            //check int rather than current system width.
            if (expectedWidth != Math.Abs(rect.right) - Math.Abs(rect.left))
                return false;

            if (expectedHeight != Math.Abs(rect.bottom) - Math.Abs(rect.top))
                return false;

            return true;
        }

        /// <summary>
        /// Handles one window during enumeration and adds a RunningApp to windows when the window
        /// passes the filters. Every path, including errors, returns true, so one bad window never
        /// stops the enumeration. buffer is reused between calls and receives the window title, up
        /// to its capacity.
        /// </summary>
        internal static bool DoEnumWindows(HandleRef handlereference, StringBuilder buffer, ObservableCollection<FileExplorer.Taskbar.RunningApp> windows, bool useprocessTime)
        {
            try
            {
                IntPtr handle = handlereference.Handle;
                string process = GetWindowModuleFileName(handle);        // check process to ignore - not interested in special ones from Windows.
                // The match is by substring, so any module path containing the executable name is
                // excluded.
                if (process.ToLower().Contains(App.EXECUTABLE_NAME.ToLower()))        // if it is an explorer instance, its this application.
                    return true;

                Win32.GetWindowTextW(handle, buffer, buffer.Capacity);      // get application title
                bool isfullscreen = false;
                Win32.RECT rect;

                // True only when every bit of DESIRED_WS is set in the window style.
                bool apponWS = ((GetWindowLongPtr(handle, Win32.GWL_STYLE)) & Win32.DESIRED_WS) == Win32.DESIRED_WS ? true : false;

                // The full-screen test runs only for windows that failed the style test, so it can
                // admit full-screen windows that lack those style bits.
                if (!apponWS)
                {
                    //a full window check on primary screen
                    rect = new Win32.RECT();
                    Win32.GetWindowRect(new HandleRef(null, handle), out rect);

                    Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
                    System.Drawing.Rectangle screenrect = screen.Bounds;

                    if (RectangleCheck(screenrect.Top, screenrect.Left, screenrect.Width, screenrect.Height, rect))
                        isfullscreen = true;
                }

                // Matches titles containing "\\remote", ignoring case.
                bool unc = (buffer.ToString().ToLower().Contains("\\\\remote")) ? true : false;        //is this an unc application RemoteApp

                // True unless every bit of NONDESIRED_WSEX is set in the extended style.
                bool nonappbar = (!(((GetWindowLongPtr(handle, Win32.GWL_STYLEEX)) & Win32.NONDESIRED_WSEX) == Win32.NONDESIRED_WSEX));        //ignore appbar
                bool chamelon = (buffer.ToString().Equals(App.GLOBAL_WINDOW_TITLE) || buffer.ToString().Equals("ChameleonModal")) ? true : false;      // ignore self - internal href

                // A window is listed in three cases: its title marks a remote application; it
                // covers the whole primary screen and isn't Explorer; or it has the wanted style
                // without the excluded extended style. The last two cases never admit the
                // application's own titled windows.
                if ((unc)
                    ||
                    (((isfullscreen && !process.ToLower().Contains("\\explorer.exe")) && !chamelon))        //ignore the chamleon app that should be full scren session 0
                    || ((apponWS && nonappbar) && !chamelon)
                    )
                {
                    IntPtr icon = Win32.SendMessage(handle, Win32.WM_GETICON, (IntPtr)WM_GETICON_FLAGS.ICON_BIG, IntPtr.Zero);
                    Taskbar.RunningApp f = new Taskbar.RunningApp();
                    f.Title = buffer.ToString();
                    f.Handle = handle;
                    // With process time, windows of the same process share that process's start
                    // time. Otherwise the time the window was seen is used.
                    if (useprocessTime )
                    {
                        f.Time = GetWindowStartTime(handle);
                        f.PsStartTime = f.Time.ToBinary();
                    }
                    else
                    {
                        f.Time = DateTime.Now;
                        f.PsStartTime = f.Time.ToBinary();                
                    }
                    // Icons are tried in this order: big, small and small2 from the window, then
                    // the class icon and the class small icon. The first nonzero handle wins.
                    if (icon == IntPtr.Zero)
                        icon = Win32.SendMessage(handle, Win32.WM_GETICON, (IntPtr)WM_GETICON_FLAGS.ICON_SMALL, IntPtr.Zero);

                    if (icon == IntPtr.Zero)
                        icon = Win32.SendMessage(handle, Win32.WM_GETICON, (IntPtr)WM_GETICON_FLAGS.ICON_SMALL2, IntPtr.Zero);

                    //fall back to the icon of the window class

                    if (icon == IntPtr.Zero)
                        icon = GetClassLongPtr(handle, Win32.GCL_HICON);

                    if (icon == IntPtr.Zero)
                        icon = GetClassLongPtr(handle, Win32.GCL_HICONSM);

                    if (icon != IntPtr.Zero) // got the icon from the window itself -
                        f.IconSrc = GetBitmapSource(icon);
                    else
                    {
                        // The application icon stays when the module path is empty or doesn't name
                        // an existing file or folder.
                        f.IconSrc = App.appIcon;

                        //use the icon of the executable that owns the window

                        String ExeStr = null;
                        try
                        {
                            ExeStr = GetWindowModuleFileName(handle);
                        }
                        catch (Exception exe)          // access rights exception
                        {
                            Trace.WriteLine(String.Format("Exception in {0}: {1}", "GetWindowModuleFileName", exe.Message), AppComponents.NativeMethods, Level.Error);
                        }

                        
                        if (ExeStr != null)
                        {
                            if (File.Exists(ExeStr) || Directory.Exists(ExeStr))
                                f.IconSrc = DoIconLoad(ExeStr);         // load a fileinfo icon with a lock
                        }
                    }

                    //skip windows that have neither a title nor an icon

                    if (f.Title == null || f.Title.Length == 0)
                    {
                        // IconSrc can only be null here when DoIconLoad or GetBitmapSource
                        // returned null. An untitled window is kept as long as it has some icon.
                        if (f.IconSrc == null)
                        {
                            return true;
                        }
                    }
                        

                    windows.Add(f);
                }

            }
            catch (Exception f)
            {
                Trace.WriteLine("Native Methods, DoEnum exception: " + f.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch
            {
                Trace.WriteLine("Native Methods, Win32 exception, function DoEnumWindows.", AppComponents.NativeMethods, Level.Error);
            }
            return true;
        }

        /// <summary>
        /// Returns "NORM", "MIN" or "MAX" for the three common show states and the decimal text of
        /// any other showCmd. If GetWindowPlacement throws, the normal state is assumed.
        /// </summary>
        internal static string GetWindowState(IntPtr handle)
        {
            string state = "NORM";
            int intstate = (int)ShowWindowCommands.ShowNormal;

            //Use the handle to get the window info
            try
            {
                Win32.WINDOWPLACEMENT placement = new Win32.WINDOWPLACEMENT();
                Win32.GetWindowPlacement(handle, ref placement);
                intstate = placement.showCmd;
            }
            catch{
                Trace.WriteLine("Native Methods, Win32 exception, function GetWindowState.", AppComponents.NativeMethods, Level.Error);

            }
            switch (intstate)
            {
                case (int)ShowWindowCommands.ShowNormal:
                    state = "NORM";
                    break;
                case (int)ShowWindowCommands.ShowMinimized:
                    state = "MIN";
                    break;
                case (int)ShowWindowCommands.ShowMaximized:
                    state = "MAX";
                    break;
                default:
                    state = intstate.ToString();
                    break;
            }
            return state;
        }

        /// <summary>
        ///  Hide the taskbar.
        /// </summary>
        ///
        internal static bool ShowHideTaskbar(bool hide)
        {
            // Sets the Shell_TrayWnd appbar to autohide when hide is true, or always on top when
            // hide is false, then reads the state back. Returns true only when the read-back state
            // is exactly the requested one. Both flags set, neither set, any other value, or an
            // exception all yield false.
            try
            {
                int iFlag;
                IntPtr shellTrayWnd = Win32.FindWindow("Shell_TrayWnd", null);
                Win32.APPBARDATA msgData = new Win32.APPBARDATA();

                msgData.cbSize = Marshal.SizeOf(typeof(Win32.APPBARDATA));
                msgData.hWnd = shellTrayWnd;

                // lParam carries the requested state for ABM_SETSTATE.
                if (hide) msgData.lParam = (int)Win32.APPBARSTATUS.AUTOHIDE;
                else msgData.lParam = (int)Win32.APPBARSTATUS.ALWAYSONTOP;



                //0x0000000A/ABM_SETSTATE
                uint setRes = Win32.SHAppBarMessage((int)Win32.AppBarMessages.SetState, ref msgData);

                //Ignore any errors

                if (setRes == 0)
                {
                    // The error code is fetched, but the method carries on to the read-back
                    // regardless.
                    iFlag = Marshal.GetLastWin32Error();
                    iFlag = iFlag;
                }

                //0x00000004/ABM_GETSTATE
                uint getRes = Win32.SHAppBarMessage((int)Win32.AppBarMessages.GetState, ref msgData);

                // Any value other than the four checked here falls through to the false at the
                // end.
                if (getRes == (uint)Win32.APPBARSTATUS.NONE)
                {
                    Trace.WriteLine("ShowHideTaskbar AUTOHIDE and ALWAYSONTOP are both off", AppComponents.NativeMethods, Level.Warning);
                    return (false);
                }
                if (getRes == (uint)Win32.APPBARSTATUS.BOTH)
                {
                    Trace.WriteLine("ShowHideTaskbar AUTOHIDE and ALWAYSONTOP are both on.", AppComponents.NativeMethods, Level.Warning);
                    return (false);
                }
                if (getRes == (uint)Win32.APPBARSTATUS.AUTOHIDE)
                {
                    if (hide) //hide is expected as requested.
                        return true;
                    else
                    {
                        Trace.WriteLine("ShowHideTaskbar Failure", AppComponents.NativeMethods, Level.Warning);
                        return (false);
                    }
                }
                if (getRes == (uint)Win32.APPBARSTATUS.ALWAYSONTOP)
                {
                    if (hide) //hide is expected as requested.
                    {
                        Trace.WriteLine("ShowHideTaskbar Failure", AppComponents.NativeMethods, Level.Warning);
                        return (false);
                    }
                    else
                        return true;
                }
            }
            catch (Exception v)
            {
                Trace.WriteLine("NativeMethods, ShowHideTaskbar Failure:" + v.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch 
            {
                Trace.WriteLine("NativeMethods, Win32 exception, ShowHideTaskbar Failure", AppComponents.NativeMethods, Level.Error);
            }

            return (false);
        }

        /// <summary>
        ///  True when the taskbar is set to autohide.
        /// </summary>
        ///
        internal static bool IsTaskbarHidden()
        {
            // Reads the Shell_TrayWnd appbar state and returns true only when it is exactly
            // AUTOHIDE. Always-on-top, both, neither or any failure give false, and only the
            // always-on-top case is logged.
            try
            {
                IntPtr shellTrayWnd = Win32.FindWindow("Shell_TrayWnd", null);
                Win32.APPBARDATA msgData = new Win32.APPBARDATA();

                msgData.cbSize = Marshal.SizeOf(typeof(Win32.APPBARDATA));
                msgData.hWnd = shellTrayWnd;
                //0x00000004/ABM_GETSTATE
                uint getRes = Win32.SHAppBarMessage((int)Win32.AppBarMessages.GetState, ref msgData);

                if (getRes == (uint)Win32.APPBARSTATUS.AUTOHIDE)
                {
                    return true;
                }
                if (getRes == (uint)Win32.APPBARSTATUS.ALWAYSONTOP)
                {
                    Trace.WriteLine("isTaskBarHidden Failure", AppComponents.NativeMethods, Level.Warning);
                    return (false);
                }
            }
            catch (Exception v)
            {
                Trace.WriteLine("NativeMethods, isTaskBarHidden Failure:" + v.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch 
            {
                Trace.WriteLine("NativeMethods, Win32 exception, isTaskBarHidden Failure", AppComponents.NativeMethods, Level.Error);
            }
            return (false);
        }

        /// <summary>
        /// Returns the full executable path of the process that owns hWnd. If the process can't be
        /// opened it returns the bare process name, and on any exception an empty string.
        /// DoEnumWindows needs the full path to match "\\explorer.exe".
        /// </summary>
        internal static string GetWindowModuleFileName(IntPtr hWnd)
        {
            String result = "";

            try
            {
                uint processPid = 0;
                // Both the buffer and the size passed to GetModuleFileNameEx are 1024 characters,
                // so longer paths don't fit.
                StringBuilder exeName = new StringBuilder(1024);

                Win32.GetWindowThreadProcessId(hWnd, out processPid);           // grab pid from windows id
                IntPtr processHandle = Win32.OpenProcess(0x0410, 0, processPid);// grab process handle from pid

                if (processHandle != IntPtr.Zero)
                {
                    Win32.GetModuleFileNameEx(processHandle, IntPtr.Zero, exeName, 1024);       // get the name of the exe from the hanlde the pid and we good.
                    // The handle is closed right after use, so none is left open per enumerated
                    // window.
                    Win32.CloseHandle(processHandle);
                    result = exeName.ToString();
                }
                else
                {
                    //This usually means acccess denied (not an acceptable admin process)
                    Process p = Process.GetProcessById((int)processPid);
                    // ProcessName has no directory or extension, so the explorer.exe test in
                    // DoEnumWindows won't match it.
                    result = p.ProcessName;
                }
            }
            catch (Exception ch) 
            {
                Trace.WriteLine("NativeMethods, function GetWindowModuleFileName:" + ch.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch
            {
                Trace.WriteLine("NativeMethods, Win32 exception, function GetWindowModuleFileName", AppComponents.NativeMethods, Level.Error);
            }
            return result;
        }

        /// <summary>
        /// Returns the start time of the process that owns hWnd. On failure, such as access denied,
        /// it returns App.startTime, so all such windows share one time.
        /// </summary>
        private static DateTime GetWindowStartTime(IntPtr hWnd)
        {
            try
            {
                Process p;
                uint processPid = 0;

                Win32.GetWindowThreadProcessId(hWnd, out processPid);           // grab pid from windows id
                p = Process.GetProcessById((int)processPid);
                    
                return p.StartTime;
            }
            catch (Exception t)
            {
                Trace.WriteLine("GetWindowStartTime failed to read Process StartTime: " + t.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch
            {
                Trace.WriteLine("Native Methods, Win32 exception, function GetWindowStartTime.", AppComponents.NativeMethods, Level.Error);
            }

            return (App.startTime);
        }

        /// <summary>
        /// Picks the 64-bit or 32-bit entry point by pointer size. The style masks in DoEnumWindows
        /// are applied to the widened value.
        /// </summary>
        private static ulong GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == 8)
                return Win32.GetWindowLongPtr64(hWnd, nIndex);
            else
                return Win32.GetWindowLongPtr32(hWnd, nIndex);
        }

        /// <summary>
        /// Returns zero on any exception, which DoEnumWindows treats as having no class icon.
        /// </summary>
        private static IntPtr GetClassLongPtr(IntPtr hWnd, int nIndex)
        {
            try
            {
                if (IntPtr.Size > 4)
                {
                    return Win32.GetClassLongPtr64(hWnd, nIndex);
                }
                else
                {
                    return new IntPtr((int)Win32.GetClassLongPtr32(hWnd, nIndex));
                }
            }
            catch (Exception l)
            {
                Trace.WriteLine("Native Methods, function GetWindowStartTime, exception: " + l.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch
            {
                Trace.WriteLine("Native Methods, Win32 exception, function GetClassLongPtr.", AppComponents.NativeMethods, Level.Error);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Polls the window App.taskbarhandle every 30 ms until it sits flush at the bottom of the
        /// primary screen, at full width and App.TaskbarHeight high. With 300 ms there are up to 10
        /// checks (i = 0, 30 … 270). A wait of zero or less does no check and returns false.
        /// Example: a 1080-pixel screen with a 40-pixel taskbar expects a top of 1040.
        /// </summary>
        internal static bool Ischamtaskbardocked(int milliSecondstoWait)
        {
            int i = 0;
            try
            {
                IntPtr taskbar = App.taskbarhandle;
                Win32.RECT rect = new Win32.RECT();
                // This first read is overwritten inside the loop before it is used.
                Win32.GetWindowRect(new HandleRef(null, taskbar), out rect);

                Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
                System.Drawing.Rectangle screenrect = screen.Bounds;

                for (i = 0; i < milliSecondstoWait; i = i + 30)
                {
                    Win32.GetWindowRect(new HandleRef(null, taskbar), out rect);
                    if (App.RectangleCheckBottomCorners(screenrect.Height - App.TaskbarHeight, 0, screenrect.Width, App.TaskbarHeight, rect))
                        return true;
                    else
                        Thread.Sleep(30);
                }
            }
            catch (Exception j)
            {
                Trace.WriteLine("NativeMethods, Ischamtaskbardocked Failure:" + j.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch
            {
                Trace.WriteLine("NativeMethods, Win32 exception, Ischamtaskbardocked Failure.", AppComponents.NativeMethods, Level.Error);
            }
            return false;
        }

        /// <summary>
        /// Returns the icon associated with the file at Path as a frozen BitmapSource. An
        /// ArgumentException from System.Drawing falls back to the shell32 associated icon; any
        /// other failure is logged and null returned.
        /// </summary>
        internal static BitmapSource DoIconLoad(string Path)
        {
            string file = Path;             // just to make our lives easier

            try
            {
                lock (IconLoadIconLockObject)
                {
                    // The Icon's native handle goes to GetBitmapSource, which destroys it after
                    // conversion.
                    return (GetBitmapSource(System.Drawing.Icon.ExtractAssociatedIcon(file).Handle));
                }
            }
            catch (ArgumentException)           // thrown on no matching extension software to view it in - fall straight back to a shell32 blank file icon
            {
                lock (IconLoadIconLockObject)
                {
                    return (GetBitmapSource(DoShell32IconLoad(file)));
                }
            }
            catch
            {
                Trace.WriteLine("NativeMethods, Win32 exception, DoIconLoad Failure.", AppComponents.NativeMethods, Level.Error);
            }
            return null;
        }


        /// <summary>
        /// Looks up the file's entry in the shell's system image list and converts that icon.
        /// Returns null when either call yields no handle or an exception occurs.
        /// </summary>
        internal static BitmapSource DoLnkIconLoad(string Path)
        {
            try
            {

                string file = Path;             // just to make our lives easier
                Win32.SHFILEINFO shfi = new Win32.SHFILEINFO();
                //this call just issues the <id> for a icon
                IntPtr i = Win32.SHGetFileInfo(file, 0, ref shfi, (uint)Marshal.SizeOf(shfi), Win32.SHGFI_SYSICONINDEX); 

                if (i != IntPtr.Zero)
                {
                    // ImageList_GetIcon creates a new icon handle, which GetBitmapSource then
                    // destroys.
                    IntPtr o = Win32.ImageList_GetIcon(i, shfi.iIcon.ToInt32(), (int)Win32.ImageListDrawItemConstants.ILD_TRANSPARENT);
                    if (o != IntPtr.Zero)
                        return (GetBitmapSource(o));
                }
                Trace.WriteLine("DoLnkIconLoad-Null pointer Icon-", AppComponents.NativeMethods, Level.Error);
            }
            catch (Exception d)
            {
                Trace.WriteLine("DoLnkIconLoad-EXCEPTION-" + d.Message, AppComponents.NativeMethods, Level.Error);
            }
            catch
            {
                Trace.WriteLine("Native Methods, Win32 exception, function DoLnkIconLoad.", AppComponents.NativeMethods, Level.Error);
            }
            return null;
        }

        /// <summary>
        /// Returns the native handle from Win32.ExtractAssociatedIcon, or IntPtr.Zero on exception.
        /// A zero handle makes GetBitmapSource fail and return null.
        /// </summary>
        private static IntPtr DoShell32IconLoad(string Path)
        {
            //this is the default 16x16 icon that comes from shell32
            try
            {
                ushort x;
                // The path goes into a StringBuilder because the native call takes a writable
                // buffer.
                StringBuilder file = new StringBuilder(Path);
                return Win32.ExtractAssociatedIcon((IntPtr)0, file, out x);
            }
            catch
            {
                Trace.WriteLine("Native Methods, Win32 exception, function  DoShell32IconLoad.", AppComponents.NativeMethods, Level.Error);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Converts an icon handle to a BitmapSource in three steps: icon to GDI+ bitmap, to an
        /// HBITMAP, to a WPF bitmap. On success the HBITMAP is deleted and the icon handle
        /// destroyed, so callers must not use _image afterwards. Returns null on failure.
        /// </summary>
        private static BitmapSource GetBitmapSource(IntPtr _image)
        {
            lock (IconLockObject)
            {
                // recreate our source on the fly
                BitmapSource bmp = null;
                try
                {
                    System.Drawing.Bitmap ico = System.Drawing.Icon.FromHandle(_image).ToBitmap();
                    IntPtr hBitmap = ico.GetHbitmap();

                    bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                    Win32.DeleteObject(hBitmap);

                    //Destroy the memory the icon handle consumes
                    Win32.DestroyIcon(_image);

                    //freeze the bitmaps to allow them to be used across threads
                    if (bmp != null && bmp.CanFreeze)
                            bmp.Freeze();
                    
                    return bmp;
                }
                catch (Exception f)
                {
                    Trace.WriteLine("Native Methods, function GetBitmapSource, exception:" + f.Message, AppComponents.NativeMethods, Level.Error);
                }
                catch
                {
                    Trace.WriteLine("Native Methods, Win32 exception, function GetBitmapSource.", AppComponents.NativeMethods, Level.Error);
                }
                return null;
            }
        }
     }
}
