using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Windows.Media.Imaging;

using FileExplorer.Framework;
using FileExplorer.View;
using FileExplorer.Taskbar;

namespace FileExplorer
{
    public partial class App : Application
    {
        readonly string mutexname = "Obrotro Chameleon Mutex";
        internal static int TaskbarHeight = 44; //starts with default of 44 which is default taskbar size in 96dpi
        internal static Boolean chameleonMode = true;
        internal static Boolean exiting = false; 
        internal static String GLOBAL_WINDOW_TITLE = "Touch Optimized Desktop";
        internal static readonly String EXECUTABLE_NAME = "TouchOptimizedDesktop.exe";
        private readonly String ShutdownMessage = GLOBAL_WINDOW_TITLE + " shutdown message";
        internal static int shutdownmessageid = Int32.MinValue;        
        internal static readonly DateTime AppStartupTime = DateTime.Now;
        internal static FileExplorer.View.ChameleonWindow cham;
        internal static FileExplorer.Taskbar.TaskbarWindow taskbar;
        internal static IntPtr taskbarhandle;
        internal static FileExplorer.View.SwitcherWindow sw;
        internal static BitmapImage folderIcon;
        internal static BitmapImage fileIcon;
        internal static BitmapImage appIcon;
        internal static DateTime startTime;
        internal static int appsPolicy;
        internal static int drivesPolicy;

        private Mutex m;
        private static Hashtable threadBools = new Hashtable();
        private static Storyboard sb;
        private static bool ResChanged = false;

        //Startup
        protected override void OnStartup(StartupEventArgs e)
        {
            startTime = DateTime.Now;

            // Pack URIs resolve against resources compiled into this assembly; a missing resource
            // makes BitmapImage throw here and startup stops.
            folderIcon = new BitmapImage(new Uri("pack://application:,,,/000_FolderClosed_Combo_all.ico", UriKind.RelativeOrAbsolute));

            fileIcon = new BitmapImage(new Uri("pack://application:,,,/000_PageSetUp_Combo_all.ico", UriKind.RelativeOrAbsolute));

            appIcon = new BitmapImage(new Uri("pack://application:,,,/000_GearIcon_h32bit_32.ico", UriKind.RelativeOrAbsolute));

            // Freezing makes the icons read-only and usable from any thread, so views on other
            // dispatchers can share these static instances.
            folderIcon.Freeze();
            fileIcon.Freeze();
            appIcon.Freeze();

            //Hashtable for TaskbarManipulation Thread
            threadBools.Add("tbStartup", true);
            // TbIsDOCKED is written from dispatcher callbacks queued by the worker thread, so both
            // keys must exist before that thread starts.
            threadBools.Add("TbIsDOCKED", false);

            //Shutdown message for intercept
            shutdownmessageid = Win32.RegisterWindowMessage(ShutdownMessage);

            // Layout math throughout assumes 96 DPI (the 44 pixel taskbar default is a 96 DPI
            // size), so any other session DPI ends the app before windows are built.
            int appdpi = RegistryHelper.GetSessionDPI();
            if (appdpi != 96)
            {
                Trace.WriteLine("DPI is not set to default(100%), application will now quit", AppComponents.APP, Level.Error);
                
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                Thread.CurrentPrincipal = new WindowsPrincipal(identity);

                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // These integer overloads test the well-known relative IDs 500 and 512 against the
                // user's group memberships; only an administrator sees the message box, other
                // users just get the trace line and quit.
                bool isAdminAccount = principal.IsInRole(500); 
                bool isDomainAdmin = principal.IsInRole(512); 
                bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                bool isUser = principal.IsInRole(WindowsBuiltInRole.User);
                isUser.ToString();
                if (isAdminAccount || isDomainAdmin || isAdmin)
                {
                    MessageBox.Show("Please set DPI to 100% before using Touch Optimized Desktop.", "Touch Optimized Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Quit also unhides the Windows taskbar, which is harmless here because nothing
                // has hidden it yet.
                Quit();
                return;
            }

            appsPolicy = RegistryHelper.GetExplorerAllProgramsPolicy();
            drivesPolicy = RegistryHelper.GetExplorerDrivePolicy();

            // Base startup runs only after the DPI check passes, so a rejected DPI returns before
            // it.
            base.OnStartup(e);

            Version ver = Environment.OSVersion.Version;
            // Accepts 6.1 and above; 6.0 fails on the minor check.
            if ((ver.Major == 6 && ver.Minor >= 1) || ver.Major > 6)
            {
                Trace.WriteLine("Supported Operating System" + ver.ToString(), AppComponents.APP, Level.Information);
            }
            else
            {
                Trace.WriteLine("Unsupported Operating System" + ver.ToString(), AppComponents.APP, Level.Error);
                Quit();
                return;
            }

            bool newmutex;
            // Requesting initial ownership means only the first process sees newmutex true; the
            // field keeps the mutex referenced for the life of the app so a second launch keeps
            // failing.
            m = new Mutex(true, mutexname, out newmutex);
            if (!newmutex)
            {
                // An instance of Chameleon is already running , exit this instance of the program.
                MessageBox.Show("Another instance of Touch Optimized Desktop is already running.", "Touch Optimized Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
                Quit();
                return;
            }

            //Start Thread to Start checking for Window Manipulation (Taskbar Hiding and Resizing after configured time)
            Thread ResizeToResolutionThread = new Thread(() => ResizeToResolution(this.Dispatcher));
            Thread SwitcherResizeThread = new Thread(() => SwitcherWindowResizeThread(this.Dispatcher));
            ResizeToResolutionThread.IsBackground = true;
            ResizeToResolutionThread.Start();
            SwitcherResizeThread.IsBackground = true;
            SwitcherResizeThread.Start();
            string userDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // The worker thread reads taskbar, cham and sw from queued dispatcher callbacks; those
            // run on this UI thread, which is busy here, so they see the windows assigned below.
            taskbar = new TaskbarWindow();

            cham = new ChameleonWindow();
            
            sw = new SwitcherWindow();

            taskbar.Show();
            cham.Show();
            // Must follow cham.Show so the chameleon window exists to register names in its
            // namescope.
            InitAnimation();

            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            cham.Closing += new CancelEventHandler(cham_Closing);
            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        //Determines what to do based on recieved session switch reason
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Only unlock matters; lock, logon and other reasons are ignored.
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                if (IsXenDesktopInstalled())
                {
                    //If an ICA session is open to the client machine (bottom right of screen), it is a remote session
                    if (IsIcaSession())
                    {
                        Trace.WriteLine("Unlock event: Remote.", AppComponents.APP, Level.Information);
                        return;
                    }

                    //Console or direct-attached session (physical device)
                    Trace.WriteLine("Unlock event: Local console.", AppComponents.APP, Level.Information);

                    //WORKAROUND: If taskbar is unhidden on the client, but hidden on the server during a session switch, taskbar will stay hidden on the server after signing off the client. Quit app to prevent.
                    SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                    Quit();
                    return;
                }
                Trace.WriteLine("Unlock event: Not a XenDesktop installation.", AppComponents.APP, Level.Information);
            }
        }

        //Uses ICA Port and Connectivity status to determine if session is a remote or local
        private Boolean IsIcaSession()
        {
            var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnections = ipProperties.GetActiveTcpConnections();
            foreach (var connection in tcpConnections)
            {
                // A session counts as remote only when a local endpoint on 1494 or 2598 is in the
                // Established state; listening or closing sockets do not count.
                if (connection.LocalEndPoint.Port == 1494 || connection.LocalEndPoint.Port == 2598)
                {
                    if (connection.State == TcpState.Established)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //Oldest supported OS is Windows 7 / Server 2008 R2
        private bool IsWindows7OrNewer()
        {
            Version ver = Environment.OSVersion.Version;
            if ((ver.Major == 6 && ver.Minor >= 1) || ver.Major > 6)
            {
                return true;
            }
            return false;
        }

        private bool IsClientOS()
        {
            if (Win32.IsOS(Win32.OS_ANYSERVER) == true)
            {
                return false;
            }
            return true;
        }

        private Boolean IsXenDesktopInstalled()
        {
            // Capacity 39 fits a 38 character braced GUID product code plus terminator.
            StringBuilder pcode = new StringBuilder(39);

            // Enumeration stops on the first nonzero return, whether that is the end of the list
            // or an error.
            for (int i = 0; Win32.MsiEnumProducts(i++, pcode) == 0; )
            {
                int sz = 512;
                StringBuilder b = new StringBuilder(sz);
                // The return code is ignored; if the call fails the buffer stays empty and the
                // name test below is false.
                Win32.MsiGetProductInfo(pcode.ToString(), "ProductName", b, ref sz);
                if (b.ToString().Contains("Obrotro") && b.ToString().Contains("Desktop") && b.ToString().Contains("Agent")) //Detects Name of VDA to see if it will work.
                {
                    //Desktop Installation Location, where binaries are located
                    int lsz = 1024;
                    StringBuilder l = new StringBuilder(lsz);
                    Win32.MsiGetProductInfo(pcode.ToString(), "InstallLocation", l, ref lsz);
                    Trace.WriteLine("Obrotro ProductName: <" + b + ">, [" + l + "]", AppComponents.APP, Level.Information);
                    return true;
                }
            }
            return false;
        }

        //When resolution changes, has to resize all the windows by calling required method only when resolution changes.
        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // Only sets a flag; the worker thread picks it up on its next 500 ms pass and resizes
            // on the UI thread.
            ResChanged = true;
        }

        //If a specific window helps the logic of the overall app, setup to exit the app if it closes
        static void cham_Closing(object sender, CancelEventArgs e)
        {
            exiting = true;
            Quit();
        }

        //Thread to keep switcher window resized -ideally this logic is not required but it also helps to keep the switcher the correct size
        static void SwitcherWindowResizeThread(System.Windows.Threading.Dispatcher _dsp)
        {
            while (true)
            {
                // Only switcher mode is kept in sync; in chameleon mode ResizeToResolution handles
                // sizing.
                if (!chameleonMode)
                {
                    _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        System.Drawing.Rectangle workingArea = System.Windows.Forms.SystemInformation.WorkingArea;
                        sw.AdjustSize(workingArea.Top, workingArea.Left, workingArea.Width, workingArea.Height, false);
                    }));
                }
                // The 4 second period caps how long the switcher can lag behind a working area
                // change.
                Thread.Sleep(4000);
            }
        }

        //Does the core work manipulating the windows
        static void ResizeToResolution(System.Windows.Threading.Dispatcher _dsp)
        {
            bool hidden;
            bool checkTbIsDOCKED = true;
            Trace.WriteLine("TaskbarManipulation-Thread Started for Window manipulation", AppComponents.APP, Level.Verbose);

            while (true)
            {
                //Happens once, only on first startup of the application.
                if ((bool)threadBools["tbStartup"])
                {
                    Trace.WriteLine("TaskbarManipulation-First Start of Chameleon", AppComponents.APP, Level.Information);
                    hidden = HideWindowsTaskbar(); //First time start, hide taskbar and sync to chameleon window
                    // If hiding fails, tbStartup stays true and the attempt repeats every 500 ms.
                    if (hidden)
                    {
                        _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            //Try sync and ensure taskbar synced with chameleon
                            threadBools["TbIsDOCKED"] = taskbar.DockChamTaskBarSynch();
                            if ((bool)threadBools["TbIsDOCKED"])
                            {
                                ResizeWindows();
                            }
                        }));

                        // Cleared on this thread right after queuing the dock, so the normal loop
                        // can run before that dock call completes.
                        threadBools["tbStartup"] = false;   //Jump out of bool once, won't need to run again on next thread iteration
                    }
                }
                //Normal thread loop
                else
                {
                    //If in chameleon mode
                    if (chameleonMode)
                    {
                        // Re-arms the one-time undock for the next change to switcher mode.
                        checkTbIsDOCKED = true; //toggle so it only needs undocking once when leaving chameleon

                        //If windows taskbar hidden, check the chameleon taskbar docking
                        if (NativeMethods.IsTaskbarHidden())
                        {
                            //If chameleon taskbar is docked, record its height and resize windows if the resolution changed
                            if (NativeMethods.Ischamtaskbardocked(3000))
                            {
                                _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    // Queued before the resize below, so dispatcher ordering lets
                                    // ResizeWindows see the updated height.
                                    TaskbarHeight = Convert.ToInt32(taskbar.Height);
                                }));
                                
                                //resize chameleon since taskbar is the correct size
                                if (ResChanged)
                                {
                                    _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        ResizeWindows();
                                    }));
                                }
                            }
                            else
                            {
                                // dock the chameleon taskbar again and record the result
                                _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    threadBools["TbIsDOCKED"] = taskbar.DockChamTaskBarSynch();
                                }));
                            }
                        }
                        else
                        {
                            //dont re-invoke taskbar til everything is done.
                            if (!exiting)
                            {
                                // Windows can reshow its taskbar, so chameleon mode re-hides it on
                                // every pass unless the app is quitting.
                                HideWindowsTaskbar();
                            }
                        }
                    }
                    //Switched from chameleon mode, undock chameleon taskbar once
                    else if (checkTbIsDOCKED)
                    {
                        checkTbIsDOCKED = false;
                        _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            taskbar.UndockChamTaskBar();
                            threadBools["TbIsDOCKED"] = false;
                        }));

                        UnhideWindowsTaskbar(); //Redundant, but used to make sure taskbar resized if needed
                        // Forces the else-if resize branch on a later pass so windows are refit to
                        // the working area of the shown taskbar.
                        ResChanged = true;      //We can undock cham here, however taskbar will think it is docked as the registry value where width and height are stored will
                        //never update, this will cause the thread not to do the following resize statement, forcing the code to manually trigger a resize
                    }
                    else if (ResChanged)
                    {   //This could be the case when screen resolution changes
                        _dsp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            ResizeWindows();
                        }));
                    }
                }
                Thread.Sleep(500);
            }
        }


        //Method made to help evaluate and determine if a windows desktop is in the correct state to not cause client-side corruption - for future debugging
        internal static bool RectangleCheck(int expectedTop, int expectedLeft, int expectedWidth, int expectedHeight, Win32.RECT rect)
        {
            if (expectedTop != rect.top)
            {
                return false;
            }
            if (expectedLeft != rect.left)
            {
                return false;
            }
            // Width is computed from absolute values, so with negative coordinates, e.g. left -100
            // and right 500, it gives 400 and not the real span of 600.
            if (expectedWidth != Math.Abs(rect.right) - Math.Abs(rect.left))
            {
                return false;
            }
            if (expectedHeight != Math.Abs(rect.bottom) - Math.Abs(rect.top))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only left and width are compared; the top and height arguments are ignored.
        /// </summary>
        internal static bool RectangleCheckBottomCorners(int expectedTop, int expectedLeft, int expectedWidth, int expectedHeight, Win32.RECT rect)
        {
            if (expectedLeft != rect.left)
            {
                return false;
            }
            if (expectedWidth != Math.Abs(rect.right) - Math.Abs(rect.left))
            {
                return false;
            }
            return true;
        }

        //Sizes chameleon and switcher windows
        private static void ResizeWindows()
        {
            Trace.WriteLine("ResizeWindows-Resizing Chameleon and Switching Window", AppComponents.APP, Level.Information);
            System.Windows.Forms.Screen primaryScreen = System.Windows.Forms.Screen.PrimaryScreen; //for multimonitor support
            System.Drawing.Rectangle screenBounds = primaryScreen.Bounds; 
            System.Drawing.Rectangle workingArea = System.Windows.Forms.SystemInformation.WorkingArea; 

            // The switcher gets absolute values for every edge, so a working area with a negative
            // top or left is placed at a positive offset, unlike the chameleon call below.
            sw.AdjustSize(Math.Abs(workingArea.Top), Math.Abs(workingArea.Left), Math.Abs(workingArea.Width), Math.Abs(workingArea.Height), true);
            cham.AdjustSize(workingArea.Top, workingArea.Left, Math.Abs(workingArea.Width), Math.Abs(workingArea.Height), true); 

            // Cleared only after both windows are resized, so a flag set by a display change
            // during this call is lost.
            ResChanged = false;
        }

        //hide windows taskbar for the session
        public static bool HideWindowsTaskbar()
        {
            return NativeMethods.ShowHideTaskbar(true);
        }

        //show windows taskbar for the session
        public static bool UnhideWindowsTaskbar()
        {
            return NativeMethods.ShowHideTaskbar(false);
        }

        //main method to switch from chameleon mode to switcher mode
        internal static void Switch()
        {
            if (chameleonMode)
            {
                SwitchFromChameleon();
            }
            else
            {
                SwitchToChameleon();
            }
        }

        //handles actual UI switch portion of the switcherwindow activation/deactivation handling
        private static void SwitchFromChameleon() 
        {
            // Set before the fade so the worker loop stops re-hiding the Windows taskbar and
            // begins the one-time undock.
            chameleonMode = false; 
            FadeOut();
            sw.Show();
        }

        //handles actual UI switch portion of the chameleon window activation/deactivation handling
        private static void SwitchToChameleon() 
        {
            chameleonMode = true;
            // Makes the worker thread hide the Windows taskbar and redock on its next pass.
            threadBools["tbStartup"] = true;
            FadeIn();
            sw.Hide();
        }

        //initialize storyboard animation
        public static void InitAnimation()
        {
            // Storyboard.SetTargetName resolves through cham's namescope, so both windows must be
            // registered with cham before any fade.
            cham.RegisterName(cham.Name, cham);
            cham.RegisterName(taskbar.Name, taskbar);

            sb = new Storyboard();
        }

        //kick off fade out animation, since the switcher window is beginning to display
        public static void FadeOut()
        {
            DoFade(1.0, 0.0);
        }

        //kick off fade in animation, since the chameleon window is beginning to display
        public static void FadeIn()
        {
            DoFade(0.0, 1.0);
        }

        //handles the animation
        static void DoFade(double from, double to)
        {
            DoubleAnimation dac = new DoubleAnimation();
            dac.From = from;
            dac.To = to;
            dac.Duration = new Duration(TimeSpan.FromMilliseconds(800d));
            dac.AutoReverse = false;

            Storyboard.SetTargetName(dac, cham.Name);
            Storyboard.SetTargetProperty(dac, new PropertyPath(ChameleonWindow.OpacityProperty));
            // sb is shared and never cleared, so every fade adds two more animations; earlier ones
            // still run together with the new ones, from their own start values.
            sb.Children.Add(dac);

            DoubleAnimation dat = new DoubleAnimation();
            dat.From = from;
            dat.To = to;
            dat.Duration = new Duration(TimeSpan.FromMilliseconds(800d));
            dat.AutoReverse = false;

            Storyboard.SetTargetName(dat, taskbar.Name);
            Storyboard.SetTargetProperty(dat, new PropertyPath(TaskbarWindow.OpacityProperty));
            sb.Children.Add(dat);

            // Begin with cham as the containing object makes the registered target names resolve.
            sb.Begin(cham);
        }

        //Quit method for the application
        public static void Quit()
        {
            // Set before unhiding so the worker thread does not hide the taskbar again during
            // shutdown.
            exiting = true;     //Introduce bool to ensure all threads halt and nothing re-interfaces with taskbar hiding since we will need it for logoff.
            UnhideWindowsTaskbar(); //Ensure taskbar is exposed when app exits

            FileExplorer.Framework.Trace.WriteLine("Touch Optimized Desktop EXITs.", FileExplorer.Framework.AppComponents.APP, FileExplorer.Framework.Level.Information);
            Application.Current.Shutdown();
        }
    }
}
